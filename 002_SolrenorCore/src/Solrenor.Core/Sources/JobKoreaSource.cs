using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Solrenor.Contracts;
using Solrenor.Core.Companies;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

public sealed partial class JobKoreaSource(HttpClient http) : IProjectSource, ICompanySource
{
	private const string Base = "https://www.jobkorea.co.kr";

	/// <summary>잡코리아의 직무 대분류 코드.  10031 = "개발ㆍIT".</summary>
	public const int ItDutyCategory = 10031;

	/// <summary>정규직을 제외한 고용형태 코드 목록.</summary>
	public const string ContractJobTypes = "2,4,5,6,10";

	public const int PageSize = 50;

	public PlatformId Platform => PlatformId.JobKorea;

	public bool RequiresBrowser => false;

	public bool SupportsKeyword => true;

	public int? ListPages => 3;

	public bool ListsAllOpen => false;

	/// <summary>
	/// 목록 요청 본문.  잡코리아의 "상세검색" 폼을 그대로 흉내 낸 것이다.
	/// </summary>
	public static List<KeyValuePair<string, string>> BuildForm(SourceQuery q)
	{
		// Every request is pinned to the IT duty category and the non-permanent job types,
		// whatever the query says.
		List<KeyValuePair<string, string>> fields =
		[
			new("condition[dutyCtgr]", ItDutyCategory.ToString(CultureInfo.InvariantCulture)),
			new("condition[jobtype]", ContractJobTypes),
			new("condition[menucode]", "duty"),
			new("condition[searchtype]", "B"),
		];

		if (!string.IsNullOrWhiteSpace(q.Keyword))
			fields.Add(new("condition[textinclude]", q.Keyword.Trim()));

		fields.AddRange(
		[
			new("page", Math.Max(1, q.Page).ToString(CultureInfo.InvariantCulture)),
			new("direct", "0"),
			new("order", "2"),
			new("pagesize", PageSize.ToString(CultureInfo.InvariantCulture)),
			new("tabindex", "0"),
			new("onePick", "0"),
			new("confirm", "0"),
			new("profile", "0"),
		]);
		return fields;
	}

	public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
	{
		using HttpRequestMessage req = new(HttpMethod.Post, $"{Base}/Recruit/Home/_GI_List/")
		{
			Content = new FormUrlEncodedContent(BuildForm(query))
		};

		// The request carries the same XHR header and list-page referrer the site's own list uses.
		req.Headers.Add("X-Requested-With", "XMLHttpRequest");
		req.Headers.Referrer = new Uri($"{Base}/recruit/joblist?menucode=duty");

		using HttpResponseMessage res = await http.SendAsync(req, ct);
		res.EnsureSuccessStatusCode();
		return Parse(await res.Content.ReadAsStringAsync(ct));
	}

	public static SourcePage Parse(string body)
	{
		IHtmlDocument doc = new HtmlParser().ParseDocument(body);
		DateTimeOffset now = DateTimeOffset.UtcNow;
		List<ProjectRecord> projects = [];
		HashSet<string> seen = [];

		foreach (IElement tr in doc.QuerySelectorAll("tr.devloopArea[data-gno]"))
		{
			string gno = tr.GetAttribute("data-gno") ?? "";
			// The id must be all digits. seen drops a posting repeated within the same page.
			if (!IdRegex().IsMatch(gno) || !seen.Add(gno))
				continue;

			IElement? a = tr.QuerySelector("td.tplTit .titBx strong a")
	              ?? tr.QuerySelector("td.tplTit a");
			// The link's title attribute is preferred when non-empty; otherwise the link text is
			// used. A row with no title is skipped.
			string title = TextUtil.Clean(a?.GetAttribute("title") is { Length: > 0 } t ? t : a?.TextContent);
			if (title.Length == 0)
				continue;

			string company = Text(tr.QuerySelector("td.tplCo a"));

			string? jobTypes = null;           //  정규직
			string? careerCond = null;         //  경력
			string? education = null;          //  학력무관
			string? location = null;           //  서울 영등포구 신길동
			string? salary = null;             //  회사내규에 따름
			string? position = null;           //  인턴ㆍ교육생(연수생)
			foreach (string c in tr.QuerySelectorAll("p.etc span.cell")
							   .Select(Text).Where(c => c.Length > 0))
			{
				// Check order matters: each cell fills the first empty slot whose pattern it
				// matches, with salary tested first. Only the first unmatched cell becomes the
				// location; later ones are dropped.
				if (salary is null && SalaryRegex().IsMatch(c)) salary = c;
				else if (jobTypes is null && JobTypeRegex().IsMatch(c)) jobTypes = c;
				else if (careerCond is null && (c.StartsWith("경력") || c.StartsWith("신입"))) careerCond = c;
				else if (education is null && EduRegex().IsMatch(c)) education = c;
				else if (position is null && PositionRegex().IsMatch(c)) position = c;
				else location ??= c;
			}

			//  "웹개발, 자바스크립트, React, TypeScript, Next.js"
			string[] keywords = Text(tr.QuerySelector("p.dsc")).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().Take(20).ToArray();

			//  brazeinfo: ...|등록일|마감일|회사명|회사코드
			string[] braze = (tr.QuerySelector("[data-brazeinfo]")?.GetAttribute("data-brazeinfo") ?? "").Split('|');

			// Fields are counted from the end, so extra leading fields don't shift them: ^4
			// posted, ^3 deadline, ^2 company name. Fewer than five fields leaves both dates null.
			DateTimeOffset? deadline = braze.Length >= 5 ? TextUtil.ParseKoreanDate(braze[^3]) : null;
			DateTimeOffset? posted = braze.Length >= 5 ? TextUtil.ParseKoreanDate(braze[^4]) : null;
			if (company.Length == 0 && braze.Length >= 5)
				company = TextUtil.Clean(braze[^2]);

			//  companyId가 비어 있는 경우 href에서 가져옴
			string? companyRef = braze.Length >= 7 && IdRegex().IsMatch(braze[^1])
				? braze[^1] : CoIdRegex().Match(
				tr.QuerySelector("td.tplCo a")?.GetAttribute("href") ?? "") is { Success: true } co
				? co.Groups[1].Value : null;

			string strDeadline = Text(tr.QuerySelector("td.odd .date"));
			// A deadline year of 2060 or later is not shown as a date. The row's own date text is
			// used unless empty or starting with '~'; failing that, "상시채용".
			string? deadlineText = deadline is { Year: < 2060 } d
				? $"마감 {d:yyyy-MM-dd}"
				: strDeadline.Length > 0 && !strDeadline.StartsWith('~')
				? strDeadline : deadline is not null ? "상시채용" : null;

			//  2015.01.01(목) 08:03 or 12분 전
			DateTimeOffset? postedAt = RelativeTime(Text(tr.QuerySelector("td.odd .time")), now) ?? posted;

			StringBuilder description = new($"회사: {company}");
			KeyedAdd("고용형태", jobTypes);
			KeyedAdd("경력", careerCond);
			KeyedAdd("학력", education);
			KeyedAdd("근무지", location);
			KeyedAdd("급여", salary);
			KeyedAdd("직급", position);
			// Drops the three-character "마감 " prefix so the line reads "마감: yyyy-MM-dd" instead of
			// repeating the word.
			KeyedAdd("마감", deadlineText?.StartsWith("마감 ") is true ? deadlineText[3..] : deadlineText);
			KeyedAdd("키워드", keywords.Length > 0 ? string.Join(", ", keywords) : null);

			projects.Add(new()
			{
				Key = ProjectRecord.MakeKey(PlatformId.JobKorea, gno),
				Platform = nameof(PlatformId.JobKorea),
				ExternalId = gno,
				Title = title,
				Summary = string.Join(" · ", new[] { jobTypes, careerCond, education }.Where(s => !string.IsNullOrEmpty(s))),
				Description = description.ToString(),
				Company = company.Length > 0 ? company : null,
				CompanyRef = companyRef,
				Url = $"{Base}/Recruit/GI_Read/{gno}",
				Budget = salary,
				BudgetValue = SalaryValue(salary),
				Deadline = deadlineText,
				Location = location,
				Skills = keywords,
				PostedMs = postedAt?.ToUnixTimeMilliseconds(),
				FetchedMs = now.ToUnixTimeMilliseconds(),
				FirstSeenMs = now.ToUnixTimeMilliseconds(),
				IsClosed = deadline is { } due && due.AddDays(1) <= now,
			});

			void KeyedAdd(string label, string? value)
			{
				if (!string.IsNullOrEmpty(value))
					description.Append('\n').Append(label).Append(": ").Append(value);
			}
		}

		IElement? paging = doc.QuerySelector("#dvGIPaging");
		int current = TextUtil.FirstInt(paging?.QuerySelector(".now")?.GetAttribute("data-page")) ?? 1;

		// More pages only when this page had rows and some paging link points past the current
		// page number.
		bool hasMore = projects.Count > 0 && paging is not null && paging.QuerySelectorAll("a[data-page]")
								   .Any(a => TextUtil.FirstInt(a.GetAttribute("data-page")) > current);

		int? total = TextUtil.FirstInt(doc.QuerySelector("#hdnGICnt")?.GetAttribute("value"));
		return new SourcePage(projects, hasMore, total);
	}

	public async Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
	{
		using HttpRequestMessage req = new(HttpMethod.Get, $"{Base}/Recruit/GI_Read_Comt_Ifrm?Gno={Uri.EscapeDataString(project.ExternalId)}");
		req.Headers.Referrer = new Uri(project.Url);

		using HttpResponseMessage res = await http.SendAsync(req, ct);
		res.EnsureSuccessStatusCode();

		return ComposeDescription(
			project.Description, ParseDetailHtml(await res.Content.ReadAsStringAsync(ct)), project.Url);
	}

	public static string? ParseDetailHtml(string html)
	{
		IHtmlDocument doc = new HtmlParser().ParseDocument(html);
		IElement region = doc.QuerySelector("#detail-content")
						  ?? doc.QuerySelector(".section-content")
						  ?? doc.Body!;
		string text = TextUtil.PlainText(region);
		// Under 30 characters is treated as no text. ComposeDescription then writes a note
		// pointing to the original URL.
		return text.Length >= 30 ? text : null;
	}

	public static string ComposeDescription(string? structured, string? body, string url)
	{
		string head = string.IsNullOrWhiteSpace(structured) ? "" : structured.Trim();
		string tail = "[상세요강]\n" + (body is { Length: > 0 } ? body : "(본문이 이미지로 되어 있어 텍스트가 없습니다. 원문: " + url + ")");
		return head.Length == 0 ? tail : head + "\n\n" + tail;
	}

	/// <summary>
	/// "6,000만원~8,000만원" → 범위의 첫 값.
	/// </summary>
	internal static long? SalaryValue(string? salary)
	{
		if (string.IsNullOrWhiteSpace(salary))
			return null;

		Match m = RangeRegex().Match(salary.Replace(",", "").Replace(" ", ""));
		// Commas and spaces are removed first: "6,000만원~8,000만원" becomes "6000만원~8000만원", and
		// "6000" plus "만원" goes to ParseWon. The unit comes from the upper bound.
		return m.Success ? TextUtil.ParseWon(m.Groups[1].Value + m.Groups[2].Value) : TextUtil.ParseWon(salary);
	}

	internal static DateTimeOffset? RelativeTime(string text, DateTimeOffset now)
	{
		Match m = AgoRegex().Match(text);
		if (!m.Success)
			return null;

		int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
		// Only seconds, minutes and hours are matched. Any other unit yields null, so the caller
		// falls back.
		return m.Groups[2].Value switch
		{
			"초" => now.AddSeconds(-n),
			"분" => now.AddMinutes(-n),
			"시간" => now.AddHours(-n),
			_ => null
		};
	}

	public string CompanyUrl(string companyRef) => $"{Base}/Recruit/Co_Read/C/{Uri.EscapeDataString(companyRef)}";

	public async Task<CompanyInfo?> FetchCompanyAsync(string companyRef, CancellationToken ct)
	{
		string url = CompanyUrl(companyRef);
		using HttpRequestMessage req = new(HttpMethod.Get, url);

		//  목록에서 들어온 것임을 보임. 없는 회사 ID에는 404.
		req.Headers.Referrer = new Uri("https://www.jobkorea.co.kr/recruit/joblist?menucode=duty");

		using HttpResponseMessage res = await http.SendAsync(req, ct);
		// A missing company gives null instead of throwing; other failures still throw below.
		if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
			return null;

		res.EnsureSuccessStatusCode();
		return ParseCompanyHtml(await res.Content.ReadAsStringAsync(ct), url);
	}

	/// <summary>
	/// 회사 상세 페이지의 ``table.table-basic-infomation-primary``에서
	/// ``th.field-label``과 그 옆의 ``td``를 읽는다.
	/// 알려진 항목은 각 칸에, 나머지는 "라벨: 값" 줄로 Details에 담는다.
	/// </summary>
	public static CompanyInfo? ParseCompanyHtml(string html, string? url = null)
	{
		IHtmlDocument doc = new HtmlParser().ParseDocument(html);
		IElement? table = doc.QuerySelector("table.table-basic-infomation-primary");
		if (table is null)
			return null;

		string? kind = null, employees = null, founded = null, industry = null;
		string? revenue = null, ceo = null, homepage = null, address = null;
		List<string> rest = [];
		foreach (IElement th in table.QuerySelectorAll("th.field-label"))
		{
			string label = Text(th);
			IElement? td = th.NextElementSibling;
			// The value must be the th's immediate next sibling and a td; other layouts are
			// skipped.
			if (td?.LocalName != "td" || label.Length == 0)
				continue;

			string value = Text(td.QuerySelector(".value") ?? td);
			string reference = Text(td.QuerySelector(".reference"));
			if (value.Length == 0)
				continue;

			// The reference text is appended only for employees, founding date, revenue and
			// unlisted labels.
			string valueText = reference.Length > 0 ? $"{value} {reference}" : value;
			switch (label)
			{
				case "산업": industry = value; break;
				case "사원수": employees = valueText; break;
				case "기업구분": kind = value; break;
				case "설립일": founded = valueText; break;
				case "매출액": revenue = valueText; break;
				case "대표자": ceo = value; break;
				case "홈페이지": homepage = value; break;
				case "주소": address = value; break;
				default: rest.Add($"{label}: {valueText}"); break;
			}
		}

		//  회사명
		string name = TextUtil.Clean(doc.QuerySelector("#corpHistName")?.GetAttribute("value"));
		CompanyInfo info = new()
		{
			Name = name.Length > 0 ? name : null,
			Industry = industry,
			Kind = kind,
			Employees = employees,
			Founded = founded,
			Revenue = revenue,
			Ceo = ceo,
			Homepage = homepage,
			Address = address,
			Details = rest.Count > 0 ? string.Join('\n', rest) : null,
			Url = url,
		};
		// Null when the page had the table but none of its fields produced anything.
		return info.IsEmpty ? null : info;
	}

	private static string Text(IElement? e) => e is null ? "" : TextUtil.Clean(e.TextContent);

	[GeneratedRegex(@"/Co_Read/C/(\d+)")]
	private static partial Regex CoIdRegex();

	[GeneratedRegex(@"^\d+$")]
	private static partial Regex IdRegex();

	/// <summary>
	/// 급여 칸은 두 가지 형태가 있다.
	/// (1) "6,000만원~8,000만원" 같은 금액, (2) 회사내규 / 면접 후 결정 / 협의.
	/// </summary>
	[GeneratedRegex(@"\d\s*(만원|원|억)|회사내규|면접\s*후|협의")]
	private static partial Regex SalaryRegex();

	[GeneratedRegex("정규직|계약직|프리랜서|파견직|도급|인턴|위촉직|개인사업자|아르바이트|병역특례|연수생|교육생")]
	private static partial Regex JobTypeRegex();

	[GeneratedRegex("학력무관|졸|석사|박사")]
	private static partial Regex EduRegex();

	[GeneratedRegex(@"급|팀원|팀장|매니저|실장|임원|파트장|본부장|CEO|CTO")]
	private static partial Regex PositionRegex();

	/// <summary>
	/// Anchored at the start, so text before the first number makes SalaryValue parse the whole
	/// string instead.
	/// </summary>
	[GeneratedRegex(@"^(\d+(?:\.\d+)?)~\d+(?:\.\d+)?(만원|만|억)")]
	private static partial Regex RangeRegex();

	[GeneratedRegex(@"(\d+)\s*(초|분|시간)\s*전")]
	private static partial Regex AgoRegex();
}
