using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Solrenor.Contracts;
using Solrenor.Core.Companies;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>
/// 사람인 — JSON AJAX + HTML 목록(div.list_item) 파싱.
/// </summary>
public sealed partial class SaraminSource : IProjectSource, ICompanySource
{
    /// <summary>HTTP 클라이언트.</summary>
    private readonly HttpClient _http;

    private const string Base = "https://www.saramin.co.kr";

    public SaraminSource(HttpClient http) => _http = http;

    public PlatformId Platform => PlatformId.Saramin;
    public bool RequiresBrowser => false;
    public bool SupportsKeyword => true;
    /// <summary>페이지 제한(상한 3)</summary>
    public int? ListPages => 3;
    public bool ListsAllOpen => false;

    private static readonly TimeSpan Kst = TimeSpan.FromHours(9);

    /// IT(개발) 직무 대분류 카테고리 id.
    public const int ItCategory = 2;

    /// 외주·프리·계약·파견·대외활동.
    public const string ContractJobTypes = "2,6,8,9";
    /// 한 페이지 건수.
    public const int PageSize = 50;

    /// 목록 AJAX URL. [BuildListUrl] 사이트 전용 URL 조합의 단일 소스입니다.
    public static string BuildListUrl(SourceQuery q, bool ajax = true)
    {
        // Page numbers below 1 are clamped to 1, the same clamp used in the paging calculation in
        // Parse.
        var url = $"{Base}/zf_user/jobs/list/job-category"
            + $"?page={Math.Max(1, q.Page)}"
            + $"&cat_mcls={ItCategory}"
            + $"&job_type={Uri.EscapeDataString(ContractJobTypes)}"
            + $"&sort=RD&page_count={PageSize}"
            + $"&isAjaxRequest={(ajax ? 1 : 0)}"
            + "&type=job-category&is_param=1";
        if (!string.IsNullOrWhiteSpace(q.Keyword))
            url += "&searchword=" + Uri.EscapeDataString(q.Keyword.Trim());
        return url;
    }

    public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildListUrl(query));
        req.Headers.Add("X-Requested-With", "XMLHttpRequest");
        // The Referer is the same list URL with isAjaxRequest=0, i.e. the page the AJAX call would
        // come from.
        req.Headers.Referrer = new Uri(BuildListUrl(query, ajax: false));
        req.Headers.Accept.ParseAdd("application/json, text/javascript, */*; q=0.01");
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return Parse(await res.Content.ReadAsStringAsync(ct), query.Page);
    }

    /// 응답 본문(JSON) → [SourcePage]. 단위 테스트 대상
    public static SourcePage Parse(string body) => Parse(body, 1);

    public static SourcePage Parse(string body, int page)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // total_count may arrive as a number or as text. Text is reduced to its first integer, and
        // any other kind leaves the total unknown.
        int? total = root.TryGetProperty("total_count", out var tp)
            ? (tp.ValueKind == JsonValueKind.Number ? tp.GetInt32()
                : tp.ValueKind == JsonValueKind.String ? TextUtil.FirstInt(tp.GetString()) : null)
            : null;
        // A missing or null contents field becomes empty HTML, which yields no projects and stops
        // paging.
        var html = root.TryGetProperty("contents", out var c) ? c.GetString() ?? "" : "";
        var projects = ParseListHtml(html, DateTimeOffset.UtcNow);
        // 빈 목록이면 페이지를 더 넘기지 않는다
        var more = projects.Count > 0 &&
            (total != null ? Math.Max(1, page) * PageSize < total : projects.Count >= PageSize);
        return new SourcePage(projects, more, total);
    }

    /// 사람인 목록 HTML → 프로젝트 목록 (컨테이너는 div.list_item[id^="rec-"]).
    public static List<ProjectRecord> ParseListHtml(string html, DateTimeOffset now)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var items = doc.QuerySelectorAll("div.list_item[id^='rec-']");
        var projects = new List<ProjectRecord>();
        var seen = new HashSet<string>();
        foreach (var el in items)
        {
            // The selector guarantees a non-null id starting with "rec-", so slicing off 4
            // characters leaves the numeric part.
            var extId = el.Id![4..]; // "rec-123" → "123"
            // Non-numeric suffixes are skipped, and an id seen earlier on the same page is
            // dropped, so each page yields unique keys.
            if (!IdRegex().IsMatch(extId) || !seen.Add(extId)) continue;

            var titleEl = el.QuerySelector(".job_tit a.str_tit");
            // A non-empty title attribute wins over the link text. Items with no usable title are
            // skipped entirely.
            var title = TextUtil.Clean(titleEl?.GetAttribute("title") is { Length: > 0 } t ? t : titleEl?.TextContent);
            if (title.Length == 0) continue;

            var companyEl = el.QuerySelector(".company_nm .str_tit");
            var company = Text(companyEl);
            var companyHrefMatch = CsnRegex().Match(companyEl?.GetAttribute("href") ?? "");
            // The csn comes from the company link's query string. If that fails, it falls back to
            // a csn attribute inside the company block.
            string? companyRef = companyHrefMatch.Success
                ? companyHrefMatch.Groups[1].Value
                : el.QuerySelector(".company_nm [csn]")?.GetAttribute("csn");

            var location = Text(el.QuerySelector(".recruit_info .work_place"));
            // Splits on the middle dot. With two or more pieces the last one is the job type and
            // the rest is career: "A · B · C" gives career "A · B" and job type "C". A single
            // piece is career only, and job type stays null.
            var metas = Text(el.QuerySelector(".recruit_info .career")).Split('·', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var jobType = metas.Length > 1 ? metas[^1] : null;
            var career = metas.Length > 1 ? string.Join(" · ", metas[..^1]) : metas.FirstOrDefault();
            var education = Text(el.QuerySelector(".recruit_info .education"));
            var skills = el.QuerySelectorAll(".job_meta .job_sector span")
                .Select(Text).Where(s => s.Length > 0).Distinct().ToArray();

            var deadline = Deadline(Text(el.QuerySelector(".support_detail .date")), now);
            var posted = Posted(Text(el.QuerySelector(".support_detail .deadlines")), now);

            // 목록에서 긁을 수 있는 필드를 모두 모은다
            var description = new StringBuilder("회사: " + company);
            static void Add(string label, string? value, StringBuilder sb)
            {
                if (!string.IsNullOrEmpty(value)) sb.Append('\n').Append(label).Append(": ").Append(value);
            }
            Add("근무형태", jobType, description);
            Add("경력", career, description);
            Add("학력", education, description);
            Add("근무지", location, description);
            // Drops the 3-character "마감 " prefix, because the line's label already says deadline.
            Add("마감", deadline?.StartsWith("마감 ") == true ? deadline[3..] : deadline, description);
            Add("직무", skills.Length > 0 ? string.Join(", ", skills) : null, description);

            projects.Add(new ProjectRecord
            {
                Key = ProjectRecord.MakeKey(PlatformId.Saramin, extId),
                Platform = "Saramin",
                ExternalId = extId,
                Title = title,
                Summary = string.Join(" · ", new[] { jobType, career, education }.Where(s => !string.IsNullOrEmpty(s))),
                Description = description.ToString(),
                Company = company.Length > 0 ? company : null,
                CompanyRef = string.IsNullOrEmpty(companyRef) ? null : Uri.UnescapeDataString(companyRef),
                Url = "https://www.saramin.co.kr/zf_user/jobs/relay/view?rec_idx=" + extId,
                Deadline = deadline,
                Location = location.Length > 0 ? location : null,
                Skills = skills,
                PostedMs = posted?.ToUnixTimeMilliseconds(),
                FetchedMs = now.ToUnixTimeMilliseconds(),
                FirstSeenMs = now.ToUnixTimeMilliseconds(),
                IsClosed = deadline == "마감",
            });
        }
        return projects;
    }

    public async Task<string> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
    {
        // Only the GET query needs manual escaping. The form body encodes rec_idx itself.
        var id = Uri.EscapeDataString(project.ExternalId);
        string? summary = null;

        // 1) 공고 개요 블록 — 업무내용·자격요건 등이 구조화돼 수록된다
        using (var req = new HttpRequestMessage(HttpMethod.Post, "https://www.saramin.co.kr/zf_user/jobs/relay/view-ajax")
        {
            Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("rec_idx", project.ExternalId),
                new KeyValuePair<string, string>("rec_seq", "0"),
                new KeyValuePair<string, string>("view_type", "list"),
            }),
        })
        {
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            req.Headers.Referrer = new Uri(project.Url);
            using var res = await _http.SendAsync(req, ct);
            // A failed overview request is not fatal. The summary stays null and the list-built
            // description is used instead.
            if (res.IsSuccessStatusCode)
            {
                var html = await res.Content.ReadAsStringAsync(ct);
                summary = ParseSummaryHtml(html);
                // 기업 식별자는 이 응답의 회사명 링크에서 나오므로 여기에 적는다.
                project.CompanyRef ??= ParseCompanyRef(html);
            }
        }

        // 2) 상세보기 — 요강이 본문으로
        using (var req = new HttpRequestMessage(HttpMethod.Get,
            $"https://www.saramin.co.kr/zf_user/jobs/relay/view-detail?rec_idx={id}&rec_seq=0"))
        {
            req.Headers.Referrer = new Uri(project.Url);
            using var res = await _http.SendAsync(req, ct);
            // Unlike the overview call, a failing detail request throws, so nothing is returned
            // for the project.
            res.EnsureSuccessStatusCode();
            var body = ParseDetailHtml(await res.Content.ReadAsStringAsync(ct));
            return ComposeDescription(summary ?? project.Description, body, project.Url);
        }
    }

    /// 공고 개요 블록(view-ajax) → 줄 단위 텍스트.
    public static string? ParseSummaryHtml(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var company = TextUtil.Clean(doc.QuerySelector(".jv_header a.company")?.TextContent);
        var lines = new List<string>();

        foreach (var dl in doc.QuerySelectorAll(".jv_summary dl"))
        {
            var dt = Text(dl.QuerySelector("dt"));
            var dd = dl.QuerySelector("dd");
            if (dt.Length == 0 || dd == null) continue;
            // Matches are copied to a list before removal, so the elements are removed from a
            // fixed snapshot.
            foreach (var junk in dd.QuerySelectorAll("button, .toolTip, .tooltip").ToList())
                junk.Remove();
            var value = Text(dd);
            if (value.Length > 0) lines.Add(dt + ": " + value);
        }

        // 기간은 dt/dd 쌍이 .info_period 아래에 평면 나열로 들어 있다 (.info_period > * — dl 아님)
        var period = doc.QuerySelectorAll(".jv_howto .info_period > *")
            .Select(Text).ToList();
        // Elements are read as key/value pairs. A trailing unpaired element is ignored, and only
        // start and end dates are kept.
        for (var i = 0; i + 1 < period.Count; i += 2)
        {
            var key = period[i];
            if ((key == "시작일" || key == "마감일") && period[i + 1].Length > 0)
                lines.Add(period[i] + ": " + period[i + 1]);
        }

        // Null only when both the company and every line are empty. If there are lines but no
        // company, the "회사: " line is still emitted with an empty name.
        if (company.Length == 0 && lines.Count == 0) return null;
        return string.Join('\n', new[] { "회사: " + company }.Concat(lines));
    }

    /// 개요/상세보기 HTML에서 회사 csn — 상세보기 회사명도 회사정보 페이지로 연결된다.
    public static string? ParseCompanyRef(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        // 공고 작성기업 블록 우선, 없으면 상세보기의 회사명(.jv_header a.company)이 같은 csn을 갖는다
        var m = doc.QuerySelectorAll(".jv_header a.company[href], a[href*='company-info/view'][href*='csn=']")
            .Select(a => a.GetAttribute("href") ?? "")
            .Select(h => CsnRegex().Match(h)).FirstOrDefault(x => x.Success);
        // The same unescaping as in the list parser, so refs from both paths compare equal.
        return m == null ? null : Uri.UnescapeDataString(m.Groups[1].Value);
    }

    /// 상세보기(relay/view-detail) → 정리된 텍스트.
    public static string? ParseDetailHtml(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        // Falls back to the whole body when the content container is absent.
        var content = doc.QuerySelector(".user_content") ?? doc.Body;
        if (content == null) return null;
        var text = TextUtil.PlainText(content);
        // Text shorter than 30 characters is treated as no body, which makes ComposeDescription
        // emit the image-only notice with the source URL.
        return text.Length >= 30 ? text : null;
    }

    /// 구조화 섹션과 상세보기 본문을 합친다. 본문이 이미지뿐이거나 비어 있으면 원문 안내로 대체한다.
    public static string ComposeDescription(string? structured, string? body, string url)
    {
        var head = string.IsNullOrWhiteSpace(structured) ? "" : structured.Trim();
        var tail = body is { Length: > 0 }
            ? "[상세요강]\n" + body
            : "[상세요강]\n(본문이 이미지로 되어 있어 텍스트가 없습니다. 원문: " + url + ")";
        return head.Length == 0 ? tail : head + "\n\n" + tail;
    }

    // ---------------- 회사 정보 (HTML 전용) ----------------

    /// 회사정보 페이지：csn(사람인의 회사 고유번호)으로 단일 호출된다.
    public string CompanyUrl(string companyRef) =>
        "https://www.saramin.co.kr/zf_user/company-info/view?csn=" + Uri.EscapeDataString(companyRef);

    public async Task<CompanyInfo?> FetchCompanyAsync(string companyRef, CancellationToken ct)
    {
        var url = CompanyUrl(companyRef);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Referrer = new Uri("https://www.saramin.co.kr/zf_user/jobs/list/job-category");
        using var res = await _http.SendAsync(req, ct);
        // A missing company yields null. Every other non-success status throws.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        return ParseCompanyHtml(await res.Content.ReadAsStringAsync(ct), url);
    }

    /// 회사정보 페이지 HTML → [CompanyInfo]. 업종·기업형태·사원수·설립·매출·대표자·홈페이지·주소·기업소개·복리후생.
    public static CompanyInfo? ParseCompanyHtml(string html, string? url = null)
    {
        var doc = new HtmlParser().ParseDocument(html);

        string? industry = null, kind = null, employees = null, founded = null,
                revenue = null, ceo = null, homepage = null, address = null;
        var details = new List<string>();

        // 요약 항목: .company_summary 아래 .company_summary_item { .company_summary_tit(값) + .company_summary_desc(라벨) }
        foreach (var item in doc.QuerySelectorAll(".company_summary .company_summary_item"))
        {
            var value = Text(item.QuerySelector(".company_summary_tit"));
            var label = Text(item.QuerySelector(".company_summary_desc"));
            if (value.Length == 0) continue;
            switch (label)
            {
                case "기업형태": kind = value; break;
                // Removes whitespace between a digit and the unit: "1,234 명" becomes "1,234명".
                case "사원수": employees = SpacesInNumberRegex().Replace(value, "$1$2"); break;
                case "매출액": revenue = value; break;
                default:
                    // Here the label carries the founding type and the value is the date, so both
                    // are kept as "label (value)".
                    if (label.EndsWith("설립")) { founded = label + " (" + value + ")"; break; }
                    if (!string.IsNullOrEmpty(label)) details.Add(label + ": " + value);
                    break;
            }
        }

        // 상세 항목: .company_details 아래 .company_details_group { dt(라벨) + dd(값) }
        foreach (var g in doc.QuerySelectorAll(".company_details .company_details_group"))
        {
            var label = Text(g.QuerySelector("dt"));
            var dd = g.QuerySelector("dd");
            if (label.Length == 0 || dd == null) continue;
            // 약도 링크·버튼 등 잡음 제거
            foreach (var junk in dd.QuerySelectorAll("a.link_map, button").ToList())
                junk.Remove();
            var titleAttr = dd.QuerySelector("p[title]")?.GetAttribute("title");
            // A non-empty title attribute on a paragraph is preferred over the dd's visible text.
            var value = titleAttr is { Length: > 0 } t ? TextUtil.Clean(t) : Text(dd);
            if (value.Length == 0) continue;
            switch (label)
            {
                case "업종": industry = value; break;
                case "대표자명": ceo = value; break;
                case "홈페이지": homepage = value; break;
                case "주소": address = value; break;
                default: details.Add(label + ": " + value); break;
            }
        }

        // 소개: .company_introduce { .tit + .txt }
        var intro = string.Join("\n\n", doc.QuerySelectorAll(".company_introduce")
            .Select(section =>
            {
                var tit = Text(section.QuerySelector(".tit"));
                var txt = section.QuerySelector(".txt") is { } el ? TextUtil.PlainText(el) : "";
                return tit.Length > 0 && txt.Length > 0 ? "[" + tit + "]\n" + txt : tit + txt;
            }).Where(s => s.Length > 0));

        // 복리후생: #welfare_section .welfare_item { .welfare_tit + .cate_item }
        var welfare = doc.QuerySelectorAll("#welfare_section .welfare_item")
            .Select(w =>
            {
                var cates = w.QuerySelectorAll(".cate_item").Select(Text).Where(s => s.Length > 0).ToList();
                // A welfare group with no category items is dropped instead of being shown as an
                // empty title.
                return cates.Count == 0 ? "" : Text(w.QuerySelector(".welfare_tit")) + "(" + string.Join(", ", cates) + ")";
            }).Where(s => s.Length > 0).ToList();
        if (welfare.Count > 0) details.Add("복리후생: " + string.Join(" · ", welfare));

        var info = new CompanyInfo
        {
            Name = doc.QuerySelector("h1.tit_company")?.GetAttribute("title") is { Length: > 0 } nm ? TextUtil.Clean(nm) : null,
            Industry = industry ?? (Text(doc.QuerySelector(".txt_job")) is { Length: > 0 } job ? job : null),
            Kind = kind, Employees = employees, Founded = founded, Revenue = revenue,
            Ceo = ceo, Homepage = homepage, Address = address,
            Intro = intro.Length > 0 ? intro : null,
            Details = details.Count > 0 ? string.Join('\n', details) : null,
            Url = url,
        };
        // A page where nothing was recognized is reported as null rather than as an empty record.
        return info.IsEmpty ? null : info;
    }

    private static string Text(IElement? e) => e == null ? "" : TextUtil.Clean(e.TextContent);

    /// 목록의 마감 표기 → 달력 날짜.
    internal static string? Deadline(string text, DateTimeOffset now)
    {
        if (text.Length == 0) return null;
        // "Today" is the calendar date at UTC+9, so relative and month/day deadlines roll over at
        // midnight site time, not server time.
        var today = now.ToOffset(Kst).Date;
        var m = MonthDayRegex().Match(text);
        if (m.Success)
        {
            int month = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int day = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // The day is checked against the current year's calendar, so Feb 29 in a non-leap year
            // is returned as raw text.
            if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(today.Year, month))
                return text; // 달력에 없는 날짜(2월 30일 등)는 원문으로 남긴다
            var date = new DateTime(today.Year, month, day);
            // A month/day more than a month before today is taken to be next year: today Dec 20
            // and "~01/05" gives Jan 5 of next year, while "~12/01" stays in this year as a
            // recently passed deadline.
            if (date < today.AddMonths(-1)) date = date.AddYears(1);
            return $"마감 {date:yyyy-MM-dd}";
        }
        m = DdayRegex().Match(text);
        if (m.Success)
            return $"마감 {today.AddDays(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)):yyyy-MM-dd}";
        if (text.Contains("오늘마감")) return $"마감 {today:yyyy-MM-dd}";
        if (text.Contains("내일마감")) return $"마감 {today.AddDays(1):yyyy-MM-dd}";
        return text; // 알 수 없는 표기는 원문으로 남긴다
    }

    /// 등록 시점 표기 → 등록 시각(값이 없으면 공란으로 둔다).
    internal static DateTimeOffset? Posted(string text, DateTimeOffset now)
    {
        var m = AgoRegex().Match(text);
        if (m.Success)
        {
            int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value switch
            {
                "초" => now.AddSeconds(-n),
                "분" => now.AddMinutes(-n),
                "시간" => now.AddHours(-n),
                "일" => now.AddDays(-n),
                _ => null,
            };
        }
        if ((m = ShortDateRegex().Match(text)).Success)
        {
            try
            {
                // A two-digit year nn maps to 2000+nn. An impossible month or day makes the
                // constructor throw, which is turned into null.
                return new DateTimeOffset(2000 + int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), 0, 0, 0, Kst);
            }
            catch (ArgumentOutOfRangeException) { return null; }
        }
        // Anything not matched above is passed to the general Korean date parser.
        return TextUtil.ParseKoreanDate(text);
    }

    [GeneratedRegex(@"^\d+$")]
    private static partial Regex IdRegex();

    [GeneratedRegex(@"[?&]csn=([^&#]+)")]
    private static partial Regex CsnRegex();

    [GeneratedRegex(@"(\d)\s+(명)")]
    private static partial Regex SpacesInNumberRegex();

    [GeneratedRegex(@"~\s*(\d{1,2})[./](\d{1,2})")]
    private static partial Regex MonthDayRegex();

    [GeneratedRegex(@"D\s*-\s*(\d+)")]
    private static partial Regex DdayRegex();

    [GeneratedRegex(@"(\d+)\s*(초|분|시간|일)\s*전")]
    private static partial Regex AgoRegex();

    [GeneratedRegex(@"\b(\d{2})/(\d{1,2})/(\d{1,2})\b")]
    private static partial Regex ShortDateRegex();
}
