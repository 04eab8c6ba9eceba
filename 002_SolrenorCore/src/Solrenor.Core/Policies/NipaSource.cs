using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>한국정보통신산업진흥원(NIPA) — SSR 목록·상세. /api/* 는 404이므로 HTML 파싱.</summary>
public sealed partial class NipaSource : IPolicySource
{
    public PolicySource Source => PolicySource.Nipa;

    private readonly HttpClient _http;

    public NipaSource(HttpClient http) => _http = http;

    private static readonly TimeSpan PageGap = TimeSpan.FromMilliseconds(500);
    private const string Base = "https://www.nipa.kr";
    private const string Agency = "정보통신산업진흥원";
    private const int MaxPages = 8;

    public static string ListUrl(int page) => $"{Base}/home/2-2?curPage={page}";
    public static string DetailUrl(string id) => $"https://www.nipa.kr/home/2-2/{id}";

    public async Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known,
        IProgress<string>? progress, CancellationToken ct)
    {
        var all = new Dictionary<string, PolicyRecord>();
        // At most MaxPages (8) list pages are read, even if the eighth still has open notices.
        for (var page = 1; page <= MaxPages; page++)
        {
            progress?.Report($"NIPA {page}쪽 읽는 중…");
            // Each page is judged against its own current time, so a notice ending between pages
            // is counted by the time of its page.
            var rows = ParseList(await _http.GetStringAsync(ListUrl(page), ct), DateTimeOffset.UtcNow);
            // TryAdd keeps the first row seen for a key, so a notice repeated on a later page does
            // not replace it. Closed rows never enter the result.
            foreach (var r in rows.Where(r => !r.IsClosed)) all.TryAdd(r.Key, r);
            // 쪽 안의 공고가 모두 지난 것이면 그다음은 더 지난 것이므로 멈춘다.
            if (rows.Count == 0) break;
            if (rows.All(r => r.IsClosed)) break;
            await Task.Delay(PageGap, ct);
        }
        return [.. all.Values];
    }

    [GeneratedRegex("/home/2-2/(\\d+)")] private static partial Regex IdRegex();

    public static List<PolicyRecord> ParseList(string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var list = new List<PolicyRecord>();
        // The same timestamp fills both FetchedMs and FirstSeenMs.
        var fetched = now.ToUnixTimeMilliseconds();
        foreach (var tr in doc.QuerySelectorAll("tbody tr"))
        {
            var a = tr.QuerySelector("a[href^='/home/2-2/']");
            if (a is null) continue;
            var m = IdRegex().Match(a.GetAttribute("href") ?? "");
            if (!m.Success) continue;
            var id = m.Groups[1].Value;
            var title = PolicyText.Clean(a.TextContent);
            var category = PolicyText.Clean(tr.QuerySelector(".box")?.TextContent);
            // .bco 가 둘이다 — 주관(첫 번)과 신청기간(둘째 번).
            var period = PolicyText.Clean(tr.QuerySelectorAll(".bco")
                .FirstOrDefault(s => s.TextContent.Contains("신청기간"))?.TextContent)
                .Replace("신청기간 :", "").Trim();
            var tds = tr.QuerySelectorAll("td").ToArray();
            var closed = PolicyText.Clean(tr.QuerySelector(".point")?.TextContent) == "종료";
            var endsOn = PolicyText.EndOf(period);
            list.Add(new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.Nipa, id), Source = nameof(PolicySource.Nipa),
                ExternalId = id, Title = title, Url = DetailUrl(id),
                Category = category.Length == 0 ? null : category,
                Agency = Agency, Organizer = Agency,
                Region = PolicyRegions.Infer(title, Agency, null),
                Period = period.Length == 0 ? null : period, EndsOn = endsOn,
                // 등록일이 맨 끝 열.
                PostedMs = tds.Length == 0 ? null : TextUtil.ParseKoreanDate(tds[^1].TextContent)?.ToUnixTimeMilliseconds(),
                FetchedMs = fetched, FirstSeenMs = fetched,
                IsClosed = closed || PolicyText.IsPast(endsOn, now),
            });
        }
        return list;
    }

    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        var html = await _http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        return new PolicyDetail(ParseDescription(html), ParseAttachments(html));
    }

    /// <summary>NIPA 상세의 첨부는 getFile 링크 ("파일명 (파일크기 10.0MB)").</summary>
    [GeneratedRegex(@"\s*\(파일크기[^)]*\)?\s*$")] private static partial Regex SizeRegex();

    /// <summary>
    /// The size suffix is stripped only at the end of the text, and its closing parenthesis is
    /// optional. Links are joined to Base, so only hrefs under /comm/getFile are kept; names left
    /// empty are dropped, and the first link per URL wins.
    /// </summary>
    public static List<PolicyAttachment> ParseAttachments(string html) =>
        [.. new HtmlParser().ParseDocument(html)
            .QuerySelectorAll("a[href^='/comm/getFile']")
            .Select(a => new PolicyAttachment(
                SizeRegex().Replace(PolicyText.Clean(a.TextContent), "").Trim(),
                Base + a.GetAttribute("href")))
            .Where(a => a.Name.Length > 0)
            .DistinctBy(a => a.Url)];

    /// <summary>.gdi1 = 대메뉴, .gdi2 = 중메뉴, 그다음이 "내용" 칸 옆의 본문.</summary>
    public static string? ParseDescription(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        // The body is the cell right after the "내용" label; with no label or no sibling, the result
        // is null.
        var cell = doc.QuerySelectorAll("td.bg_lightgray")
            .FirstOrDefault(td => PolicyText.Clean(td.TextContent) == "내용");
        var body = cell?.NextElementSibling;
        if (body is null) return null;
        var sb = new StringBuilder();
        // The major menu goes on its own line and the middle menu is followed by a blank line
        // before the body.
        if (doc.QuerySelector(".gdi1") is { } d1) sb.Append(PolicyText.Clean(d1.TextContent)).Append('\n');
        if (doc.QuerySelector(".gdi2") is { } d2) sb.Append(PolicyText.Clean(d2.TextContent)).Append("\n\n");
        sb.Append(TextUtil.PlainText(body));
        var text = sb.ToString().Trim();
        return text.Length > 0 ? text : null;
    }
}
