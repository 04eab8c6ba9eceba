using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

public sealed partial class ElancerSource(HttpClient http) : IProjectSource
{
    static readonly TimeSpan SitemapTtl = TimeSpan.FromMinutes(10);
    static readonly TimeSpan DetailTtl = TimeSpan.FromHours(24);
    static readonly TimeSpan DetailGap = TimeSpan.FromMilliseconds(300);
    static readonly TimeSpan Kst = TimeSpan.FromHours(9);
    const string Base = "https://www.elancer.co.kr";
    public const int PageSize = 20;
    readonly SemaphoreSlim _sitemapGate = new(1, 1);
    // 참조 하나로 둔다 — ListPages 가 잠금 없이 읽어도 반쯤 바뀐 값을 보지 않는다.
    sealed record Sitemap(DateTimeOffset At, List<string> Ids);
    Sitemap? _sitemap;
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTimeOffset At, string Body)> _details = new();

    public PlatformId Platform => PlatformId.Elancer;
    public bool RequiresBrowser => false;
    public bool SupportsKeyword => false;
    /// <summary>
    /// Ceiling division: 41 ids gives (41 + 19) / 20 = 3 pages, and an empty sitemap still reports
    /// 1. Before the first sitemap load the guess is 9.
    /// </summary>
    public int? ListPages => _sitemap is { } s ? Math.Max(1, (s.Ids.Count + PageSize - 1) / PageSize) : 9;
    public bool ListsAllOpen => false;

    public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
    {
        var ids = await GetIdsAsync(ct);
        var now = DateTimeOffset.UtcNow;
        var items = new List<ProjectRecord>();
        // A page below 1 is treated as page 1. Page 3 skips 40 ids.
        foreach (var id in ids.Skip((Math.Max(1, query.Page) - 1) * PageSize).Take(PageSize))
        {
            // A detail page can carry other JobPosting blocks, so only the one whose id matches is
            // kept.
            if (await GetDetailAsync(id, ct) is { } body)
                items.AddRange(Parse(body, now).Items.Where(p => p.ExternalId == id));
        }
        // Filtering runs after paging, so a page can hold fewer than PageSize items. HasMore and
        // the total still count every sitemap id.
        if (!string.IsNullOrWhiteSpace(query.Keyword))
        {
            var k = query.Keyword.Trim();
            items = items.Where(p => p.Title.Contains(k, StringComparison.OrdinalIgnoreCase)
                                     || (p.Description?.Contains(k, StringComparison.OrdinalIgnoreCase) ?? false)
                                     || p.Skills.Any(s => s.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        // For page 2 with 41 ids, 40 < 41, so there is more.
        return new SourcePage(items, query.Page * PageSize < ids.Count, ids.Count);
    }

    public async Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
        => await GetDetailAsync(project.ExternalId, ct) is { } body
               ? Parse(body).Items.FirstOrDefault()?.Description ?? project.Description
               : project.Description;

    private async Task<List<string>> GetIdsAsync(CancellationToken ct)
    {
        await _sitemapGate.WaitAsync(ct);
        try
        {
            // Callers within 10 minutes of the last load share the cached list. The gate keeps
            // concurrent callers from fetching the sitemap twice.
            if (_sitemap is { } s && DateTimeOffset.UtcNow - s.At < SitemapTtl) return s.Ids;
            using var req = new HttpRequestMessage(HttpMethod.Get, Base + "/sitemap.xml");
            using var res = await http.SendAsync(req, ct);
            res.EnsureSuccessStatusCode();
            var ids = ParseSitemap(await res.Content.ReadAsStringAsync(ct));
            _sitemap = new(DateTimeOffset.UtcNow, ids);
            // 목록에서 빠진 항목(마감 등)의 상세는 더 이상 새로 받지 않으니 버린다.
            var listed = ids.ToHashSet();
            // Keys are copied with ToList before removing them from the dictionary.
            foreach (var k in _details.Keys.Where(k => !listed.Contains(k)).ToList()) _details.TryRemove(k, out _);
            return ids;
        }
        finally
        {
            _sitemapGate.Release();
        }
    }

    private async Task<string?> GetDetailAsync(string id, CancellationToken ct)
    {
        if (_details.TryGetValue(id, out var c) && DateTimeOffset.UtcNow - c.At < DetailTtl) return c.Body;
        using var req = new HttpRequestMessage(HttpMethod.Get, DetailUrl(id));
        req.Headers.Referrer = new Uri(Base + "/list-partner");
        using var res = await http.SendAsync(req, ct);
        // The pause runs after every network request, including 404 and error responses, but not
        // on cache hits. FetchPageAsync awaits each detail in turn, so an uncached page of 20
        // takes at least 6 seconds.
        await Task.Delay(DetailGap, ct);
        // A 404 is not cached, so that id is requested again next time. Callers then skip the item
        // or keep the existing description.
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadAsStringAsync(ct);
        _details[id] = (DateTimeOffset.UtcNow, body);
        return body;
    }

    public static string DetailUrl(string id) => Base + "/project_detail/" + id;

    /// <summary>
    /// Ids are deduplicated and sorted newest first by numeric value, so "100" comes before "99".
    /// </summary>
    public static List<string> ParseSitemap(string xml)
        => SitemapIdRegex().Matches(xml).Select(m => m.Groups[1].Value).Distinct()
            .OrderByDescending(id => long.Parse(id, CultureInfo.InvariantCulture)).ToList();

    public static SourcePage Parse(string body) => Parse(body, DateTimeOffset.UtcNow);

    public static SourcePage Parse(string body, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(body);
        var items = new List<ProjectRecord>();
        // Each ld+json block is parsed on its own. A block that fails to parse or has an
        // unexpected shape is skipped without affecting the others.
        foreach (var script in doc.QuerySelectorAll("script[type='application/ld+json']"))
        {
            try
            {
                using var jd = JsonDocument.Parse(script.TextContent);
                var j = jd.RootElement;
                if (Str(j, "@type") != "JobPosting") continue;
                if (FromJobPosting(j, now) is { } p) items.Add(p);
            }
            catch (JsonException) { }
            catch (InvalidOperationException) { }
        }
        return new SourcePage(items, false, items.Count);
    }

    private static ProjectRecord? FromJobPosting(JsonElement j, DateTimeOffset now)
    {
        var id = j.TryGetProperty("identifier", out var ident) ? Str(ident, "value") : null;
        if (string.IsNullOrEmpty(id)) return null;
        var title = TextUtil.Clean(Str(j, "title"));
        var raw = Str(j, "description") ?? "";
        var description = TextUtil.Normalize(raw);

        var (budget, budgetValue) = Salary(j);
        if (budget is null)
        {
            // This fallback applies when baseSalary is absent. Text without digits, such as a
            // "negotiable" note, is shown as is and has no numeric value.
            if (Line(MonthlyRateRegex()) is { Length: > 0 } rate)
            {
                budget = rate.Any(char.IsAsciiDigit) ? "월 " + rate : rate;
                // A range keeps its upper end: "500~600만원" parses "600만원".
                budgetValue = rate.Any(char.IsAsciiDigit) ? UpperWon(rate) : null;
            }
        }
        var deadline = TextUtil.ParseKoreanDate(Str(j, "validThrough"));
        // This is midnight today in KST. A deadline that falls today is still open.
        var kstToday = new DateTimeOffset(now.ToOffset(Kst).Date, Kst);

        var skillList = new List<string>();
        if (j.TryGetProperty("qualifications", out var quals) && quals.ValueKind == JsonValueKind.Array)
            skillList.AddRange(quals.EnumerateArray()
                .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null).OfType<string>());
        // Skills from qualifications and the 필요기술 line are merged. Duplicates are removed ignoring
        // case, and the first spelling is kept.
        if (Line(SkillsLineRegex()) is { } line) skillList.AddRange(line.Split(','));
        var skills = skillList.Select(s => s.Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        var location = Line(WorkplaceRegex());
        var badges = new List<string>();
        // Only one work-style badge is added, in the order 재택, then 원격, then 상주.
        if ((title + " " + location).Contains("재택")) badges.Add("재택");
        else if ((title + " " + location).Contains("원격")) badges.Add("원격");
        else if ((title + " " + location).Contains("상주")) badges.Add("상주");
        if (Str(j, "experienceRequirements") is { Length: > 0 } exp) badges.Add(exp);
        if (Str(j, "workHours") is { Length: > 0 } hours) badges.Add(hours);
        var headcount = Line(HeadcountRegex());
        if (headcount is not null && TextUtil.FirstInt(headcount) is { } n) badges.Add($"{n}명");

        var post = new ProjectRecord { Key = ProjectRecord.MakeKey(PlatformId.Elancer, id), Platform = "Elancer",
            ExternalId = id, Title = title, Summary = string.Join(" · ", badges) };
        post.Description = description.Length == 0 ? null : description;
        post.Url = DetailUrl(id);
        post.Budget = budget ?? "협의";
        post.BudgetValue = budgetValue;
        // A title tag like "[3~6 개월]" becomes "3~6개월". Without one, the 프로젝트 기간 line is used.
        post.Duration = TitleMonthsRegex().Match(title) is { Success: true } tm
            ? tm.Groups[1].Value.Replace(" ", "")
            : Line(PeriodRegex());
        post.Deadline = deadline is { } dd ? $"마감 {dd:yyyy-MM-dd}" : null;
        post.Location = Location(j);
        post.Skills = skills;
        // A datePosted without an offset is read as UTC.
        post.PostedMs = DateTimeOffset.TryParse(Str(j, "datePosted"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var posted) ? posted.ToUnixTimeMilliseconds() : null;
        post.FetchedMs = now.ToUnixTimeMilliseconds();
        post.FirstSeenMs = now.ToUnixTimeMilliseconds();
        post.IsClosed = deadline is { } dl && dl < kstToday;
        return post;

        /// 본문에서 정규식에 맞는 한 줄의 값을 뽑아 정리한다.
        string? Line(Regex regex)
        {
            var match = regex.Match(description);
            return match.Success ? TextUtil.Clean(match.Groups[1].Value) : null;
        }
    }

    /// JobPosting의 baseSalary → 화면 예산 문구와 수치 상한.
    private static (string? Budget, long? Value) Salary(JsonElement j)
    {
        if (!j.TryGetProperty("baseSalary", out var s) || s.ValueKind != JsonValueKind.Object
            || !s.TryGetProperty("value", out var v) || v.ValueKind != JsonValueKind.Object)
            return (null, null);
        long? Num(string name)
            => v.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.Number
               && x.TryGetInt64(out var i) && i > 0 ? i : null;
        // A single value stands in for min, and min stands in for max. Zero, negative or
        // non-integer amounts are ignored.
        var min = Num("minValue") ?? Num("value");
        var max = Num("maxValue") ?? min;
        if (max is null) return (null, null);
        var prefix = Str(v, "unitText") switch { "MONTH" => "월 ", "YEAR" => "연 ", "DAY" => "일 ", "HOUR" => "시급 ", _ => "" };
        // The lower side drops its trailing 원 so the unit appears only once. Equal bounds show a
        // single amount.
        var range = min is { } lower && lower != max
                        ? TextUtil.FormatWon(lower).TrimEnd('원') + "~" + TextUtil.FormatWon(max.Value)
                        : TextUtil.FormatWon(max.Value);
        return (prefix + range, max);
    }

    static long? UpperWon(string text)
    {
        var parts = text.Split('~', 2);
        return TextUtil.ParseWon(parts[^1]);
    }

    /// jobLocation.address → 지역명. 도시명과 세부 주소가 섞이지 않게 조합한다.
    private static string? Location(JsonElement j)
    {
        if (!j.TryGetProperty("jobLocation", out var jl)) return null;
        // Only the first location in an array is used.
        var node = jl.ValueKind == JsonValueKind.Array ? jl.EnumerateArray().FirstOrDefault() : jl;
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("address", out var addr)) return null;
        var region = Str(addr, "addressRegion")?.Trim() ?? "";
        var locality = Str(addr, "addressLocality")?.Trim() ?? "";
        var street = Str(addr, "streetAddress")?.Trim() ?? "";
        // The street often repeats the locality. Region "서울", locality "강남구", street "강남구 테헤란로"
        // gives "서울 강남구 테헤란로".
        if (street.Length > 0 && locality.Length > 0 && street.Contains(locality))
            return region.Length > 0 && street.StartsWith(locality) ? region + " " + street : street;
        var parts = new[] { region, locality, street }.Where(x => x.Length > 0).ToArray();
        return parts.Length > 0 ? string.Join(' ', parts) : null;
    }

    /// <summary>
    /// Numbers come back as raw JSON text, so a numeric identifier still works. Other kinds give
    /// null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
               ? p.ValueKind switch { JsonValueKind.String => p.GetString(), JsonValueKind.Number => p.GetRawText(), _ => null }
               : null;

    [GeneratedRegex("<loc>\\s*https://www\\.elancer\\.co\\.kr/project_detail/(\\d+)\\s*</loc>")]
    private static partial Regex SitemapIdRegex();

    [GeneratedRegex(@"(?m)^\s*(?:\d+\.\s*)?월\s*단가\s*:\s*(.+)$")]
    private static partial Regex MonthlyRateRegex();

    [GeneratedRegex(@"(?m)^\s*(?:\d+\.\s*)?프로젝트\s*기간\s*:\s*(.+)$")]
    private static partial Regex PeriodRegex();

    [GeneratedRegex(@"(?m)^\s*(?:\d+\.\s*)?근무지\s*:\s*(.+)$")]
    private static partial Regex WorkplaceRegex();

    [GeneratedRegex(@"(?m)^\s*(?:\d+\.\s*)?필요인력\s*:\s*(.+)$")]
    private static partial Regex HeadcountRegex();

    /// <summary>
    /// Unlike the other line patterns, this one allows no indentation or numbering before the
    /// label.
    /// </summary>
    [GeneratedRegex(@"(?m)^필요기술\s*:\s*(.+)$")]
    private static partial Regex SkillsLineRegex();

    [GeneratedRegex(@"[\[/]\s*(\d+(?:\s*~\s*\d+)?\s*개월)\s*[/\]]")]
    private static partial Regex TitleMonthsRegex();
}
