using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>
/// 경기기업비서. The list endpoint takes a form POST and answers with JSON; the
/// detail page is static HTML whose body sits in <c>section.conSec</c> blocks as
/// <c>.conSec__con__title</c> / <c>.conSec__con__desc</c> pairs.
/// </summary>
public sealed partial class EgbizSource(HttpClient http) : IPolicySource
{
    private const string Base = "https://www.egbiz.or.kr";
    private static readonly TimeSpan Gap = TimeSpan.FromMilliseconds(500);
    private const int PageSize = 100;
    /// <summary>
    /// At 100 rows per page, paging stops after at most 2,000 rows.
    /// </summary>
    private const int MaxPages = 20;

    public PolicySource Source => PolicySource.Egbiz;
    public static string DetailUrl(string id) => $"{Base}/sp/supportPrjDtl.do?listUrl=supportPrjAreaList&bizCyclId={id}";

    public async Task<List<PolicyRecord>> FetchOpenAsync(IReadOnlySet<string> known,
        IProgress<string>? progress, CancellationToken ct)
    {
        var all = new Dictionary<string, PolicyRecord>();
        // Egbiz pages are numbered from 0.
        for (int page = 0; page < MaxPages; page++)
        {
            progress?.Report($"경기기업비서 {page + 1}쪽 읽는 중…");
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["pageIndex"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["pageUnit"] = PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["bizNm"] = "", ["areaCode"] = "", ["categoryId"] = "",
                ["sortCd"] = "bizCyclId", ["prjStatus"] = "apply", ["gginsttYn"] = "Y", ["part"] = "area",
            });
            using var res = await http.PostAsync($"{Base}/sp/selectSupportPrjListAjax.do", form, ct);
            res.EnsureSuccessStatusCode();
            var (rows, count) = ParseList(await res.Content.ReadAsStringAsync(ct), DateTimeOffset.UtcNow);
            // TryAdd keeps the first copy of a key seen across pages.
            foreach (var r in rows) all.TryAdd(r.Key, r);
            // count is the page's raw row count, including dropped rows, so only a truly short
            // page ends paging.
            if (count < PageSize) break;
            await Task.Delay(Gap, ct);
        }

        // Only rows missing from known get a detail fetch.
        var fresh = all.Values.Where(i => !known.Contains(i.Key)).ToList();
        // Known rows skip the detail fetch; their region is blanked so the stored one is kept.
        foreach (var p in all.Values.Where(p => known.Contains(p.Key))) p.Region = null;
        for (int i = 0; i < fresh.Count; i++)
        {
            progress?.Report($"경기기업비서 새 공고 {i + 1}/{fresh.Count} 읽는 중…");
            try
            {
                // A failed detail fetch is logged, and the row is still returned with list fields
                // only. A timeout counts as a failure, but a cancellation through ct propagates.
                ApplyDetail(fresh[i], await http.GetStringAsync(DetailUrl(fresh[i].ExternalId), ct));
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested) { Log.Warn($"egbiz {fresh[i].ExternalId}: {e.Message}"); }
            await Task.Delay(Gap, ct);
        }
        return [.. all.Values];
    }

    /// <summary>
    /// Re-reads the detail page for one policy, returning its description and the
    /// attachment links found on it.
    /// </summary>
    public async Task<PolicyDetail> FetchDetailAsync(PolicyRecord policy, CancellationToken ct)
    {
        // ApplyDetail writes Description and Region onto the record it is given. This copy carries
        // only the title and organizer the region inference reads, so the stored policy is never
        // changed.
        var copy = new PolicyRecord { Title = policy.Title, Organizer = policy.Organizer };
        var html = await http.GetStringAsync(DetailUrl(policy.ExternalId), ct);
        ApplyDetail(copy, html);
        return new PolicyDetail(copy.Description, ParseAttachments(html));
    }

    /// <summary>
    /// Plain <c>/component/file/ND_fileDownload.do</c> links are kept; links whose
    /// query string is built by javascript (they contain a quote) are skipped. The link
    /// text is the filename followed by a size readout (<c>[251.0 KB]</c>), which is
    /// stripped.
    /// </summary>
    public static List<PolicyAttachment> ParseAttachments(string html)
    {
        var doc = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html);
        return [.. doc.QuerySelectorAll("a[href^='/component/file/ND_fileDownload.do']")
            .Where(a => !(a.GetAttribute("href") ?? "").Contains('\''))
            .Select(a => new PolicyAttachment(
                SizeRegex().Replace(PolicyText.Clean(a.TextContent), "").Trim(),
                Base + a.GetAttribute("href")))
            .Where(a => a.Name.Length > 0)
            .DistinctBy(a => a.Url)];
    }

    /// <summary>
    /// For example, "공고문.hwp [251.0 KB]" becomes "공고문.hwp".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\s*\[[\d.,]+\s*[KMG]?B\]\s*$")]
    private static partial System.Text.RegularExpressions.Regex SizeRegex();

    /// <summary>
    /// Rows without an id or title are dropped, as are rows whose organizer starts
    /// with 기업마당: those belong to the bizinfo source.
    /// </summary>
    public static (List<PolicyRecord> Rows, int RowCount) ParseList(string json, DateTimeOffset now)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var rows = new List<PolicyRecord>();
        long stamp = now.ToUnixTimeMilliseconds();
        // A missing or non-array value gives no rows and a count of 0, which ends paging.
        if (!doc.RootElement.TryGetProperty("value", out var value) || value.ValueKind != System.Text.Json.JsonValueKind.Array)
            return (rows, 0);

        foreach (var r in value.EnumerateArray())
        {
            string? Str(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                && v.GetString() is { Length: > 0 } s ? PolicyText.Clean(s) : null;

            string? id = Str("bizCyclId");
            string? title = Str("bizNm");
            string? organizer = Str("outsdInstNm");
            // A row with no organizer is kept; only an organizer starting with 기업마당 drops it.
            if (id is null || title is null || organizer?.StartsWith("기업마당") == true) continue;

            // No period when both dates are absent.
            string? start = Str("aplyBgngDt"), end = Str("aplyEndDt");
            // With only one date, the other side of the tilde is empty, for example "start ~ ".
            string? period = start is null && end is null ? null : $"{start} ~ {end}";
            string? endsOn = PolicyText.EndOf(period);
            rows.Add(new PolicyRecord
            {
                Key = PolicyRecord.MakeKey(PolicySource.Egbiz, id),
                Source = nameof(PolicySource.Egbiz), ExternalId = id, Title = title, Url = DetailUrl(id),
                Category = Str("categoryNm"),
                Agency = "경기도", Region = PolicyRegions.Infer(title, "경기", organizer), Organizer = organizer,
                Period = period, EndsOn = endsOn,
                PostedMs = TextUtil.ParseKoreanDate(Str("pbancPstgBgngDt") ?? start)?.ToUnixTimeMilliseconds(),
                FetchedMs = stamp, FirstSeenMs = stamp,
                IsClosed = PolicyText.IsPast(endsOn, now),
            });
        }
        return (rows, value.GetArrayLength());
    }

    /// <summary>
    /// Overlay the detail page's description and, when it has a 신청가능지역 cell, the
    /// region. A cell naming a single resolvable region is used as is; anything else
    /// falls back to inferring the region from the title and organizer.
    /// </summary>
    public static void ApplyDetail(PolicyRecord policy, string html)
    {
        var doc = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html);
        var body = new System.Text.StringBuilder();
        string? regionCell = null;

        foreach (var sec in doc.QuerySelectorAll("section.conSec"))
        {
            string head = PolicyText.Clean(sec.QuerySelector(".conSec__title")?.TextContent);
            var items = new List<string>();
            foreach (var li in sec.QuerySelectorAll(".conSec__con > ul > li"))
            {
                string k = PolicyText.Clean(li.QuerySelector(".conSec__con__title")?.TextContent);
                string v = li.QuerySelector(".conSec__con__desc") is { } d ? TextUtil.PlainText(d)
                    : li.QuerySelector(".conSec__con__contnets") is { } c ? TextUtil.PlainText(c) : "";
                // Fields the page lists elsewhere, and empty values, never go into the
                // description.
                if (k is "지원사업명" or "단축URL" or "첨부파일" or "관련사이트" || v.Length == 0) continue;
                if (k == "신청가능지역") regionCell = TextUtil.Clean(v);
                // A short one-line value becomes "key: value". A value over 60 characters or with
                // a line break goes on the line below its key. A value with no key stands alone.
                items.Add(k.Length == 0 ? v : v.Contains('\n') || v.Length > 60 ? $"{k}\n{v}" : $"{k}: {v}");
            }
            if (items.Count == 0) continue;
            // Sections are separated by a blank line and headed by their title in brackets.
            if (body.Length > 0) body.Append("\n\n");
            if (head.Length > 0) body.Append('[').Append(head).Append("]\n");
            body.AppendJoin('\n', items);
        }

        // Description is only overwritten when some section had content, so an empty page keeps
        // the previous one.
        if (body.Length > 0) policy.Description = body.ToString();

        if (regionCell is not null)
        {
            // Duplicates are counted once, so a cell repeating one region still counts as a single
            // region.
            var parts = regionCell.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct().ToList();
            policy.Region = parts.Count == 1 && PolicyRegions.Infer(parts[0], "경기", null) is { } single
                ? single
                : PolicyRegions.Infer(policy.Title, "경기", policy.Organizer);
        }
    }
}
