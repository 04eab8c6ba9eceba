using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sources;

/// <summary>
/// Paging cursors live in this instance and are keyed by page number. Page N+1 can only be reached
/// after page N has stored its cursor.
/// </summary>
public sealed class SoomgoSource(HttpClient http, CookieStore cookies) : IProjectSource
{
	public const string ReceivedUrl = "https://soomgo.com/requests/received";
	public const string CommunityPostUrl = "https://soomgo.com/community/soomgo-life/posts/";
	private const string Api = "https://api.soomgo.com";
	private const int NotProCode = 11003;
	private readonly Dictionary<int, string?> _cursors = new();
	private readonly Dictionary<int, string?> _communityCursors = new();
	private static readonly string[] DefaultSearches =
		["개발 외주", "앱 개발", "웹 개발", "프로그램 개발", "홈페이지 제작", "개발자 찾아요"];

	public string? Notice { get; private set; }

	public PlatformId Platform => PlatformId.Soomgo;
	public bool RequiresBrowser => false;
	public bool SupportsKeyword => true;

	public async Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct)
	{
		if (!string.IsNullOrWhiteSpace(query.Keyword))
			return await SearchCommunityAsync(query.Keyword, ct);
		var items = new List<ProjectRecord>();
		var hasMore = false;
		// Page 1 starts a new pass, so a Notice left over from an earlier pass is cleared here.
		// Later pages keep the Notice that page 1 set.
		if (query.Page == 1)
			Notice = null;
		// The inbox is fetched on page 1, or on a later page only when an earlier inbox page
		// stored a cursor for it. Login, non-pro and HTTP failures become Notice, so the community
		// posts are still returned.
		if (query.Page == 1 || _cursors.ContainsKey(query.Page))
		{
			try
			{
				var inbox = await FetchInboxAsync(query, ct);
				items.AddRange(inbox.Items);
				hasMore |= inbox.HasMore;
			}
			catch (Exception ex) when (ex is LoginRequiredException or SoomgoNotProException or HttpRequestException)
			{
				Notice = ex is HttpRequestException ? $"숨고 받은 요청 조회 실패: {ex.Message}" : ex.Message;
			}
		}
		var path = $"/v1/community/soomgo-life/posts?size=20";
		if (query.Page > 1)
		{
			// With no stored community cursor, the feed has run out for this page. Only the inbox
			// items, if any, are returned.
			if (!_communityCursors.TryGetValue(query.Page, out var cursor))
				return new(items, hasMore);
			path += "&next_cursor=" + Uri.EscapeDataString(cursor!);
		}
		var json = await GetPublicAsync(path, ct);
		items.AddRange(ParseCommunity(json));
		var next = NextCursor(json);
		if (next is not null)
		{
			_communityCursors[query.Page + 1] = next;
			hasMore = true;
		}
		if (query.Page == 1)
		{
			// The default searches run on page 1 only, with a 400 ms pause before each one. A
			// failed search is logged and skipped. Cancelling during the pause throws, and that
			// ends the whole fetch.
			foreach (var keyword in DefaultSearches)
			{
				await Task.Delay(400, ct);
				try { items.AddRange((await SearchCommunityAsync(keyword, ct)).Items); }
				catch (HttpRequestException ex) { Log.Warn($"soomgo search '{keyword}': {ex.Message}"); }
			}
		}
		// One post can come from the inbox, the feed and several searches. DistinctBy keeps the
		// first record for each key, so inbox items win over feed items, and feed items win over
		// search results.
		return new(items.DistinctBy(p => p.Key).ToList(), hasMore);
	}

	private static readonly System.Text.RegularExpressions.Regex DevPattern =
		new("개발|프로그래밍|IT|웹|앱|홈페이지|소프트웨어|데이터|AI|자동화|크롤링|서버|퍼블리싱",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase);
	private static readonly TimeSpan OpenWindow = TimeSpan.FromDays(90);

	/// <summary>
	/// Search results are a single page, so HasMore is always false.
	/// </summary>
	private async Task<SourcePage> SearchCommunityAsync(string keyword, CancellationToken ct)
	{
		var path = "/v1/community/soomgo-life/posts/search?size=20&keyword=" + Uri.EscapeDataString(keyword.Trim());
		return new(ParseCommunity(await GetPublicAsync(path, ct)), false);
	}

	private async Task<string> GetPublicAsync(string path, CancellationToken ct)
	{
		using var req = new HttpRequestMessage(HttpMethod.Get, Api + path);
		req.Headers.Add("Origin", "https://soomgo.com");
		req.Headers.Referrer = new Uri("https://soomgo.com/community/soomgo-life/all");
		req.Headers.Accept.ParseAdd("application/json");
		using var res = await http.SendAsync(req, ct);
		res.EnsureSuccessStatusCode();
		return await res.Content.ReadAsStringAsync(ct);
	}

	/// <summary>
	/// now lets callers fix the clock. It drives both the fetch time and the 90-day closed check.
	/// </summary>
	public static List<ProjectRecord> ParseCommunity(string json, DateTimeOffset? now = null)
	{
		using var doc = JsonDocument.Parse(json);
		var items = new List<ProjectRecord>();
		if (Prop(Unwrap(doc.RootElement), "items") is not { ValueKind: JsonValueKind.Array } list) return items;
		var at = now ?? DateTimeOffset.UtcNow;
		var fetchedMs = at.ToUnixTimeMilliseconds();
		foreach (var e in list.EnumerateArray())
		{
			var id = Str(e, "id");
			var title = Str(e, "title");
			if (id is null || title is null) continue;
			// Str returns a JSON true as the text "true", so this skips posts whose author is a
			// provider.
			if (Prop(e, "user") is { } u && Str(u, "isProvider") == "true") continue; // 프로만 모집
			var info = Prop(e, "serviceInfo");
			string? InfoName(string part) => info is { } i && Prop(i, part) is { } j ? Str(j, "name") : null;
			var c1 = InfoName("category1"); var c2 = InfoName("category2"); var c3 = InfoName("service");
			var body = Str(e, "previewText");
			var tags = Prop(e, "tags") is { ValueKind: JsonValueKind.Array } ta
				? ta.EnumerateArray().Select(t => Str(t, "name")).OfType<string>().ToList()
				: new List<string>();
			var cat = string.Join(" > ", new[] { c1, c2, c3 }.Where(x => x != null));
			// A post is kept when either its category path or its title matches the pattern,
			// ignoring case.
			if (!DevPattern.IsMatch(cat) && !DevPattern.IsMatch(title)) continue; // 개발 외 카테고리 제외
			var posted = DateTimeOffset.TryParse(Str(e, "createdAt"), CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal, out var pd) ? pd : (DateTimeOffset?)null;
			var topic = Prop(e, "topic") is { } tp ? Str(tp, "name") : null;
			var loc = Prop(e, "addressInfo") is { } ad
				? string.Join(' ', new[] { Str(ad, "name1"), Str(ad, "name2") }.OfType<string>())
				: null;
			items.Add(new ProjectRecord
			{
				Key = ProjectRecord.MakeKey(PlatformId.Soomgo, "c-" + id),
				Platform = "Soomgo",
				ExternalId = "c-" + id,
				Title = TextUtil.Clean(title),
				Summary = string.Join(" · ", new[] { "숨고 커뮤니티", topic, Str(e, "commentCount") is { } c ? "댓글 " + c : null }.Where(x => x != null)),
				Description = body is null ? null : TextUtil.Normalize(body),
				Url = CommunityPostUrl + id,
				Category = cat.Length > 0 ? cat : "숨고 커뮤니티",
				Skills = new[] { c3 }.OfType<string>().Concat(tags).Distinct().ToArray(),
				Location = string.IsNullOrWhiteSpace(loc) ? null : loc,
				PostedMs = posted?.ToUnixTimeMilliseconds(),
				FetchedMs = fetchedMs,
				FirstSeenMs = fetchedMs,
				IsClosed = posted is { } p && at - p > OpenWindow, // 개발 살아있는 글만
				ApplicantCount = TextUtil.FirstInt(Str(e, "commentCount")),
			});
		}
		return items;
	}

	private async Task<SourcePage> FetchInboxAsync(SourceQuery query, CancellationToken ct)
	{
		var url = $"{Api}/v3/requests/received";
		if (query.Page > 1)
		{
			if (!_cursors.TryGetValue(query.Page, out var cursor))
				return new SourcePage([], false);
			url += "?next_cursor=" + Uri.EscapeDataString(cursor!);
		}
		var json = await GetAsync(url, ct);
		var page = Parse(json);
		// A missing next cursor removes any stored cursor for the next page. Otherwise a cursor
		// from an earlier pass would make HasMore true and let the next page repeat.
		var next = NextCursor(json);
		if (next is not null)
			_cursors[query.Page + 1] = next;
		else
			_cursors.Remove(query.Page + 1);
		return page with { HasMore = _cursors.ContainsKey(query.Page + 1) };
	}

	public async Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct)
	{
		// Community records carry the "c-" prefix set in ParseCommunity. The two characters are
		// stripped to get the post id back. Any other id is treated as a received request.
		if (project.ExternalId.StartsWith("c-", StringComparison.Ordinal))
		{
			try
			{
				var detail = await GetPublicAsync($"/v1/community/soomgo-life/posts/{Uri.EscapeDataString(project.ExternalId[2..])}", ct);
				return ParseCommunityDetail(detail) ?? project.Description;
			}
			catch (HttpRequestException) { return project.Description; }
		}
		try
		{
			var json = await GetAsync($"{Api}/v2/requests/received/{Uri.EscapeDataString(project.ExternalId)}", ct);
			return ParseDetail(json) ?? project.Description;
		}
		catch (HttpRequestException) { return project.Description; }
	}

	private async Task<string> GetAsync(string url, CancellationToken ct)
	{
		var token = cookies.Container.GetCookies(new Uri("https://soomgo.com/"))["authToken"]?.Value;
		if (string.IsNullOrEmpty(token)) throw new LoginRequiredException(PlatformId.Soomgo);
		using var req = new HttpRequestMessage(HttpMethod.Get, url);
		req.Headers.Authorization = new AuthenticationHeaderValue("Token", token);
		req.Headers.Referrer = new Uri(ReceivedUrl);
		req.Headers.Add("Origin", "https://soomgo.com");
		req.Headers.Accept.ParseAdd("application/json");
		using var res = await http.SendAsync(req, ct);
		// The body is read before the status checks so that the 403 reason and other error
		// messages can quote it.
		var body = await res.Content.ReadAsStringAsync(ct);
		if (res.StatusCode == HttpStatusCode.Unauthorized) throw new LoginRequiredException(PlatformId.Soomgo);
		// 프로전용 'Permission denied': 403 + body.code 11003 (PRO 권한 필요)
		if (res.StatusCode == HttpStatusCode.Forbidden) throw new SoomgoNotProException(ErrorReason(body));
		if (!res.IsSuccessStatusCode) throw new HttpRequestException($"숨고 API {(int)res.StatusCode}: {Limit(body, 200)}");
		return body;
	}

	private static string ErrorReason(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			var code = Str(doc.RootElement, "code");
			var msg = Str(doc.RootElement, "reason", "message") ?? "권한이 없습니다";
			// Str gives a numeric code as its raw text, so the code matches whether it arrives as
			// 11003 or "11003". A body that is not JSON falls back to its first 200 characters.
			return code == NotProCode.ToString() ? msg : $"{msg} (code {code})";
		}
		catch (JsonException) { return Limit(body, 200); }
	}

	public static SourcePage Parse(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = Unwrap(doc.RootElement);
		var fetchedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var items = new List<ProjectRecord>();
		if (Prop(root, "items", "results", "data") is not { ValueKind: JsonValueKind.Array } data)
			return new SourcePage(items, false, 0);

		foreach (var e in data.EnumerateArray())
		{
			var id = Str(e, "id", "requestId", "request_id");
			if (string.IsNullOrEmpty(id)) continue;
			var service = Prop(e, "serviceInfo", "service_info") is { } si
				? Prop(si, "service") : Prop(e, "service");
			var serviceName = (service is { } sv ? Str(sv, "name", "title") : null)
				?? Str(e, "serviceName", "service_name", "title") ?? "숨고 요청";
			var cat = Prop(e, "serviceInfo") is { } si2 && Prop(si2, "category1") is { } c1 ? Str(c1, "name", "title") : null;

			// 예산 — "600000" 원 단위 문자열 등
			var priceRaw = Str(e, "price", "originPrice", "budget");
			// For example, "600000" is formatted by FormatWon. A zero, negative or non-numeric
			// value is kept as the raw string.
			var budget = priceRaw is null ? null
				: long.TryParse(priceRaw, out var won) && won > 0 ? TextUtil.FormatWon(won) : priceRaw;

			// 위치
			var address = Prop(e, "address") is { ValueKind: JsonValueKind.Object } addr
				? JoinStrings(addr) : Str(e, "address");

			// 문제정의 — formattedRequestInfo: [{ type:"short", data:{ questions:[{question,answer}], additionalRequirement }, isActive }]
			var desc = Flatten(Prop(e, "items", "formattedRequestInfo", "requestInfo")).Take(12).ToList();

			items.Add(new ProjectRecord
			{
				Key = ProjectRecord.MakeKey(PlatformId.Soomgo, id),
				Platform = "Soomgo",
				ExternalId = id,
				Title = TextUtil.Clean(serviceName),
				Summary = string.Join(" · ",
					new[] { cat, Str(e, "quoteCount") is { } q ? $"견적 {q}건" : null }
						.Where(x => x != null)),
				Description = desc.Count > 0 ? string.Join('\n', desc) : null,
				Url = $"{ReceivedUrl}/{id}",
				Budget = budget,
				BudgetValue = TextUtil.ParseWon(priceRaw),
				Deadline = Str(e, "expiredAt", "expired_at") is { } exp && DateTimeOffset.TryParse(exp, out var deadline)
					? $"마감 {deadline.ToLocalTime():MM/dd HH:mm}" : null,
				Location = string.IsNullOrWhiteSpace(address) ? null : TextUtil.Clean(address),
				Category = cat ?? "숨고 받은 요청",
				Skills = new[] { serviceName },
				PostedMs = DateTimeOffset.TryParse(Str(e, "createdAt", "created_at"), out var dt) ? dt.ToUnixTimeMilliseconds() : null,
				FetchedMs = fetchedMs,
				FirstSeenMs = fetchedMs,
				IsClosed = Str(e, "isQuotable", "quotable") == "false" || Str(e, "status") is "CLOSED" or "EXPIRED" or "HIRED",
				ApplicantCount = TextUtil.FirstInt(Str(e, "quoteCount", "quote_count")),
			});
		}
		return new SourcePage(items, false, items.Count);
	}

	public static string? ParseDetail(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = Unwrap(doc.RootElement);
		var lines = new List<string>();
		if (Prop(root, "serviceInfo") is { } si && Prop(si, "service") is { } s)
		{
			var n = Str(s, "name", "title");
			if (n != null) lines.Add($"서비스: {n}");
		}
		if (Str(root, "address") is { } ad) lines.Add($"지역: {ad}");
		if (Str(root, "price") is { } price) lines.Add($"예산: {price}");
		lines.AddRange(Flatten(Prop(root, "items", "formattedRequestInfo")));
		if (Prop(root, "additionalRequirement") is { } req && Str(req, "text") is { Length: > 0 } t)
			lines.Add($"추가 요청: {t}");
		return lines.Count == 0 ? null : string.Join('\n', lines);
	}

	public static string? ParseCommunityDetail(string json)
	{
		using var doc = JsonDocument.Parse(json);
		if (Prop(Unwrap(doc.RootElement), "contentBlocks") is not { ValueKind: JsonValueKind.Array } blocks) return null;
		var text = string.Join('\n', blocks.EnumerateArray().Where(b => Str(b, "type") == "text")
			.Select(b => Str(b, "data")).OfType<string>());
		return text.Length > 0 ? TextUtil.Normalize(text) : null;
	}

	// 다음 페이지(next_cursor=pagination.nextCursor) — snake_case, camelCase 둘 다 시도.
	public static string? NextCursor(string json)
	{
		using var doc = JsonDocument.Parse(json);
		if (Prop(Unwrap(doc.RootElement), "pagination") is not { } page) return null;
		// An explicit hasNextPage false wins over any cursor that is present. If the flag is
		// absent, a non-empty cursor is taken as more pages.
		if (Prop(page, "hasNextPage", "has_next_page") is { ValueKind: JsonValueKind.False }) return null;
		var c = Str(page, "nextCursor", "next_cursor");
		return c is { Length: > 0 } ? c : null;
	}

	/// <summary>
	/// For example, Limit("abcdef", 3) gives "abc…".
	/// </summary>
	private static string Limit(string s, int max) => s.Length <= max ? s : s[..max] + "…";

	/// <summary>
	/// Responses wrapped in a "response" object are read from inside it. Any other root is used as
	/// it is.
	/// </summary>
	private static JsonElement Unwrap(JsonElement e)
		=> Prop(e, "response") is { ValueKind: JsonValueKind.Object } r ? r : e;

	/// <summary>
	/// Returns the first listed property that is present and not null. If the element is not an
	/// object, it returns null.
	/// </summary>
	private static JsonElement? Prop(JsonElement? e, params string[] names)
	{
		if (e is not { ValueKind: JsonValueKind.Object } el) return null;
		foreach (var n in names)
			if (el.TryGetProperty(n, out var v) && v.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
				return v;
		return null;
	}

	/// <summary>
	/// Numbers and booleans come back as their raw JSON text. Arrays and objects give null.
	/// </summary>
	private static string? Str(JsonElement e, params string[] names)
		=> Prop(e, names) is { } v ? v.ValueKind switch
		{
			JsonValueKind.String => v.GetString(),
			JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
			_ => null,
		} : null;

	private static IEnumerable<string> Flatten(JsonElement? e)
	{
		if (e is not { } v) yield break;
		switch (v.ValueKind)
		{
		case JsonValueKind.String:
			// Only strings of 1 to 499 characters are kept. Those starting with "http"
			// (case-sensitive) are dropped as links.
			if (v.GetString() is { Length: > 0 and < 500 } str && !str.StartsWith("http", StringComparison.Ordinal))
				yield return str.Trim();
			break;
		case JsonValueKind.Array:
			foreach (var item in v.EnumerateArray()) foreach (var s in Flatten(item)) yield return s;
			break;
		case JsonValueKind.Object:
			// A question with an answer becomes one line. For example, {question:"기간",
			// answers:["1개월","2개월"]} gives "기간: 1개월, 2개월". Other objects are walked in property
			// order, skipping id, type, image, images and url.
			if (Str(v, "question", "title", "label") is { } q && Prop(v, "answer", "answers", "value", "values") is { } a)
			{
				var ans = string.Join(", ", Flatten(a));
				if (ans.Length > 0) yield return $"{q}: {ans}";
			}
			else
				foreach (var p in v.EnumerateObject())
					if (p.Name is not ("id" or "type" or "image" or "images" or "url"))
						foreach (var s in Flatten(p.Value)) yield return s;
			break;
		}
	}

	/// <summary>
	/// Joins only the string-valued fields, in document order, separated by spaces.
	/// </summary>
	private static string JoinStrings(JsonElement obj) =>
		string.Join(' ', obj.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).Select(p => p.Value.GetString()));
}
