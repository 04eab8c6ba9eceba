using System.Globalization;
using System.Text.Json;
using AngleSharp.Html.Parser;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>
/// 프리모아(freemoa.net, IT위주).
/// 목록은 JSON 요청으로 받고, 본문은 공개 미리보기를 쓰되
/// 브라우저에 로그인되어 있으면 전체 글을 가져온다.
/// </summary>
public sealed class FreemoaSource(HttpClient http, IBrowserScraper? browser = null) : IProjectSource
{
    /// <summary>로그인이 풀렸다고 본 뒤 데이터 요청을 보내지 않는 시간. 다시 로그인하면 곧바로 본다.</summary>
    private static readonly TimeSpan GuestHold = TimeSpan.FromMinutes(30);
    private DateTimeOffset guestUntil;
    private const string Base = "https://www.freemoa.net";

    /// <summary>IT만 볼 때 목록 요청에 보내는 분야 번호(f[]).</summary>
    public static readonly int[] ItParts = [1, 5, 6, 8];

    public PlatformId Platform => PlatformId.Freemoa;
    public bool RequiresBrowser => false;
    public bool SupportsKeyword => true;
    public int? ListPages => 3;
    public bool ListsAllOpen => true;

    public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
    {
        // qnt는 보내지 않는다. 0 이하를 보내면 "IT위주"가 풀려 버린다.
        List<KeyValuePair<string, string>> form =
        [
            new("sS", query.Keyword?.Trim() ?? ""),
            new("page", Math.Max(1, query.Page).ToString(CultureInfo.InvariantCulture)),
            new("sm", "3"),
        ];
        if (query.ItOnly)
            form.AddRange(ItParts.Select(p => new KeyValuePair<string, string>("f[]", p.ToString(CultureInfo.InvariantCulture))));

        using HttpRequestMessage req = new(HttpMethod.Post, $"{Base}/m4a/s41a")
        {
            Content = new FormUrlEncodedContent(form),
        };
        req.Headers.Add("X-Requested-With", "XMLHttpRequest");
        req.Headers.Referrer = new Uri($"{Base}/m4/s41");
        req.Headers.Accept.ParseAdd("application/json");

        using HttpResponseMessage res = await http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        // Parse throws HttpRequestException when the JSON carries a nonzero ERROR.NO, so a
        // site-reported error fails the same way as a bad HTTP status.
        return Parse(await res.Content.ReadAsStringAsync(ct));
    }

    public static string DetailUrl(string id) => $"{Base}/m4/s41?page=1&pno={id}&first_pno={id}";

    // 목록 JSON의 isopen이 1이면 공개글이라 본문 미리보기(txt)가 딸리고,
    // 0이면 비공개글이다.
    public static SourcePage Parse(string body) => Parse(body, DateTimeOffset.UtcNow);

    public static SourcePage Parse(string body, DateTimeOffset now)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // A missing ERROR object, or one without NO, counts as success. Only a NO other than "0"
        // is treated as an error.
        if (root.TryGetProperty("ERROR", out JsonElement error) && Str(error, "NO") is { } errNo && errNo != "0")
            throw new HttpRequestException($"프리모아: {Str(error, "MSG") ?? errNo}");

        // GetProperty throws when DATA or PROJECT is absent, so a reply without the list shape
        // never yields an empty page.
        JsonElement data = root.GetProperty("DATA").GetProperty("PROJECT");
        // The deadline is compared against the Korean calendar date. At 20:00 UTC it is already
        // the next day in KST.
        string today = now.ToOffset(Kst).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        long fetched = now.ToUnixTimeMilliseconds();
        List<ProjectRecord> list = [];

        foreach (JsonElement item in data.GetProperty("LIST").EnumerateArray())
        {
            string? id = Str(item, "proj_idx");
            // Rows without proj_idx are skipped because the key and the detail URL are both built
            // from it.
            if (string.IsNullOrEmpty(id)) continue;

            // When isviewable is not "1", budget, duration, deadline, location and applicant count
            // are left empty or shown as "비공개".
            bool visible = Str(item, "isviewable") == "1";
            bool open = Str(item, "isopen") == "1";
            // An unknown or missing workType falls back to is_stay, and anything else is treated
            // as 도급.
            string type = Str(item, "workType") switch
            {
                "1" => "도급",
                "2" => "시간제 상주",
                "3" => "기간제 상주",
                _ => Str(item, "is_stay") == "1" ? "상주" : "도급",
            };

            string? close = Str(item, "edate");
            // Comparing edate with CompareOrdinal works only for the 10-character yyyy-MM-dd form.
            // Other lengths never close the item by date.
            bool closed = Str(item, "isNowApply") == "0"
                || (close is { Length: 10 } && string.CompareOrdinal(close, today) < 0);

            string? fieldName = Str(item, "proj_filed_new")?.Replace(",", "·");
            string? planName = Str(item, "plan_nm");
            string? begin = Str(item, "BEGIN_EXPECT");

            string summary = string.Join(" · ", new[]
            {
                type, fieldName,
                planName is { Length: > 0 } ? $"기획 {planName}" : null,
                begin is { Length: > 0 } ? $"시작 {begin}" : null,
                Str(item, "isescrow") == "1" ? "에스크로" : null,
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // 회사 정보와 공개글의 본문 미리보기(txt)를 붙인다.
            string? company = Str(item, "company_info")?.Trim();
            List<string> bodyLines = [];
            if (!string.IsNullOrEmpty(company))
                bodyLines.Add($"회사: {company}");
            if (open && Str(item, "txt") is { Length: > 0 } txt)
            {
                string preview = TextUtil.Normalize(txt);
                // The list preview ends with a "..." truncation mark. It is removed before
                // PreviewNote is appended.
                if (preview.EndsWith("..."))
                    preview = preview[..^3].TrimEnd();
                bodyLines.Add(preview);
                bodyLines.Add(PreviewNote);
            }
            else if (!open)
            {
                bodyLines.Add("비공개 프로젝트입니다. 견적 요청을 받은 파트너만 열람할 수 있습니다.");
            }

            string? group = Str(item, "fld");
            string? field = Str(item, "fld_nm_2nd");
            long? costMin = Long(Str(item, "cost_min"));
            long? costMax = Long(Str(item, "cost_max"));
            // BudgetValue is in 원 while cost fields are in 만원. It takes cost_max when it lies in
            // 1..90000, otherwise cost_min. For example, cost_min 500 and cost_max 1000 give
            // 10,000,000.
            list.Add(new ProjectRecord
            {
                Key = ProjectRecord.MakeKey(PlatformId.Freemoa, id),
                Platform = nameof(PlatformId.Freemoa),
                ExternalId = id,
                Title = TextUtil.Clean(Str(item, "title")) is { Length: > 0 } title ? title : "[제목없음]",
                Summary = summary,
                Description = bodyLines.Count == 0 ? null : string.Join("\n\n", bodyLines),
                Url = DetailUrl(id),
                Budget = visible
                    ? Cost(costMin, costMax, Str(item, "workType") is "2" or "3")
                    : "비공개",
                // 표시용 문장(Budget)은 "월 (준)... ~ ..." 꼴이라 금액 숫자만 뽑아쓰지 못한다.
                // 예산 칸의 단위가 원이므로 숫자도 원 기준으로 맞춘다.
                BudgetValue = !visible ? null
                    : (costMax is > 0 and <= 90_000 ? costMax : costMin) is > 0 and var unit
                        ? unit * 10_000 : null,
                Duration = visible && TextUtil.FirstInt(Str(item, "during")) is > 0 and var days
                    ? $"{days}일" : null,
                Deadline = visible && close is { Length: 10 } ? $"마감 {close}" : null,
                Location = visible ? Str(item, "pv_smallnm") : null,
                Category = string.IsNullOrEmpty(field) ? group : $"{group} > {field}",
                Skills = (Str(item, "proj_language") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                PostedMs = DateTime.TryParseExact(Str(item, "INS_TIME"), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime posted)
                    ? new DateTimeOffset(posted, Kst).ToUnixTimeMilliseconds() : null,
                FetchedMs = fetched,
                FirstSeenMs = fetched,
                IsClosed = closed,
                ApplicantCount = visible ? TextUtil.FirstInt(Str(item, "ALL_APPLY_COUNT")) : null,
            });
        }

        // Without a PAGINATION object, total and page stay null and only nextPage could signal
        // more, so paging stops.
        int? total = null, page = null;
        bool hasNext = false;
        if (data.TryGetProperty("PAGINATION", out JsonElement pagination) && pagination.ValueKind == JsonValueKind.Object)
        {
            total = TextUtil.FirstInt(Str(pagination, "totalRows"));
            page = TextUtil.FirstInt(Str(pagination, "currentPage"));
            hasNext = Str(pagination, "nextPage") is not null;
        }
        // This assumes 10 rows per page. Page 3 with 31 total rows gives 30 < 31, so there is
        // more. An empty list always stops paging, whatever the counters say.
        bool more = list.Count > 0 && (hasNext || (total is { } count && page is { } current && current * 10 < count));
        return new SourcePage(list, more, total);
    }

    // ── 본문(미리보기, 로그인되어 있으면 브라우저로 전체 글) ─────────────

    public async Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
    {
        // A stored description is reused as the preview. The detail page is fetched only when it
        // is blank.
        string? preview = project.Description;
        if (string.IsNullOrWhiteSpace(preview))
        {
            string html = await http.GetStringAsync(DetailUrl(project.ExternalId), ct);
            preview = ParseDetailHtml(html);
        }
        string? full = await FullTextAsync(project, preview, ct);
        // If the full text is unavailable, the preview is returned as is, and that may itself be
        // null.
        if (full is null) return preview;

        // 미리보기에만 붙는 회사 줄은 전체 글에는 없다. 잃지 않도록 앞에 붙인다.
        string? company = preview is not null
            ? preview.Split('\n').FirstOrDefault(l => l.StartsWith("회사:", StringComparison.Ordinal))
            : null;
        return company is null ? full : $"{company}\n\n{full}";
    }

    /// <summary>
    /// 프리모아 브라우저로 전체 글을 가져온다. 로그인이 없으면 null(호출한 쪽이 미리보기를 유지한다).
    /// 전체 글은 미리보기의 앞글자를 담고 있으면서 미리보기보다 훨씬 긴 요소로 찾는다.
    /// </summary>
    private async Task<string?> FullTextAsync(ProjectRecord project, string? preview, CancellationToken ct)
    {
        string? start = PreviewStart(preview);
        // With no usable start (under 20 characters) or no browser, null is returned and the
        // caller keeps the preview.
        if (start is null || browser is null) return null;

        string js = FullTextScript(start, PreviewLength(preview));
        string detail = DetailUrl(project.ExternalId);
        if (await browser.RunAsync<string>(detail, js, r => r.Contains("text") || r.Contains("guest"), BrowserMode.Hidden, ct) is not { } json)
            return null;
        using var doc = JsonDocument.Parse(json);
        // A guest result has no "text" property, so it yields null here.
        return doc.RootElement.TryGetProperty("text", out JsonElement text) && text.GetString()?.Length > 0 ? text.GetString() : null;
    }

    // s41v가 데이터로 답하는지로 로그인 상태를 확인한다.
    private async Task<bool> LoggedInAsync(string id, CancellationToken ct)
    {
        using HttpRequestMessage req = new(HttpMethod.Post, $"{Base}/m4a/s41v")
        {
            Content = new FormUrlEncodedContent([new("pno", id), new("anyView", "")]),
        };
        req.Headers.Add("X-Requested-With", "XMLHttpRequest");
        req.Headers.Referrer = new Uri(DetailUrl(id));
        using HttpResponseMessage res = await http.SendAsync(req, ct);
        return IsDataAnswer(await res.Content.ReadAsStringAsync(ct));
    }

    /// <summary>s41v의 응답이 JSON 객체로 시작하면 데이터 응답으로 본다.</summary>
    public static bool IsDataAnswer(string body) => body.TrimStart().StartsWith('{');

    /// <summary>비교에 쓸 미리보기의 앞 20자(공백을 한 칸으로 접어 비교한다). 20자에 못 미치면 글귀가 너무 짧아 식별을 포기한다.</summary>
    public static string? PreviewStart(string? preview)
    {
        string body = PreviewBody(preview);
        // The length is checked again after collapsing whitespace, because collapsing can bring
        // the text under 20 characters.
        if (body.Length < 20) return null;
        // Whitespace is collapsed to single spaces the same way the script's norm() does, so the
        // start can match innerText.
        string clean = string.Join(' ', body.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        return clean.Length >= 20 ? clean[..20] : null;
    }

    /// <summary>
    /// This is the length of the text without the company line and notes, before whitespace is
    /// collapsed. It feeds the script's length threshold.
    /// </summary>
    private static int PreviewLength(string? preview) => PreviewBody(preview).Length;

    /// <summary>미리보기에서 글귀(회사 줄·안내문 제외)만 뽑는다.</summary>
    private static string PreviewBody(string? preview) =>
        string.Join('\n', (preview ?? "").Split('\n').Where(l => !l.StartsWith("회사:", StringComparison.Ordinal) && !l.StartsWith("※", StringComparison.Ordinal))).Trim();

    /// <summary>
    /// 미리보기 앞글자를 담은 가장 작은 요소를 찾는 스크립트.
    /// 그 요소가 미리보기의 1.3배(+40자)보다 길면 전체 글로 돌려주고, 아니면 비로그인으로 본다.
    /// 로그인이 필요하다는 문구가 보이면 비로그인, 15초 안에 못 찾으면 없음으로 끝낸다.
    /// </summary>
    public static string FullTextScript(string start, int previewLength)
    {
        // Serializing produces a quoted, escaped JavaScript string literal, so quotes or
        // backslashes in the preview cannot break the script.
        string startJson = JsonSerializer.Serialize(start);
        // The smallest element containing the start is picked so that wrappers such as body are
        // not. For a 200-character preview the element must exceed 300 characters (200 × 1.3 +
        // 40). The page is polled every 400 ms.
        return $$"""
            (() => {
              const start = {{startJson}};
              // The site's own login prompts must not pop up in the app.
              window.confirm = () => false;
              window.alert = () => {};
              const norm = (s) => (s || '').replace(/\s+/g, ' ');
              const began = Date.now();
              const tick = () => {
                const page = document.body ? document.body.innerText : '';
                if (/로그인이\s*필요/.test(page)) { window.__solrenorResult = JSON.stringify({ guest: true }); return; }
                let best = null, bestLength = Infinity;
                for (const el of document.querySelectorAll('div, section, article, td, p, pre')) {
                  const t = norm(el.innerText);
                  if (t.includes(start) && t.length < bestLength) { best = el; bestLength = t.length; }
                }
                if (best) {
                  window.__solrenorResult = JSON.stringify(bestLength > {{previewLength}} * 1.3 + 40 ? { text: best.innerText.trim() } : { guest: true });
                  return;
                }
                if (Date.now() - began > 15000) { window.__solrenorResult = JSON.stringify({ missing: true }); return; }
                setTimeout(tick, 400);
              };
              tick();
            })();
            """;
    }

    /// <summary>
    /// 상세 페이지의 meta name="description"(없으면 og:description)을 미리보기로 쓴다.
    /// </summary>
    public static string? ParseDetailHtml(string html)
    {
        using var doc = new HtmlParser().ParseDocument(html);
        string? raw = doc.QuerySelector("meta[name='description']")?.GetAttribute("content")
            ?? doc.QuerySelector("meta[property='og:description']")?.GetAttribute("content");
        // PreviewNote is appended so PreviewBody can later strip it again.
        return string.IsNullOrWhiteSpace(raw) ? null
            : TextUtil.Normalize(raw) + $"\n\n{PreviewNote}";
    }

    /// <summary>공개 미리보기 뒤에 붙이는 안내 문구.</summary>
    public const string PreviewNote =
        "※ 프리모아 공개 미리보기입니다. 프리모아에 로그인하면 전체 내용을 볼 수 있습니다. PC Oijoo의 '브라우저 · 로그인'에서 프리모아 탭에 로그인하세요.";

    /// <summary>
    /// This is a fixed +9 hours offset. KST has no daylight saving.
    /// </summary>
    private static readonly TimeSpan Kst = TimeSpan.FromHours(9);

    // ── 예산(만원/월 단위) ────────────────────────────────────────────
    // 금액은 만원 단위로 온다. 상한이 90000(9억)을 넘으면 상한은 표시하지 않는다.
    private static string? Cost(long? min, long? max, bool monthly)
    {
        // A missing max makes the range a single amount equal to min. The swap happens only when
        // max is positive.
        long low = min ?? 0, high = max ?? low;
        if (low > high && high > 0) (low, high) = (high, low);
        // Amounts arrive in 만원, so each is multiplied by 10,000 before formatting.
        string Won(long man) => TextUtil.FormatWon(man * 10_000);

        string body;
        if (low == 0 && high == 0) return "협의";
        else if (low == high) body = Won(low);
        else if (low == 0) body = "~ " + Won(high);
        else if (high > 90_000) body = Won(low) + " ~";
        else body = Won(low).TrimEnd('원') + " ~ " + Won(high);
        return monthly ? "월 " + body : body;
    }

    private static long? Long(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : null;

    // 숫자로 오기도 하고(cost_min, isopen 값) 문자열로 오기도 한다.
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(), _ => null }
            : null;
}
