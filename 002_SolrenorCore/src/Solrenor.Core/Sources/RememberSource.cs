using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>
/// 리멤버커리어 — 공개 JSON API(`career-api.rememberapp.co.kr`)로 받는다.
///
/// 목록은 `POST /job_postings/search`로, 본문은
/// `{page, per, search:{job_category_ids, include_applied_job_posting, keywords?}, sort}` 그대로다. IT 분야 전체를 받으려고
/// 카테고리 ID를 모두 넣는다(<see cref="ItCategoryIds"/>). 공고당 필드: 제목·회사·등록·마감·직군(level1/level2)·위치·연봉.
///
/// 본문은 상세 API `GET /job_postings/{id}`의 `organization.name`과 공고 필드로 조립한다.
/// </summary>
public sealed class RememberSource : IProjectSource
{
    private readonly HttpClient _http;
    private const string Api = "https://career-api.rememberapp.co.kr";
    private const string Site = "https://career.rememberapp.co.kr";

    public RememberSource(HttpClient http) => _http = http;

    public PlatformId Platform => PlatformId.Remember;
    public bool RequiresBrowser => false;
    public bool SupportsKeyword => true;
    public int? ListPages => 3;
    public bool ListsAllOpen => false;

    public const int PageSize = 30;

    /// <summary>
    /// 리멤버 IT 직군 카테고리 ID — 검색 요청의 job_category_ids로 보낸다.
    /// </summary>
    public static readonly int[] ItCategoryIds =
    {
        310,311,312,313,314,315,316,317,318,319,320,
        321,323,324,325,326,327,329,330,331,332,333,
        334,336,337,338,339,340,342,343,344,345,500,
    };

    /// <summary>검색 본문 JSON — 키 순서(page, per, search, sort). page는 1부터.</summary>
    public static string BuildSearchBody(SourceQuery q)
    {
        // Each category id becomes a JSON number, and applied postings are always excluded.
        var search = new JsonObject { ["job_category_ids"] = new JsonArray(ItCategoryIds.Select(i => (JsonNode)i).ToArray()), ["include_applied_job_posting"] = false };
        // The keyword is trimmed and sent as a one-element array. A blank keyword omits the key
        // entirely.
        if (!string.IsNullOrWhiteSpace(q.Keyword)) search["keywords"] = new JsonArray((JsonNode)q.Keyword.Trim());
        // JsonObject keeps insertion order, which fixes the key order. Page 0 or below is sent as
        // 1.
        return new JsonObject { ["page"] = Math.Max(1, q.Page), ["per"] = PageSize, ["search"] = search, ["sort"] = "starts_at_desc" }.ToJsonString();
    }

    public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Api + "/job_postings/search")
        {
            Content = new StringContent(BuildSearchBody(query), Encoding.UTF8, "application/json"),
        };
        AddHeaders(req, $"{Site}/job/postings");
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return Parse(await res.Content.ReadAsStringAsync(ct));
    }

    public static SourcePage Parse(string body) => Parse(body, DateTimeOffset.UtcNow);

    public static SourcePage Parse(string body, DateTimeOffset now)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var list = new List<ProjectRecord>();
        // A missing or non-array "data" yields an empty list, not an error.
        if (root.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
                if (ToRecord(item, now) is { } r) list.Add(r);

        int? currentPage = null, totalPages = null, totalCount = null;
        if (root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
        {
            currentPage = Int(meta, "page");
            totalPages = Int(meta, "total_pages");
            totalCount = Int(meta, "total_count");
        }

        // An empty page always stops paging. Without total_pages, paging continues while items
        // arrive, and a missing page number counts as 1. For example, page 3 of total_pages 3
        // means no next page.
        bool hasNext = list.Count > 0 && (totalPages is null || (currentPage ?? 1) < totalPages);
        return new SourcePage(list, hasNext, totalCount);
    }

    public static ProjectRecord? ToRecord(JsonElement j, DateTimeOffset now)
    {
        string? id = Str(j, "id");
        if (string.IsNullOrEmpty(id)) return null;
        long fetched = now.ToUnixTimeMilliseconds();

        var org = Obj(j, "organization");
        string? company = org is { } o ? Str(o, "name") : null;
        // Only a JSON true marks a headhunter posting.
        bool headhunter = org is { } o2 && o2.TryGetProperty("headhunter", out var h) && h.ValueKind == JsonValueKind.True;

        // Category는 level1/level2, Skills는 level2만.
        var cats = new List<(string L1, string L2)>();
        if (j.TryGetProperty("job_categories", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray())
            {
                // Categories without level2 are skipped. A missing level1 becomes "", which shows
                // as "/level2" in Category.
                string l2 = Str(c, "level2") ?? "";
                if (l2.Length > 0) cats.Add((Str(c, "level1") ?? "", l2));
            }

        var ends = Date(Str(j, "ends_at"));
        var minSal = Long(j, "min_salary");
        var maxSal = Long(j, "max_salary");
        string? link = Str(j, "link");

        // The experience phrase always leads the summary, even when it is "경력 무관".
        var summaryParts = new List<string> { Experience(Long(j, "min_experience"), Long(j, "max_experience")) };
        if (Bool(j, "leader_position")) summaryParts.Add("리더급");
        if (headhunter) summaryParts.Add("헤드헌팅");

        var r = new ProjectRecord
        {
            Key = ProjectRecord.MakeKey(PlatformId.Remember, id),
            Platform = "Remember",
            ExternalId = id,
            Title = TextUtil.Clean(Str(j, "title")),
            Summary = string.Join(" · ", summaryParts),
            Description = BuildDescription(j, company),
            Url = $"{Site}/job/posting/{id}",
            SourceUrl = string.IsNullOrWhiteSpace(link) ? null : link.Trim(),   // link = 원본 공고 URL
            Budget = Salary(minSal, maxSal),
            BudgetValue = (minSal ?? maxSal) is { } manwon and > 0 ? manwon * 10_000 : null,
            Deadline = ends is { } e ? $"마감 {e.ToOffset(Kst):yyyy-MM-dd}" : null,
            Location = Location(j),
            Category = cats.Count > 0 ? string.Join(", ", cats.Select(c => $"{c.L1}/{c.L2}").Distinct()) : null,
            Skills = cats.Select(c => c.L2).Distinct().Where(s => !s.Contains("기타")).ToArray(),
            PostedMs = Date(Str(j, "starts_at"))?.ToUnixTimeMilliseconds(),
            FetchedMs = fetched,
            FirstSeenMs = fetched,
        };
        string? statusName = Str(j, "status");
        // A posting is closed when its status is anything other than "published", or when its end
        // time is before now. A missing status alone does not close it.
        r.IsClosed = (statusName is not null && statusName != "published") || (ends is { } d && d < now);
        return r;
    }

    /// <summary>
    /// 공고 JSON 필드로 본문을 조립한다. 순서는 회사·주요업무·자격요건·우대사항·채용절차·기타·회사 소개·기술.
    /// </summary>
    public static string BuildDescription(JsonElement j, string? company)
    {
        // The company line is always written, left empty after "회사: " when company is null.
        var sb = new StringBuilder().Append("회사: ").Append(TextUtil.Clean(company));
        void section(string title, string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            sb.Append("\n\n[").Append(title).Append("]\n").Append(TextUtil.Normalize(text));
        }
        section("주요업무", Str(j, "job_description"));
        section("자격요건", Str(j, "qualifications"));
        section("우대사항", Str(j, "preferred_qualifications"));
        section("채용절차", Str(j, "recruiting_process"));
        section("기타", Str(j, "additional_information"));
        section("회사 소개", Str(j, "introduction"));
        if (j.TryGetProperty("desired_profile_condition", out var dpcNode)
            && dpcNode.ValueKind == JsonValueKind.Object
            && dpcNode.TryGetProperty("skills", out var skillsNode)
            && skillsNode.ValueKind == JsonValueKind.Array)
        {
            // Blank or missing names are filtered out before the null-forgiving operator applies.
            string[] skills = skillsNode.EnumerateArray().Select(x => Str(x, "name")).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()!;
            if (skills.Length > 0) section("기술", string.Join(", ", skills));
        }
        return sb.ToString();
    }

    public async Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
    {
        // The id is escaped so it stays a single path segment.
        using var req = new HttpRequestMessage(HttpMethod.Get, Api + "/job_postings/" + Uri.EscapeDataString(project.ExternalId));
        AddHeaders(req, project.Url);
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        // A response without a "data" object falls back to the description built at list time.
        return ParseDetail(await res.Content.ReadAsStringAsync(ct)) ?? project.Description;
    }

    public static string? ParseDetail(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (Obj(doc.RootElement, "data") is not { } data) return null;
        string? company = Obj(data, "organization") is { } org ? Str(org, "name") : null;
        return BuildDescription(data, company);
    }

    private static void AddHeaders(HttpRequestMessage req, string referer)
    {
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Referrer = new Uri(referer);
        req.Headers.TryAddWithoutValidation("Origin", Site);
    }

    // ---------- 필드·포맷 ----------

    private static string Experience(long? min, long? max) => (min, max) switch
    {
        (null or 0, null) => "경력 무관",
        (null or 0, long b) => $"경력 {b}년 이하",
        (long a, null) => $"경력 {a}년 이상",
        (long a, long b) when a == b => $"경력 {a}년",
        (long a, long b) => $"경력 {a}~{b}년",
    };

    private static string? Salary(long? min, long? max)
    {
        // Zero or negative amounts count as missing. For example, (3000, 5000) gives "연봉
        // 3,000만원~5,000만원".
        if (min is null or <= 0) min = null;
        if (max is null or <= 0) max = null;
        string W(long manwon) => TextUtil.FormatWon(manwon * 10_000);
        return (min, max) switch
        {
            (null, null) => null,
            (long a, null) => $"연봉 {W(a)} 이상",
            (null, long b) => $"연봉 {W(b)} 이하",
            (long a, long b) when a == b => $"연봉 {W(a)}",
            (long a, long b) => $"연봉 {W(a)}~{W(b)}",
        };
    }

    private static string? Location(JsonElement j)
    {
        if (j.TryGetProperty("addresses", out var addrs) && addrs.ValueKind == JsonValueKind.Array)
        {
            // Clean trims the lone space when both levels are missing, so empty entries are
            // dropped before duplicates are removed.
            var names = addrs.EnumerateArray().Select(x => TextUtil.Clean($"{Str(x, "address_level1")} {Str(x, "address_level2")}"))
                .Where(s => s.Length > 0).Distinct().ToList();
            if (names.Count > 0) return string.Join(", ", names);
        }
        // This is used only when "addresses" yields no names.
        if (Obj(j, "normalized_address") is { } n)
        {
            string v = TextUtil.Clean($"{Str(n, "level1")} {Str(n, "level2")}");
            if (v.Length > 0) return v;
        }
        return null;
    }

    /// <summary>
    /// With DateTimeStyles.None, a string without an offset is read in the machine's local time
    /// zone.
    /// </summary>
    private static DateTimeOffset? Date(string? s) => DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    private static JsonElement? Obj(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object ? p : null;
    /// <summary>
    /// Numbers come back as raw text, so id 123 and "123" produce the same key.
    /// </summary>
    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var p) ? p.ValueKind switch { JsonValueKind.String => p.GetString(), JsonValueKind.Number => p.GetRawText(), _ => null } : null;
    private static long? Long(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : null;
    private static int? Int(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// This is a fixed +9 hours, since Korea observes no daylight saving time.
    /// </summary>
    private static readonly TimeSpan Kst = TimeSpan.FromHours(9);
}
