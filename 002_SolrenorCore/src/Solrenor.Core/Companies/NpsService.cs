using System.Net.Http.Json;
using Solrenor.Core.Companies;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Companies;

/// <summary>
/// 회사를 국민연금 사업장 목록에서 찾아 연결한다.
///
/// 찾았으면 그 사업장을 기록하고, 못 찾으면 "없음"으로 기록한다.
/// 검사하지 않은 것과 확인했는데 없는 것은 다르다.
///
/// 한 번에 한 차례의 대조만 돈다.
/// </summary>
public sealed class NpsService {
    private readonly CompanyRepository companies;
    private readonly Func<string> serviceUrl;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate;

    // 한 번에 묻는 회사 키 수.
    private const int KeysPerLookup = 500;

    public NpsService(CompanyRepository companies, Func<string> serviceUrl,
                      HttpMessageHandler? handler = null) {
        this.companies = companies;
        this.serviceUrl = serviceUrl;
        // The client disposes only the handler it creates here; a handler passed in is left to the
        // caller.
        _http = new HttpClient(handler ?? new SocketsHttpHandler(), handler == null) {
            Timeout = TimeSpan.FromSeconds(60)
        };
        _gate = new SemaphoreSlim(1, 1);
    }

    public bool IsRunning { get; private set; }

    /// <summary>상태가 달라질 때.</summary>
    public event Action? Changed;

    public string? Status { get; private set; }

    /// <summary>이번 달의 국민연금 적재분 ("2026-06"). 아직 안 받았으면 null.</summary>
    public string? Month { get; private set; }

    private string Url(string path) => serviceUrl().TrimEnd('/') + path;

    /// <summary>
    /// 아직 대조하지 않았거나, 이번 달과 다른 달로 대조한 회사를 맞춘다.
    /// 이미 맞춘 회사는 건드리지 않는다. 이미 돌리는 중이면 0 을 돌려준다.
    /// </summary>
    public async Task<int> MatchDueAsync(CancellationToken ct = default) {
        // With a zero wait, a second caller gets 0 at once instead of queuing behind the running
        // pass.
        if (!await _gate.WaitAsync(0, ct)) {
            return 0; // 이미 돌리는 중
        }
        string? error = null;
        try {
            var meta = await _http.GetFromJsonAsync<MetaAnswer>(Url("/api/v1/nps"), ct);
            Month = meta?.Month;
            if (Month == null) {
                return 0; // 국민연금 자료가 없다
            }

            var due = companies.NpsDue(Month);
            if (due.Count == 0) {
                return 0;
            }

            SetRunning(true, $"국민연금 자료 맞추는 중… ({due.Count}곳)");
            var counted = 0;
            // Each batch is saved before the next request goes out, so a failure partway keeps the
            // earlier batches. Companies with no hits are saved too, as checked but not found.
            foreach (var part in due.Chunk(KeysPerLookup)) {
                var found = await LookupAsync(part.Select(c => c.Key), ct);
                foreach (var c in part) {
                    var list = found.GetValueOrDefault(c.Key, []);
                    companies.SaveNps(c.Key, Pick(c, list), Month);
                    counted++;
                }
            }
            Log.Info($"nps: matched {counted} companies ({Month})");
            return counted;
        } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
            Log.Warn("nps lookup failed: " + ex.Message);
            error = "국민연금 자료를 받지 못했습니다: " + ex.Message;
            return 0;
        } finally {
            // 멈출 때는 자료가 어느 달인지 다시 붙인다 — 새 달이 받아졌으면 바뀐다.
            SetRunning(false, error);
            _gate.Release();
        }
    }

    /// <summary>한 회사를 다시 맞춘다.</summary>
    public async Task MatchAsync(string key, CancellationToken ct = default) {
        // This uses the month from the last MatchDueAsync and does not take the gate.
        if (Month == null) return; // 국민연금 자료가 아직 없다
        var c = companies.Get(key);
        if (c == null) return;
        var found = await LookupAsync([key], ct);
        companies.SaveNps(key, Pick(c, found.GetValueOrDefault(key, [])), Month);
    }

    private async Task<Dictionary<string, List<NpsWorkplace>>> LookupAsync(
            IEnumerable<string> keys, CancellationToken ct) {
        using var res = await _http.PostAsJsonAsync(Url("/api/v1/nps/lookup"),
            new { Keys = keys.ToArray() }, ct);
        res.EnsureSuccessStatusCode();
        var answer = await res.Content.ReadFromJsonAsync<LookupAnswer>(ct);
        // Results are grouped by NameKey but looked up by the company Key, so the service must
        // echo the queried key there. A missing Month becomes an empty string.
        return (answer?.Items ?? [])
            .Select(w => w with { Month = answer!.Month ?? "" }) // 대조된 달을 줄마다 붙인다
            .GroupBy(w => w.NameKey)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// 이름이 같은 사업장 가운데 이 회사를 고른다.
    ///
    /// 같은 이름이 두 곳이면 지점일 수 있다. 회사 주소와 같은 시·도에 있는 쪽을
    /// 고르고, 안 되면 공고의 근무지로 가른다. 같은 지역에 여럿이면 가입자가 가장
    /// 많은 곳을 고른다. 그래도 갈리지 않으면 고르지 않는다 — 잘못된 연결은 없는 것보다 나쁘다.
    /// </summary>
    public static NpsMatch Pick(CompanyRecord c, IReadOnlyList<NpsWorkplace> found) {
        if (found.Count == 0) {
            return new NpsMatch(null, 0);
        }
        var companyRegion = Region(c.Address);
        var postingRegion = Region(c.SomeLocation);
        if (found.Count == 1) {
            var one = found[0];
            var workplaceRegion = Region(one.Address);
            // A single hit is rejected only when both regions are readable and the provinces
            // differ. An unreadable address on either side still accepts it.
            if (companyRegion != null && workplaceRegion != null && companyRegion.Value.Do != workplaceRegion.Value.Do) {
                return new NpsMatch(null, 1,
                    $"이름이 같은 사업장이 다른 지역({workplaceRegion.Value.Do} {workplaceRegion.Value.Si})에만 있습니다");
            }
            return new NpsMatch(one, 1);
        }
        // The company address is tried before the posting location. Each tries an exact
        // province-and-district match first, then the province alone.
        foreach (var (r, byCompany) in new[] { (companyRegion, true), (postingRegion, false) }) {
            if (r == null) continue;
            var exact = found.Where(f => Region(f.Address) is { } g
                                         && g.Do == r.Value.Do && g.Si == r.Value.Si).ToList();
            var within = exact.Count > 0
                ? exact
                : found.Where(f => Region(f.Address)?.Do == r.Value.Do).ToList();
            if (within.Count == 1) {
                return new NpsMatch(within[0], found.Count,
                    $"같은 이름 {found.Count}곳 중 {(byCompany ? "회사 주소" : "공고 근무지")}로 고름");
            }
            if (within.Count > 1) {
                // When member counts are equal, MaxBy keeps the first in list order.
                var biggest = within.MaxBy(f => f.Members)!;
                return new NpsMatch(biggest, found.Count,
                    $"같은 지역에 같은 이름 {within.Count}곳 — 가입자가 가장 많은 곳");
            }
        }
        return new NpsMatch(null, found.Count,
            $"이름이 같은 사업장 {found.Count}곳 — 주소로 가리지 못했습니다");
    }

    /// <summary>주소 첫 몫(시·도) → (시도, 시군구). 못 읽으면 null.</summary>
    internal static (string Do, string Si)? Region(string? address) {
        if (string.IsNullOrWhiteSpace(address)) return null;
        // After the blank check, Split with RemoveEmptyEntries yields at least one part. A missing
        // district comes back as "" and still counts in the exact match.
        var parts = address.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sido = SidoShort(parts[0]);
        if (sido == null) return null;
        return (sido, parts.Length > 1 ? parts[1] : "");
    }

    /// <summary>시·도의 이름을 하나로 맞춘다 — '서울특별시'와 '서울시'를 같게 본다.</summary>
    internal static string? SidoShort(string word) => word switch {
        "서울" or "서울시" or "서울특별시" => "서울",
        "부산" or "부산시" or "부산광역시" => "부산",
        "대구" or "대구시" or "대구광역시" => "대구",
        "인천" or "인천시" or "인천광역시" => "인천",
        "광주" or "전남" or "광주시" or "광주광역시" or "전라남도" or "전남광주"
            or "전남광주통합특별시" => "전남광주",
        "대전" or "대전시" or "대전광역시" => "대전",
        "울산" or "울산시" or "울산광역시" => "울산",
        "세종" or "세종시" or "세종특별자치시" => "세종",
        "경기" or "경기도" => "경기",
        "강원" or "강원도" or "강원특별자치도" => "강원",
        "충북" or "충청북도" => "충북",
        "충남" or "충청남도" => "충남",
        "전북" or "전라북도" or "전북특별자치도" => "전북",
        "경북" or "경상북도" => "경북",
        "경남" or "경상남도" => "경남",
        "제주" or "제주도" or "제주특별자치도" => "제주",
        _ => null,
    };

    /// <summary>
    /// 월 공단부담금과 가입자 수로 가입자 한 사람의 월급을 거슬러 계산한다:
    ///
    ///     월급 = 월 공단부담금 ÷ 가입자 ÷ 보험료율
    ///
    /// 참고 공식으로만 보여 준다.
    /// </summary>
    public static long? MonthlyPay(long? amount, int? members, string month) {
        if (amount is not { } value || members is not > 0 || value <= 0) {
            return null;
        }
        // A month that does not start with a four-digit year uses the current year's rate.
        var year = month != null && month.Length >= 4 && int.TryParse(month[..4], out var parsed)
            ? parsed
            : DateTime.Now.Year;
        // 보험료율은 2025년까지 9%, 2026년 9.5%에서 해마다 0.5%p씩 올라 13%에서 멈춘다.
        var rate = year < 2026 ? 0.09 : Math.Min(0.13, 0.095 + 0.005 * (year - 2026));
        // For example, the 2028 rate is 0.095 + 0.005 × 2 = 0.105, so 1,050,000 ÷ 10 members ÷
        // 0.105 = 1,000,000. From 2033 the rate stays at 0.13.
        return (long)Math.Round((double)value / members.Value / rate, MidpointRounding.AwayFromZero);
    }

    private void SetRunning(bool running, string? status) {
        IsRunning = running;
        // A null status falls back to the month label, or to null while no month is known.
        Status = status ?? (Month is { } m ? "국민연금 " + m + " 자료" : null);
        Changed?.Invoke();
    }

    private sealed record MetaAnswer(string? Month, int Rows);
    private sealed record LookupAnswer(string? Month, List<NpsWorkplace> Items);
}
