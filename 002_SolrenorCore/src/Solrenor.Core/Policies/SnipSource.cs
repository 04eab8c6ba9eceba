using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>
/// 성남산업진흥원(SNIP) 지원사업 공고. 목록은 내장 브라우저로, 상세와 첨부는 HTTP로 읽습니다.
/// </summary>
public sealed partial class SnipSource : IPolicySource
{
    private readonly IBrowserScraper? _browser;
    private readonly HttpClient _http;

    private const string Base = "https://www.snip.or.kr";
    private const string Agency = "성남산업진흥원";
    private const int MaxPages = 3;
    // 브라우저가 그린 HTML 원본을 그대로 돌려받습니다.
    private const string PageScript = @"window.__solrenorResult = document.documentElement.outerHTML;";

    public PolicySource Source => PolicySource.Snip;
    public bool OnDemand => true;

    public SnipSource(IBrowserScraper? browser, HttpClient http)
    {
        _browser = browser;
        _http = http;
    }

    public static string ListUrl(int page)
        => $"{Base}/SNIP/contents/Business1.do?page={page}&viewCount=50";

    public static string DetailUrl(string id)
        => Base + "/SNIP/contents/Business1.do?schM=view&snp=" + id;

    /// <summary>첨부 파일 목록 엔드포인트</summary>
    public static string FileListUrl(string fileId)
        => Base + "/afile/fileList.do?fileId=" + Uri.EscapeDataString(fileId);

    /// <summary>
    /// 진행 중인 공고 목록(최대 3쪽)을 되돌려줍니다. 기본 50건씩.
    /// </summary>
    public async Task<List<PolicyRecord>> FetchOpenAsync(
        IReadOnlySet<string> known, IProgress<string>? progress, CancellationToken ct)
    {
        // The list is drawn only through the embedded browser, while details and attachments use
        // plain HTTP, so only this method needs the browser.
        if (_browser is null)
        {
            throw new InvalidOperationException("SNIP 공고는 PC 앱의 내장 브라우저로만 불러옵니다.");
        }

        var all = new Dictionary<string, PolicyRecord>();
        for (int page = 1; page <= MaxPages; page++)
        {
            progress?.Report($"SNIP {page}쪽 여는 중…");
            // A null page means the browser gave nothing back within 40 seconds, and the whole
            // fetch fails instead of returning the pages read so far.
            string html = await _browser.ScrapeAsync(
                new Uri(ListUrl(page)), PageScript, TimeSpan.FromSeconds(40), ct)
                ?? throw new InvalidOperationException("SNIP 페이지를 열지 못했습니다.");
            var items = ParseList(html, DateTimeOffset.UtcNow);

            foreach (var p in items.Where(i => !i.IsClosed))
            {
                // TryAdd keeps the first record seen for a key, so a notice repeated on a later
                // page does not replace the earlier one.
                all.TryAdd(p.Key, p);
            }
            // Open items from this page are already kept before the stop checks run.
            if (items.Count == 0)
            {
                break;
            }
            // 한 쪽이 전부 마감된 공고면 그 뒤 쪽도 마감된 것이므로 멈춘다.
            if (items.All(i => i.IsClosed))
            {
                break;
            }
        }
        return [.. all.Values];
    }

    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        string html = await _http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        // 첨부는 서버가 JSON으로 내준다. 상세 HTML 안에 들어 있는 fileId로 호출한다.
        var m = FileIdRegex().Match(html);
        // Only the first fileId in the detail HTML is used; without one the notice has no
        // attachments.
        var files = m.Success
            ? ParseFiles(await _http.GetStringAsync(FileListUrl(m.Groups[1].Value), ct))
            : [];
        return new PolicyDetail(ParseDescription(html), files);
    }

    /// <summary>목록 HTML에서 공고를 뽑습니다(순수 함수).</summary>
    public static List<PolicyRecord> ParseList(string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var list = new List<PolicyRecord>();
        // One timestamp per parse, so FetchedMs and FirstSeenMs are equal for every row.
        long fetched = now.ToUnixTimeMilliseconds();

        foreach (var tr in doc.QuerySelectorAll("table.board-list tbody tr"))
        {
            var link = tr.QuerySelector("td.subject a");
            if (link is null)
            {
                continue;
            }
            // A missing href becomes "", which fails the match, so the row is skipped.
            var m = IdRegex().Match(link.GetAttribute("href") ?? "");
            if (!m.Success)
            {
                continue;
            }
            string id = m.Groups[1].Value;

            string title = PolicyText.Clean(link.TextContent);
            string rawPeriod = PolicyText.Clean(tr.QuerySelector("td.term")?.TextContent);
            string? endsOn = PolicyText.EndOf(rawPeriod);
            // 마감 배지가 없어도 종료일이 지났으면 끝난 공고로 본다.
            bool ended = tr.QuerySelector(".icon-state.end") is not null
                || PolicyText.Clean(tr.QuerySelector("td.state")?.TextContent) == "마감";

            list.Add(new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.Snip, id),
                Source = nameof(PolicySource.Snip),
                ExternalId = id,
                Title = title,
                Url = DetailUrl(id),
                Agency = Agency,
                // 주관·시행 모두 성남산업진흥원입니다.
                Organizer = Agency,
                Region = RegionOf(title),
                Period = rawPeriod.Length == 0 ? null : rawPeriod,
                EndsOn = endsOn,
                PostedMs = TextUtil.ParseKoreanDate(
                    tr.QuerySelectorAll("td.data").FirstOrDefault()?.TextContent)
                    ?.ToUnixTimeMilliseconds(),
                FetchedMs = fetched,
                FirstSeenMs = fetched,
                IsClosed = ended || PolicyText.IsPast(endsOn, now),
            });
        }
        return list;
    }

    /// <summary>
    /// "[성남시]" 같은 머리말과 제목에서 지역을 읽습니다(PolicyRegions).
    /// 읽히지 않으면 경기 + 성남산업진흥원으로 추정합니다.
    /// </summary>
    public static string? RegionOf(string title)
    {
        var bracket = BracketRegex().Match(title);
        string? bracketText = bracket.Success ? bracket.Groups[1].Value : null;
        // The bracket text is tried first with no agency. Only when that yields null is "경기" with
        // the agency used, e.g. "[성남시] 모집" passes "성남시" first.
        return PolicyRegions.Infer(title, bracketText, null) ?? PolicyRegions.Infer(title, "경기", Agency);
    }

    /// <summary>
    /// 본문은 .board-view 안의 &lt;div class="view-content"&gt;에 있습니다.
    /// 머리 줄에서는 모집마감·신청대상만 본문 앞에 붙입니다.
    /// </summary>
    public static string? ParseDescription(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var board = doc.QuerySelector(".board-view");
        if (board is null)
        {
            return null;
        }
        var sb = new StringBuilder();
        foreach (var row in board.QuerySelectorAll(".other-info span"))
        {
            string s = PolicyText.Clean(row.TextContent);
            if (s is { Length: > 0 } && (s.StartsWith("모집마감") || s.StartsWith("신청대상")))
            {
                sb.Append(s).Append('\n');
            }
        }
        // The blank line separating the header lines from the body is added only when some header
        // line was kept.
        if (sb.Length > 0)
        {
            sb.Append('\n');
        }

        var content = board.QuerySelector(".view-content");
        if (content is not null)
        {
            sb.Append(TextUtil.PlainText(content));
        }
        string text = sb.ToString().Trim();
        // An empty result after trimming becomes null, as does a page without .board-view.
        return text.Length > 0 ? text : null;
    }

    /// <summary>/afile/fileList.do 의 JSON 배열을 첨부 목록으로 바꿉니다(순수 함수).</summary>
    public static List<PolicyAttachment> ParseFiles(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }
            // An entry is kept only with a non-blank name and a path starting with '/', so Base +
            // path is a site URL. Duplicate URLs keep the first name.
            return doc.RootElement.EnumerateArray()
                .Select(f => new
                {
                    Name = f.TryGetProperty("fileName", out var n) ? n.GetString() : null,
                    Path = f.TryGetProperty("downloadPath", out var p) ? p.GetString() : null,
                })
                .Where(f => !string.IsNullOrWhiteSpace(f.Name) && (f.Path?.StartsWith('/') ?? false))
                .Select(f => new PolicyAttachment(f.Name!.Trim(), Base + f.Path))
                .DistinctBy(a => a.Url)
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    [GeneratedRegex(@"snp=([0-9A-Za-z-]+)")]
    private static partial Regex IdRegex();

    /// <summary>
    /// Matches only when name comes before value in the input tag.
    /// </summary>
    [GeneratedRegex("name=\"fileId\"\\s+value=\"([^\"]+)\"")]
    private static partial Regex FileIdRegex();

    /// <summary>
    /// The bracket must open the title and hold 1 to 12 characters. Inner spaces are trimmed.
    /// </summary>
    [GeneratedRegex(@"^\s*\[\s*([^\]]{1,12}?)\s*\]")]
    private static partial Regex BracketRegex();
}
