using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>한국콘텐츠진흥원 — SSR 사업공고 게시판.</summary>
public sealed partial class KoccaSource : IPolicySource
{
    public PolicySource Source => PolicySource.Kocca;

    private readonly HttpClient _http;

    public KoccaSource(HttpClient http) => _http = http;

    private const string Base = "https://www.kocca.kr";
    private const string Agency = "한국콘텐츠진흥원";
    private const int MaxPages = 5;

    public static string ListUrl(int page) => $"{Base}/kocca/pims/list.do?menuNo=204104&pageIndex={page}";
    public static string DetailUrl(string id) => $"https://www.kocca.kr/kocca/pims/view.do?intcNo={id}&menuNo=204104";

    public async Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Keyed by record key: a row that shows up again on a later page keeps its first copy, and
        // a page that adds nothing new ends the loop.
        var all = new Dictionary<string, PolicyRecord>();
        for (var page = 1; page <= MaxPages; page++)
        {
            progress?.Report($"KOCCA {page}쪽 읽는 중…");
            // Pages is 1-based. The parsed total only caps the loop; MaxPages still limits it to
            // five requests.
            var (rows, pages) = ParseList(await _http.GetStringAsync(ListUrl(page), ct), DateTimeOffset.UtcNow);
            var before = all.Count;
            foreach (var r in rows) all.TryAdd(r.Key, r);
            // 새 건이 늘지 않거나 마지막 쪽이면 멈춘다.
            if (all.Count == before || page >= pages) break;
            // Half-second pause between list pages. The delay observes ct, so cancelling throws
            // here instead of finishing the page run.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
        return [.. all.Values];
    }

    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        var html = await _http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        // The detail page gives only text; attachments are always empty. The description is null
        // when no field or section yields text.
        return new PolicyDetail(ParseDescription(html), Array.Empty<PolicyAttachment>());
    }

    [GeneratedRegex("intcNo=([A-Za-z0-9]+)")] private static partial Regex IdRegex();
    [GeneratedRegex(@"pageIndex=(\d+)")] private static partial Regex PageRegex();

    public static (List<PolicyRecord> Rows, int Pages) ParseList(string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var list = new List<PolicyRecord>();
        var fetched = now.ToUnixTimeMilliseconds();
        foreach (var tr in doc.QuerySelectorAll("tbody tr"))
        {
            string Cell(string label) => PolicyText.Clean(tr.QuerySelector($"td[data-label='{label}']")?.TextContent);
            var a = tr.QuerySelector("a[href*='pims/view.do']");
            if (a is null) continue;
            var m = IdRegex().Match(a.GetAttribute("href") ?? "");
            if (!m.Success) continue;
            var id = m.Groups[1].Value;
            var title = PolicyText.Clean(a.TextContent);
            var period = PolicyText.FullYears(Cell("접수기간"));
            var endsOn = PolicyText.EndOf(period);
            list.Add(new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.Kocca, id), Source = nameof(PolicySource.Kocca),
                ExternalId = id, Title = title, Url = DetailUrl(id),
                Category = Cell("구분") is { Length: > 0 } c ? c : null,
                Agency = Agency, Organizer = Agency,
                Region = PolicyRegions.Infer(title, Agency, null),
                Period = period.Length == 0 ? null : period, EndsOn = endsOn,
                PostedMs = TextUtil.ParseKoreanDate(PolicyText.FullYears(Cell("공고일")))?.ToUnixTimeMilliseconds(),
                FetchedMs = fetched, FirstSeenMs = fetched,
                IsClosed = PolicyText.IsPast(endsOn, now),
            });
        }
        // Highest pageIndex found in any link on the page. For example, links to 2 through 7 give
        // 7. With no links it defaults to 1, so the caller stops after the first page.
        var pages = PageRegex().Matches(html).Select(p => int.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture)).DefaultIfEmpty(1).Max();
        return (list, pages);
    }

    /// <summary>KOCCA 상세에는 본문 칸이 없다 — 접수일·담당자와 각 항목 칸을 모은다.</summary>
    public static string? ParseDescription(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var sb = new StringBuilder();
        foreach (var li in doc.QuerySelectorAll(".board_info li"))
        {
            var label = PolicyText.Clean(li.QuerySelector("strong")?.TextContent);
            var value = PolicyText.Clean(li.QuerySelector("span")?.TextContent);
            // The or-pattern binds first, so the non-empty check applies to all three labels.
            // Every other board_info label is dropped.
            if (label is "접수시작일" or "접수마감일" or "담당자" && value.Length > 0)
                sb.Append(label).Append(": ").Append(PolicyText.FullYears(value)).Append('\n');
        }
        foreach (var sec in doc.QuerySelectorAll(".board_cont .tender_con"))
        {
            var heading = PolicyText.Clean(sec.QuerySelector("h4")?.TextContent);
            // 제목 h4 는 따로 붙이므로 본문에서는 떼어 낸다.
            var clone = (IElement)sec.Clone(deep: true);
            // Only the clone loses its h4; the parsed document stays as it was for later queries.
            clone.QuerySelector("h4")?.Remove();
            var body = TextUtil.PlainText(clone);
            if (body.Length == 0) continue;
            if (sb.Length > 0) sb.Append('\n');
            if (heading.Length > 0) sb.Append('[').Append(heading).Append("]\n");
            sb.Append(body).Append('\n');
        }
        // Trim removes the trailing newline. Null, not an empty string, means nothing was found.
        return sb.Length == 0 ? null : sb.ToString().Trim();
    }
}
