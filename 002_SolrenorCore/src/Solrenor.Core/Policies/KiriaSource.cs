using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>한국로봇산업진흥원 — SSR 사업공고. 지난 공고가 함께 내려온다.</summary>
public sealed partial class KiriaSource : IPolicySource
{
    public PolicySource Source => PolicySource.Kiria;

    private readonly HttpClient _http;

    public KiriaSource(HttpClient http) => _http = http;

    private const string Base = "https://www.kiria.org";
    private const string Agency = "한국로봇산업진흥원";
    /// <summary>
    /// Paging stops after five pages even if open notices remain.
    /// </summary>
    private const int MaxPages = 5;

    public static string ListUrl(int page) => $"{Base}/portal/info/portalInfoBusinessList.do?pageIndex={page}";
    public static string DetailUrl(string id) => $"https://www.kiria.org/portal/info/portalInfoBusinessWrite.do?mode=update&ibusCode={id}";

    public async Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known,
        IProgress<string>? progress, CancellationToken ct)
    {
        var all = new Dictionary<string, PolicyRecord>();
        // KIRIA pages are numbered from 1.
        for (var page = 1; page <= MaxPages; page++)
        {
            progress?.Report($"KIRIA {page}쪽 읽는 중…");
            var rows = ParseList(await _http.GetStringAsync(ListUrl(page), ct), DateTimeOffset.UtcNow);
            // Closed rows are never returned from this source.
            foreach (var r in rows.Where(r => !r.IsClosed)) all.TryAdd(r.Key, r);
            // 지난 공고도 같이 내려온다. 쪽 안의 공고가 모두 지난 것이면
            // 그다음은 그보다 더 지난 것이므로 멈춘다.
            if (rows.Count == 0) break;
            if (rows.All(r => r.IsClosed)) break;
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
        return [.. all.Values];
    }

    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        var html = await _http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        return new PolicyDetail(ParseDescription(html), ParseAttachments(html));
    }

    /// <summary>
    /// The id comes from fn_update('…') in the link, and rows without it are skipped.
    /// </summary>
    [GeneratedRegex(@"fn_update\('([A-Za-z0-9_]+)'\)")] private static partial Regex IdRegex();

    public static List<PolicyRecord> ParseList(string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var list = new List<PolicyRecord>();
        var fetched = now.ToUnixTimeMilliseconds();
        foreach (var tr in doc.QuerySelectorAll("tbody tr"))
        {
            var a = tr.QuerySelector("a[href*='fn_update']");
            if (a is null) continue;
            var m = IdRegex().Match(a.GetAttribute("href") ?? "");
            if (!m.Success) continue;
            // 셋째 열이 신청기간, 넷째가 진행상태, 일곱째가 날짜 — 상태가 목록에 붙어 온다.
            var cells = tr.QuerySelectorAll("td").Select(td => PolicyText.Clean(td.TextContent)).ToArray();
            // The cells read are index 2 for the period, 3 for the status and 6 for the posting
            // date, so shorter rows are skipped.
            if (cells.Length < 7) continue;
            var id = m.Groups[1].Value;
            var title = PolicyText.Clean(a.TextContent);
            var period = cells[2];
            var endsOn = PolicyText.EndOf(period);
            // A row is closed when its status cell reads 완료 or when the end date of its period has
            // passed.
            list.Add(new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.Kiria, id), Source = nameof(PolicySource.Kiria),
                ExternalId = id, Title = title, Url = DetailUrl(id),
                Agency = Agency, Organizer = Agency,
                Region = PolicyRegions.Infer(title, Agency, null),
                Period = period.Length == 0 ? null : period, EndsOn = endsOn,
                PostedMs = TextUtil.ParseKoreanDate(cells[6])?.ToUnixTimeMilliseconds(),
                FetchedMs = fetched, FirstSeenMs = fetched,
                IsClosed = cells[3] == "완료" || PolicyText.IsPast(endsOn, now),
            });
        }
        return list;
    }

    /// <summary>접수기간(th 옆 칸) + 내용(td.board_cnts). 글이 비면 "" 가 아니라 null 로 둔다.</summary>
    public static string? ParseDescription(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var body = doc.QuerySelector("td.board_cnts");
        // Without td.board_cnts the result is null, even when a 접수기간 row exists.
        if (body is null) return null;
        var sb = new StringBuilder();
        if (doc.QuerySelectorAll("th").FirstOrDefault(th => PolicyText.Clean(th.TextContent) == "접수기간")
                is { } th && th.NextElementSibling is { } td)
        {
            var period = PolicyText.Clean(td.TextContent);
            if (period.Length > 0) sb.Append("접수기간: ").Append(period).Append("\n\n");
        }
        sb.Append(TextUtil.PlainText(body));
        var text = sb.ToString().Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>링크 글에서 "첨부파일 :" 머리와 "[… byte]" 용량을 떼어 파일 이름으로 쓴다.</summary>
    public static List<PolicyAttachment> ParseAttachments(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var list = new List<PolicyAttachment>();
        foreach (var a in doc.QuerySelectorAll("a[href*='fn_egov_downFile']"))
        {
            var m = FileRegex().Match(a.GetAttribute("href") ?? "");
            if (!m.Success) continue;
            var name = FileNameRegex().Replace(PolicyText.Clean(a.TextContent), "").Trim();
            if (name.Length == 0) continue;
            // The two captured groups, the file id and the serial, go into the download URL.
            list.Add(new PolicyAttachment(name, $"{Base}/cmm/fms/FileDown.do?atchFileId={m.Groups[1].Value}&fileSn={m.Groups[2].Value}"));
        }
        // When the same URL appears twice, the first name is kept.
        return [.. list.DistinctBy(a => a.Url)];
    }

    [GeneratedRegex(@"fn_egov_downFile\('([A-Za-z0-9_]+)'\s*,\s*'(\d+)'\)")] private static partial Regex FileRegex();
    /// <summary>
    /// For example, "첨부파일 : 공고.pdf [12,345 byte]" becomes "공고.pdf".
    /// </summary>
    [GeneratedRegex(@"^첨부파일\s*:\s*|\s*\[[\d,\s]*byte\]\s*$")] private static partial Regex FileNameRegex();
}
