using System.Text.Json;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>
/// kmong (크몽) — IT project requests.
///
/// Uses the site's own JSON API:
///   GET /api/custom-project/v1/requests?page=N&per_page=100&category_list=6
///
/// • category_list=6 filters to the IT category server-side.
/// </summary>
public sealed class KmongSource : IProjectSource
{
    private readonly HttpClient _http;
    private const string Base = "https://kmong.com";
    /// <summary>kmong's IT category id.</summary>
    public const int ItCategoryId = 6;

    public KmongSource(HttpClient http)
    {
        _http = http;
    }

    public PlatformId Platform => PlatformId.Kmong;
    public bool RequiresBrowser => false;
    public bool SupportsKeyword => true;
    public int? ListPages => 3;
    public bool ListsAllOpen => true;

    public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
    {
        var url = $"{Base}/api/custom-project/v1/requests?page={query.Page}" +
                  $"&per_page={(string.IsNullOrWhiteSpace(query.Keyword) ? 100 : 20)}";
        if (query.ItOnly)
            url += $"&category_list={ItCategoryId}";
        if (!string.IsNullOrWhiteSpace(query.Keyword))
            url += "&q=" + Uri.EscapeDataString(query.Keyword.Trim());

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Referrer = new Uri("https://kmong.com/enterprise/requests");
        req.Headers.Accept.ParseAdd("application/json");
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        var json = await res.Content.ReadAsStringAsync(ct);
        return Parse(json);
    }

    public static SourcePage Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var fetched = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var list = new List<ProjectRecord>();

        // GetProperty throws if "requests" is missing, so a malformed response fails the page.
        foreach (var r in root.GetProperty("requests").EnumerateArray())
        {
            var id = Str(r, "id");
            if (string.IsNullOrEmpty(id)) continue;
            // A zero, negative or unparseable amount becomes null and is shown as "협의".
            long? budget = long.TryParse(Str(r, "amount"), out var b) && b > 0 ? b : null;
            var daysLeft = TextUtil.FirstInt(Str(r, "deadline"));
            var days = TextUtil.FirstInt(Str(r, "days"));
            var status = Str(r, "status");
            var breadcrumb = Str(r, "breadcrumb");

            var chips = new List<string>();
            if (Str(r, "project_type") is { } pt) chips.Add(pt == "OUTSOURCING" ? "외주" : pt == "RESIDENT" ? "상주" : pt);
            if (Str(r, "business_type") == "COMPANY") chips.Add("기업");
            // Str returns JSON booleans as raw text ("true"); "True" also covers a string value.
            if (Str(r, "is_government") is "True" or "true") chips.Add("공공");
            if (Str(r, "is_tax") is "True" or "true") chips.Add("세금계산서");

            var content = Str(r, "content");
            list.Add(new ProjectRecord
            {
                Key = ProjectRecord.MakeKey(PlatformId.Kmong, id),
                Platform = "Kmong",
                ExternalId = id,
                Title = TextUtil.Clean(Str(r, "title")),
                Summary = string.Join(" · ", chips),
                Description = content is null ? null : TextUtil.Normalize(content),
                Url = $"https://kmong.com/enterprise/requests/{id}",
                Budget = budget.HasValue ? TextUtil.FormatWon(budget.Value) : "협의",
                BudgetValue = budget,
                Duration = days.HasValue ? $"{days}일" : null,
                Deadline = daysLeft.HasValue ? (daysLeft <= 0 ? "오늘 마감" : $"마감 D-{daysLeft}") : null,
                Category = breadcrumb,
                Skills = breadcrumb is null ? [] : breadcrumb.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1).ToArray(),
                FetchedMs = fetched,
                FirstSeenMs = fetched,
                IsClosed = status is not null && status != "APPROVAL",
                ApplicantCount = TextUtil.FirstInt(Str(r, "proposal_count")),
            });
        }

        // Only a string next_page_link means more pages; null or absent ends paging.
        var hasNext = root.TryGetProperty("next_page_link", out var nl) && nl.ValueKind == JsonValueKind.String;
        // GetInt32 throws if total does not fit in an int.
        int? total = root.TryGetProperty("total", out var tt) && tt.ValueKind == JsonValueKind.Number ? tt.GetInt32() : null;
        return new SourcePage(list, hasNext, total);
    }

    /// <summary>
    /// The list item already carries the full content, so no detail request is made.
    /// </summary>
    public Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct) => Task.FromResult(project.Description);

    /// <summary>
    /// Numbers, booleans, objects and arrays come back as raw JSON text. Explicit null and a
    /// missing property both give null.
    /// </summary>
    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v)
        ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => v.GetRawText(),
        }
        : null;
}
