using System.Globalization;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>
/// https://www.bizinfo.go.kr 기업마당 — 사업 공고.
/// 접수 중인 공고 목록과 본문, 첨부파일을 읽는다.
/// </summary>
public sealed partial class BizinfoSource : IPolicySource
{
    private static readonly TimeSpan PageGap = TimeSpan.FromMilliseconds(500);

    private readonly HttpClient _http;
    private const string Base = "https://www.bizinfo.go.kr";
    /// <summary>
    /// 200 pages of 15 rows (rows=15 in ListUrl) caps one cycle at about 3,000 listings, however
    /// many pages the site reports.
    /// </summary>
    private const int MaxPages = 200; // 한 주기 안전장치(≒3,000건)

    public BizinfoSource(HttpClient http) => _http = http;

    public PolicySource Source => PolicySource.Bizinfo;

    /// <summary>schEndAt=N = ’접수중’만.</summary>
    public static string ListUrl(int page) => $"{Base}/sii/siia/selectSIIA200View.do?rows=15&cpage={page}&schEndAt=N";

    public static string DetailUrl(string id) => $"{Base}/sii/siia/selectSIIA200Detail.do?pblancId={id}";

    public async Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known, IProgress<string>? progress, CancellationToken ct)
    {
        var all = new Dictionary<string, PolicyRecord>();
        // Starts at 1 and is raised from each page's pager links. The loop bound is re-read on
        // every pass, so later pages can extend the walk.
        var last = 1;

        for (var page = 1; page <= Math.Min(last, MaxPages); page++)
        {
            progress?.Report($"기업마당 {page}/{last}쪽 읽는 중…");
            var (items, lastPage) = ParseList(await _http.GetStringAsync(ListUrl(page), ct), DateTimeOffset.UtcNow);
            // Max keeps the bound from shrinking when a later page shows fewer pager links.
            last = Math.Max(last, lastPage);
            // TryAdd keeps the first copy of a key, so a listing that shifts onto the next page
            // during paging is not doubled.
            foreach (var p in items) all.TryAdd(p.Key, p);
            if (items.Count == 0) break;
            // Runs only after a page that had rows. Cancelling during the wait throws rather than
            // returning partial results.
            await Task.Delay(PageGap, ct);
        }

        return [.. all.Values];
    }

    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        var html = await _http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        return new PolicyDetail(ParseDescription(html), ParseAttachments(html));
    }

    /// <summary>
    /// 첨부는 `.attached_file_list` 안에서만 뽑는다.
    /// 표시명은 앵커 title의 '첨부파일 {이름} 다운로드'에서 앞뒤를 떼어 낸 것이다.
    /// 같은 URL은 중복 제거한다.
    /// </summary>
    public static List<PolicyAttachment> ParseAttachments(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        // Only download links inside the attachment list count.
        return doc.QuerySelectorAll(".attached_file_list a[href*='fileDown.do']")
                  .Select(a => (href: a.GetAttribute("href") ?? "", raw: a.GetAttribute("title") ?? ""))
                  .Select(a =>
                  {
                      // A title not in the expected form is kept whole. An empty title gives an
                      // empty name and is dropped below.
                      var name = AttachmentTitleRegex().Match(a.raw);
                      return new PolicyAttachment(name.Success ? name.Groups[1].Value.Trim() : a.raw, Base + a.href);
                  })
                  .Where(a => a.Name.Length > 0)
                  .DistinctBy(a => a.Url)
                  .ToList();
    }

    /// <summary>첨부파일 앵커의 title — `첨부파일 {이름} 다운로드`.</summary>
    [GeneratedRegex(@"^첨부파일\s+(.+?)\s+다운로드$")]
    private static partial Regex AttachmentTitleRegex();

    /// <summary>
    /// 목록 `<table>` 한 행 = 공고 1건, 셀은 `<td>` 7개:
    /// [0]순번 [1]분야 [2]제목(앵커의 href=…pblancId=PBLN_…) [3]신청기간 [4]소관부처 [5]수행기관 [6]등록일.
    /// </summary>
    public static (List<PolicyRecord> Items, int LastPage) ParseList(string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var items = new List<PolicyRecord>();
        // One timestamp for every row, so FetchedMs and FirstSeenMs are equal across a page.
        var stamp = now.ToUnixTimeMilliseconds();

        foreach (var row in doc.QuerySelectorAll("tbody tr"))
        {
            var cells = row.QuerySelectorAll("td").Select(td => PolicyText.Clean(td.TextContent)).ToArray();
            var a = row.QuerySelector("a[href*='pblancId=']");
            // Header, placeholder and short rows lack seven cells or an ID link, and are skipped.
            if (cells.Length < 7 || a is null) continue;
            if (IdRegex().Match(a.GetAttribute("href") ?? "") is not { Success: true } m) continue;

            var id = m.Groups[1].Value;
            var title = PolicyText.Clean(a.TextContent);
            var period = cells[3];
            var ends = PolicyText.EndOf(period);
            items.Add(new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.Bizinfo, id),
                Source = nameof(PolicySource.Bizinfo),
                ExternalId = id,
                Title = title,
                Url = DetailUrl(id),
                Category = NullIfEmpty(cells[1]),
                Agency = NullIfEmpty(cells[4]),
                Organizer = NullIfEmpty(cells[5]),
                Region = PolicyRegions.Infer(title, cells[4], null),
                Period = NullIfEmpty(period),
                EndsOn = ends,
                PostedMs = TextUtil.ParseKoreanDate(cells[6])?.ToUnixTimeMilliseconds(),
                FetchedMs = stamp,
                FirstSeenMs = stamp,
                IsClosed = PolicyText.IsPast(ends, now),
            });
        }

        // Largest cpage number among all links. A link with no number counts as 1, and a page with
        // no pager links gives 1.
        var last = doc.QuerySelectorAll("a[href*='cpage=']")
                      .Select(a => PageRegex().Match(a.GetAttribute("href") ?? "") is { Success: true } m ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 1)
                      .DefaultIfEmpty(1).Max();
        return (items, last);
    }

    /// <summary>
    /// `.view_cont > ul > li` 한 항목 = 제목(`.s_title`) + 본문(`.txt`).
    /// 첨부파일 이름이 있으면 끝에 목록으로 덧붙인다.
    /// </summary>
    public static string? ParseDescription(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var sb = new System.Text.StringBuilder();
        foreach (var li in doc.QuerySelectorAll(".view_cont > ul > li"))
        {
            var section = PolicyText.Clean(li.QuerySelector(".s_title")?.TextContent);
            var body = li.QuerySelector(".txt")?.PlainText() ?? "";
            // A section with a heading but no body is dropped entirely.
            if (body.Length == 0) continue;
            if (sb.Length > 0) sb.Append("\n\n");
            if (section.Length > 0) sb.Append('[').Append(section).Append("]\n");
            sb.Append(body);
        }

        // File names are deduplicated and listed after the sections, one per line as "- name".
        var files = doc.QuerySelectorAll(".attached_file_list .file_name")
                       .Select(f => PolicyText.Clean(f.TextContent))
                       .Where(f => f.Length > 0).Distinct().ToList();
        if (files.Count > 0)
            sb.Append("\n\n[첨부파일]\n").AppendJoin('\n', files.Select(f => "- " + f));

        // Null when the page had neither section text nor file names.
        return sb.Length == 0 ? null : sb.ToString();
    }

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    [GeneratedRegex(@"pblancId=(PBLN_\d+)")]
    private static partial Regex IdRegex();

    [GeneratedRegex(@"cpage=(\d+)")]
    private static partial Regex PageRegex();
}
