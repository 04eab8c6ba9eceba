using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>
/// https://www.k-startup.go.kr 창업진흥원 — K-Startup 사업공고.
///
/// 목록은 RSS(`/web/contents/rss/bizpbanc-ongoing.do`)에서 읽고, 새 공고만 상세 페이지에서
/// 본문·운영기관·신청기간을 채운다.
/// </summary>
public sealed partial class KStartupSource : IPolicySource
{
    private readonly HttpClient _http;
    private const string Base = "https://www.k-startup.go.kr";

    public KStartupSource(HttpClient http) => _http = http;

    public PolicySource Source => PolicySource.KStartup;

    public static string RssUrl => $"{Base}/web/contents/rss/bizpbanc-ongoing.do";

    public static string DetailUrl(string id) => $"{Base}/web/contents/bizpbanc-ongoing.do?schM=view&pbancSn={id}";

    private static readonly TimeSpan DetailGap = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// RSS 목록을 읽고 아직 모르는 공고만 상세 페이지로 보강한다.
    /// </summary>
    public async Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("K-Startup 공고 목록 읽는 중…");
        var xml = await _http.GetStringAsync(RssUrl, ct);
        var items = ParseRss(xml, DateTimeOffset.UtcNow);

        // Known records get no detail pass, so their Region would be only the title-based guess
        // from ParseRss. They are returned with Region null instead.
        foreach (var p in items.Where(p => known.Contains(p.Key))) p.Region = null;

        // 신규 건만 본문을 읽는다. 실패하면 목록 행만으로 남긴다.
        var fresh = items.Where(e => !known.Contains(e.Key)).ToList();
        // fresh holds the same objects as items, so ApplyDetail fills in the records that are
        // returned.
        for (var i = 0; i < fresh.Count; i++)
        {
            progress?.Report($"K-Startup 새 공고 {i + 1}/{fresh.Count} 읽는 중…");
            try
            {
                var detailHtml = await _http.GetStringAsync(DetailUrl(fresh[i].ExternalId), ct);
                ApplyDetail(fresh[i], detailHtml, DateTimeOffset.UtcNow);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                Log.Warn($"k-startup {fresh[i].ExternalId}: {e.Message}");
            }

            // Also runs after a failure, so the gap between requests holds.
            await Task.Delay(DetailGap, ct);
        }

        return items;
    }

    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        // Works on a new record holding only the title, so the caller's policy is not modified.
        // Attachments are always empty here.
        var copy = new PolicyRecord { Title = policy.Title };
        var html = await _http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        ApplyDetail(copy, html, DateTimeOffset.UtcNow);
        return new PolicyDetail(copy.Description, []);
    }

    public static List<PolicyRecord> ParseRss(string xml, DateTimeOffset now)
    {
        var doc = XDocument.Parse(xml);
        var stamp = now.ToUnixTimeMilliseconds();
        // Keyed by ID, so a repeated item keeps its first occurrence.
        var items = new Dictionary<string, PolicyRecord>();
        foreach (var el in doc.Descendants("item"))
        {
            var link = (string?)el.Element("link") ?? "";
            if (IdRegex().Match(link) is not { Success: true } m) continue;
            var id = m.Groups[1].Value;
            var title = PolicyText.Clean((string?)el.Element("title"));
            // A pubDate without an offset is read as UTC. A missing or unparsable one leaves
            // PostedMs null.
            var posted = DateTimeOffset.TryParse((string?)el.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.ToUnixTimeMilliseconds() : (long?)null;
            items.TryAdd(id, new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.KStartup, id),
                Source = nameof(PolicySource.KStartup),
                ExternalId = id,
                Title = title,
                Url = DetailUrl(id),
                Region = PolicyRegions.Infer(title, null, null),
                PostedMs = posted,
                FetchedMs = stamp,
                FirstSeenMs = stamp,
            });
        }

        return [.. items.Values];
    }

    /// <summary>본문 영역은 두 가지:
    /// (1) `.information_box-wrap` — 사업소개/지원대상/운영기관/일정/접수처(`.table_inner` .tit/.txt 쌍).
    /// (2) 자유 기술(`.information_list` .title + `li.dot_list`).
    /// </summary>
    public static void ApplyDetail(PolicyRecord policy, string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        // Without this box the record is left untouched, Description included.
        if (doc.QuerySelector(".information_box-wrap") is not { } box) return;
        // Empty labels are dropped, and a repeated label keeps its first value. Field gives null
        // for missing or empty values, so each ?? below keeps the existing value.
        var fields = box.QuerySelectorAll(".table_inner")
                        .Select(t => (Label: PolicyText.Clean(t.QuerySelector(".tit")?.TextContent), Value: PolicyText.Clean(t.QuerySelector(".txt")?.TextContent)))
                        .Where(f => f.Label.Length > 0).GroupBy(f => f.Label).ToDictionary(g => g.Key, g => g.First().Value);

        var title = PolicyText.Clean(box.QuerySelector(".title h3")?.TextContent);
        if (title is { Length: > 0 }) policy.Title = title;
        policy.Category = Field("지원분야") ?? policy.Category;
        policy.Agency = Field("기관구분") ?? policy.Agency;
        policy.Organizer = Field("주관기관명") ?? policy.Organizer;
        var period = Field("접수기간");
        // Period, EndsOn and IsClosed change only when the page has 접수기간.
        if (period is not null)
        {
            policy.Period = period;
            policy.EndsOn = PolicyText.EndOf(period);
            policy.IsClosed = PolicyText.IsPast(policy.EndsOn, now);
        }
        policy.Region = PolicyRegions.Infer(policy.Title, Field("지역"), null) ?? policy.Region;

        var sb = new System.Text.StringBuilder();
        if (box.QuerySelector(".box .txt") is { } intro) { var t = intro.PlainText(); if (t.Length > 0) sb.Append(t); }
        // Each pair is the shown label and then the field key. A value of 전체 is left out.
        foreach (var (label, key) in new[] { ("지원대상", "대상"), ("대상연령", "대상연령"), ("창업업력", "창업업력"), ("연락처", "연락처") })
            if (Field(key) is { } v and not "전체")
                Line(sb, $"{label}: {v}");
        foreach (var block in doc.QuerySelectorAll(".information_list"))
        {
            var head = PolicyText.Clean(block.QuerySelector(".title")?.TextContent);
            if (sb.Length > 0) sb.Append("\n\n");
            if (head.Length > 0) sb.Append('[').Append(head).Append("]\n");
            foreach (var li in block.QuerySelectorAll("li.dot_list")) Line(sb, Item(li));
        }
        // Trim drops separators left by a trailing empty block. With no text, the old Description
        // stays.
        if (sb.Length > 0) policy.Description = sb.ToString().Trim();

        string? Field(string label) => fields.TryGetValue(label, out var v) && v.Length > 0 ? v : null;
    }

    /// <summary>자유 기술 한 항목 — `<div class="tit">` + (`<div class="txt">` | `<div class="list_wrap">`).</summary>
    private static string Item(AngleSharp.Dom.IElement li)
    {
        var tit = PolicyText.Clean(li.QuerySelector(".tit")?.TextContent);
        var body = li.QuerySelector(".txt, .list_wrap")?.PlainText() ?? "";
        // With no body, only the title is kept, marked ※. With neither, Line drops the empty
        // string.
        if (body.Length == 0) return tit.Length == 0 ? "" : "※ " + tit;
        // A single-line body of 60 characters or fewer goes on the title line as "title: body".
        // Anything longer starts on the next line.
        return !body.Contains('\n') && body.Length <= 60 ? tit + ": " + body : tit + "\n" + body;
    }

    /// <summary>줄 단위로 붙인다 — 빈 값은 버린다.</summary>
    private static void Line(System.Text.StringBuilder sb, string text)
    {
        if (text.Length == 0) return;
        // No newline is added after text already ending in one, such as a "[heading]" line.
        if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
        sb.Append(text);
    }

    // 링크의 pbancSn=N 또는 id=N에서 공고 번호를 뽑는다.
    [GeneratedRegex(@"(?:pbancSn|[?&]id)=(\d+)")]
    private static partial Regex IdRegex();
}
