using System.Text.Json;
using System.Text.RegularExpressions;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>
/// pjtmarket.com (프로젝트마켓) — project listings.
///
/// List mode carries everything a card needs (title, compensation,
/// schedule, requiredSkills) and the provenance sourceUrl.
/// </summary>
public sealed partial class PjtMarketSource : IProjectSource
{
    private readonly HttpClient _http;
    private const string Base = "https://pjtmarket.com";
    private const int PageSize = 40;

    /// <summary>
    /// Shown in place of the crawl-failure log lines stripped from a project body.
    /// </summary>
    public const string CrawlBlockedNote = "(원 사이트가 프로젝트마켓의 본문 수집을 막아 요약만 있습니다. 원문 링크에서 확인하세요.)";

    public PjtMarketSource(HttpClient http)
    {
        _http = http;
    }

    public PlatformId Platform => PlatformId.PjtMarket;
    public bool RequiresBrowser => false;
    public bool SupportsKeyword => true;
    public int? ListPages => 10;

    public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
    {
        // query.Page is passed through unchanged, and each response is capped at PageSize (40)
        // products.
        var url = $"{Base}/api/projects?limit={PageSize}&page={query.Page}";
        if (!string.IsNullOrWhiteSpace(query.Keyword))
            url += "&q=" + Uri.EscapeDataString(query.Keyword.Trim());

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Referrer = new Uri($"{Base}/apps/projects");
        req.Headers.Accept.ParseAdd("application/json");
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return Parse(await res.Content.ReadAsStringAsync(ct));
    }

    public static SourcePage Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var fetched = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var list = new List<ProjectRecord>();

        // GetProperty throws when "products" is missing, so a payload without it fails the whole
        // page instead of returning an empty one.
        foreach (var p in root.GetProperty("products").EnumerateArray())
        {
            var id = Str(p, "id");
            var title = Str(p, "title") ?? Str(p, "name");
            // The id forms both the record key and the URL, so products without an id, or without
            // a title or name, are skipped.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(title)) continue;

            // Skills come from requiredSkills/preferredSkills plus the
            // qualification's skillEvidence names, deduped.
            var skills = new List<string>();
            foreach (var key in new[] { "requiredSkills", "preferredSkills" })
                if (p.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    skills.AddRange(arr.EnumerateArray().Select(SkillName).OfType<string>());
            if (p.TryGetProperty("qualification", out var q)
                && q.TryGetProperty("skillEvidence", out var ev) && ev.ValueKind == JsonValueKind.Array)
                skills.AddRange(ev.EnumerateArray().Select(e => Str(e, "name")).OfType<string>());
            // Entries of 40 or more characters and the literal "키워드" are dropped. Duplicates are
            // removed ignoring case, keeping the first spelling, and at most 20 skills are kept.
            skills = skills.Where(s => s.Length is > 0 and < 40 && s != "키워드")
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();

            var categories = Strings(p, "categories");
            var contracts = Strings(p, "contractTypes").Select(ContractLabel).ToList();
            var workTypes = Strings(p, "workTypes");
            var deadline = Path(p, "schedule", "applicationDeadline", "value");
            var budget = CompensationText(p);
            // The trade-location label wins. Otherwise the two region names are joined by a space,
            // and an empty result becomes null below.
            var location = Str(p, "wantTradeLocationLabel")
                           ?? string.Join(' ', new[] { Str(p, "region1depthName"), Str(p, "region2depthName") }
                               .OfType<string>());
            var description = Str(p, "description");
            // This is the trimmed rest of the first line that starts with "출처:". It appears in the
            // summary as "출처 X".
            var sourceLabel = description is null ? null : FirstLineValue(description, "출처:");

            list.Add(new ProjectRecord
            {
                Key = ProjectRecord.MakeKey(PlatformId.PjtMarket, id),
                Platform = "PjtMarket",
                ExternalId = id,
                Title = TextUtil.Clean(title),
                Summary = string.Join(" · ", contracts.Concat(workTypes)
                    .Concat(sourceLabel != null ? [$"출처 {sourceLabel}"] : [])
                    .Where(s => s.Length > 0)),
                Description = description is null ? null : CleanCrawlNoise(TextUtil.Normalize(description)),
                Url = $"{Base}/apps/projects/{id}" + (Str(p, "handle") is { Length: > 0 } h ? "/" + h : ""),
                SourceUrl = FindSourceUrl(p),
                Budget = budget,
                BudgetValue = TextUtil.ParseWon(budget),
                Duration = Path(p, "schedule", "contractDuration", "value") ?? Path(p, "schedule", "contractPeriod", "value"),
                Deadline = deadline is null ? null : "마감 " + deadline,
                Location = string.IsNullOrWhiteSpace(location) ? null : TextUtil.Clean(location),
                Category = string.Join(", ", categories),
                Skills = [.. skills],
                PostedMs = DateTimeOffset.TryParse(Str(p, "createdAt"), out var created)
                    ? created.ToUnixTimeMilliseconds() : null,
                FetchedMs = fetched,
                FirstSeenMs = fetched,
                // Only "sale" counts as open.
                IsClosed = Str(p, "status") is { } st && st != "sale",
            });
        }

        // Only a literal JSON true means another page. A missing flag or a string flag ends
        // paging.
        var hasNext = root.TryGetProperty("hasNextPage", out var next) && next.ValueKind == JsonValueKind.True;
        // GetInt32 throws on a totalCount that has a fraction or exceeds int range.
        int? total = root.TryGetProperty("totalCount", out var tc) && tc.ValueKind == JsonValueKind.Number ? tc.GetInt32() : null;
        return new SourcePage(list, hasNext, total);
    }

    /// <summary>
    /// There is no network call here: the body comes from the list payload already stored on the
    /// record. Cleaning a second time changes nothing, because the inserted note does not match the
    /// pattern.
    /// </summary>
    public Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
    {
        // Prefix the original posting's link so it can be opened.
        var body = project.Description is { } d ? CleanCrawlNoise(d) : null;
        if (project.SourceUrl is { } src)
            body = $"원문: {src}\n\n{body}";
        return Task.FromResult(body);
    }

    /// <summary>
    /// Replaces the "상세 본문: …" line and an optional following
    /// "상세 오류: …" line with <see cref="CrawlBlockedNote"/>.
    /// </summary>
    public static string CleanCrawlNoise(string text) => CrawlNoiseRegex().Replace(
        text, $"{CrawlBlockedNote}\n");

    // Line-anchored: the machine log ends every occurrence with a newline, and
    // body text can mention either phrase mid-sentence — only strip what's
    // whole-line in shape.
    [GeneratedRegex(@"(?m)^상세 본문: [a-z_]+[ \t]*\r?(?:\n|$)(?:^상세 오류: [^\n]*\n?)?")]
    private static partial Regex CrawlNoiseRegex();

    /// <summary>min~max compensation → a display figure (min for singles/equal pairs).</summary>
    private static string? CompensationText(JsonElement p)
    {
        if (!p.TryGetProperty("compensation", out var c)) return null;
        var direct = Amount(c);
        // A top-level amount takes precedence over offers. Among offers, the first one with a
        // usable amount wins.
        if (direct != null) return direct;
        // Fixed compensation is wrapped: { offers: [{ minimumAmount, maximumAmount }] }.
        if (c.TryGetProperty("offers", out var offers) && offers.ValueKind == JsonValueKind.Array)
            foreach (var o in offers.EnumerateArray())
                if (Amount(o) is { } figure) return figure;
        return null;
    }

    /// <summary>Amount{min,max,pay} → "300만원 / 월"; amounts of 0 or 1 are treated as absent.</summary>
    private static string? Amount(JsonElement e)
    {
        // Both string and numeric values parse, because Path returns numbers as raw text.
        long? Won(string name) => long.TryParse(Path(e, name, "value"), out var w) && w > 1 ? w : null;
        var min = Won("minimumAmount");
        var max = Won("maximumAmount");
        if (min == null && max == null) return null;
        // For example, min 3000000 and max 5000000 with payPeriod "month" give "300~500만원 / 월". 원
        // is stripped from the lower bound only, and equal bounds collapse to one figure.
        var figure = min != null && max != null && min != max
            ? TextUtil.FormatWon(min.Value).Replace("원", "") + "~" + TextUtil.FormatWon(max.Value)
            : TextUtil.FormatWon((min ?? max)!.Value);
        // An unknown payPeriod is shown raw after the slash.
        var period = Path(e, "payPeriod", "value") switch
        {
            "year" => " / 연", "month" => " / 월", "week" => " / 주", "day" => " / 일",
            "hour" => " / 시간", null => "", var other => " / " + other,
        };
        return figure + period;
    }

    /// <summary>
    /// An unknown contract type is shown as-is.
    /// </summary>
    private static string ContractLabel(string type) => type switch
    {
        "full_time" => "정규직",
        "contract" => "계약직",
        "freelance" => "프리랜서",
        "part_time" => "파트타임",
        "intern" => "인턴",
        _ => type,
    };

    private static string? FirstLineValue(string text, string prefix)
    {
        // This splits on '\n' only. Trim removes a trailing '\r' from the value.
        foreach (var line in text.Split('\n'))
            if (line.StartsWith(prefix, StringComparison.Ordinal))
                return line[prefix.Length..].Trim();
        return null;
    }

    /// <summary>
    /// First string sourceUrl anywhere in the payload, searched depth-first.
    /// </summary>
    private static string? FindSourceUrl(JsonElement e)
    {
        // The whole product is searched in document order, so a nested sourceUrl inside an earlier
        // property beats a top-level one that comes later.
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in e.EnumerateObject())
                {
                    if (prop.Name == "sourceUrl" && prop.Value.ValueKind == JsonValueKind.String)
                        return prop.Value.GetString();
                    if (FindSourceUrl(prop.Value) is { } found) return found;
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray())
                    if (FindSourceUrl(item) is { } found) return found;
                break;
        }
        return null;
    }

    /// <summary>Skill entries are strings or {name,value} objects.</summary>
    private static string? SkillName(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => Str(e, "name") ?? Str(e, "value"),
        JsonValueKind.String => e.GetString(),
        _ => null,
    };

    /// <summary>
    /// Array items that are not strings are dropped silently.
    /// </summary>
    private static List<string> Strings(JsonElement e, string name)
        => e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
            ? [.. a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)]
            : [];

    /// <summary>Walks an object path; returns null when any hop is absent.</summary>
    private static string? Path(JsonElement e, params string[] path)
    {
        // Every hop must land on an object. A string or number partway along returns null.
        foreach (var p in path)
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null;
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetRawText(),
            _ => null,
        };
    }

    private static string? Str(JsonElement e, string name) => Path(e, name);
}
