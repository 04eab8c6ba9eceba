using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>
/// 대학 창업지원단 공지 — 학교마다 게시판 주소는 다르지만 HTML 파서는 하나.
///
/// AngleSharp 기반. 지원단 사이트는 개별 호스트·제각각 마크업이라 URL 패턴으로 글만 추려
/// 가장 가까운 행에서 날짜·마감일을 읽는다.
///
/// 결과는 PolicyRecord 로 내서 기존 정책 보관함을 그대로 쓴다.
/// </summary>
public sealed partial class UniversitySource : IPolicySource {
  readonly HttpClient _http;

  public static readonly TimeSpan MaxAge = TimeSpan.FromDays(60);

  /// <summary>
  /// 마지막 FetchOpenAsync 가 모든 보드를 읽었는지. 보드 하나라도 접속 오류로 비면 false —
  /// 그때 빠진 공고를 마감으로 볼 수 없다.
  /// </summary>
  public bool LastFetchComplete { get; private set; } = true;

  // ────────────────────────────────────────────────────────────
  // 보드 목록
  // ────────────────────────────────────────────────────────────

  /// LinkPattern 정규식으로 게시물 링크를 고르고, JS 링크는 DetailTemplate 로 글 주소를 만든다.
  /// ContentSelector 가 있는 보드는 상세 본문을 그 칸에서 먼저 찾는다.
  public static IReadOnlyList<UniversityBoard> Boards { get; } = [
    new("yonsei", "연세대학교 창업지원단",
      "서울 서대문구", "https://venture.yonsei.ac.kr/community/notice",
      "^/community/notice/\\d+"),
    new("yonsei-ext", "연세대학교 창업지원단(외부 공지)",
      "서울 서대문구", "https://venture.yonsei.ac.kr/community/external",
      "^/community/external/\\d+"),
    new("khu-space", "경희대학교 창업지원단(입주공고)",
      "서울 동대문구", "https://startup.khu.ac.kr/startup_kor/user/bbs/BMSR00040/list.do?menuNo=15200127",
      "^javascript:view", DetailTemplate: "https://startup.khu.ac.kr/startup_kor/user/bbs/BMSR00040/view.do?menuNo=15200127&boardId={0}"),
    new("cau", "중앙대학교 창업지원단",
      "서울 동작구", "https://startup.cau.ac.kr/pages/fm/fm_1.php",
      "^javascript:view", DetailTemplate: "https://startup.cau.ac.kr/pages/fm/fm_1.php?p_idx={0}&p_mode=view&code=M15",
      ContentSelector: ".board-view-content"),
    new("uos", "서울시립대학교 창업지원단",
      "서울 동대문구", "https://startup.uos.ac.kr/cm/cm-1.php",
      "^javascript:view", DetailTemplate: "https://startup.uos.ac.kr/cm/cm-1.php?p_idx={0}&p_mode=view",
      ContentSelector: "#bo-cont"),
    new("kw", "광운대학교 창업지원단",
      "서울 노원구", "https://startup.kw.ac.kr/communication/notice.php",
      "BoardMode=view", ContentSelector: "#contentArea"),
    new("mju", "명지대학교 창업지원단",
      "서울 서대문구", "https://startup.mju.ac.kr/startup/3240/subview.do",
      "artclView", ContentSelector: ".artclView"),
    new("cnu", "충남대학교 창업지원단",
      "대전 유성구", "https://startup.cnu.ac.kr/startup/community/notice.do",
      "mode=view", ContentSelector: ".b-content-box"),
    new("kangwon", "강원대학교 창업지원단",
      "강원 춘천시", "https://startup.kangwon.ac.kr/Home/H60000/H60100/boardList",
      @"boardView\?board_key=\d+"),
    new("knu", "경북대학교 창업지원단",
      "대구 북구", "https://startup.knu.ac.kr/bbs/board.php?bo_table=noti2",
      "wr_id=\\d+"),
    new("postech", "포스텍 창업지원단",
      "경북 포항시", "https://startup.postech.ac.kr/bbs/board.php?bo_table=sub2_1",
      "wr_id=\\d+"),
    new("gnu", "경상국립대학교 창업지원단",
      "경남 진주시", "https://startup.gnu.ac.kr/bbs/board.php?bo_table=sub7_1",
      "wr_id=\\d+"),
  ];

  public UniversitySource(HttpClient http) => _http = http;

  public PolicySource Source => PolicySource.University;

  // ────────────────────────────────────────────────────────────
  // 목록
  // ────────────────────────────────────────────────────────────

  static readonly TimeSpan BoardGap = TimeSpan.FromMilliseconds(600);

  public async Task<List<PolicyRecord>> FetchOpenAsync(
      IReadOnlySet<string> known, IProgress<string>? progress, CancellationToken ct) {
    // id 유일성은 소스 단위라 여기서 처리한다(학교끼리는 중복 안 됨).
    var byId = new Dictionary<string, PolicyRecord>();
    // The flag is reset on every call, so it describes only the latest fetch.
    LastFetchComplete = true;
    var first = true;

    foreach (var board in Boards) {
      ct.ThrowIfCancellationRequested();
      // 보드 사이에 한 박자 — 한 번에 12곳에 쏘지 않는다.
      if (!first) await Task.Delay(BoardGap, ct);
      first = false;

      string html;
      try { html = await GetHtmlAsync(board.ListUrl, ct); }
      catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) {
        LastFetchComplete = false;   // 이 보드는 읽지 못했다
        progress?.Report($"{board.School}: {e.Message}");
        continue;
      }

      progress?.Report($"{board.School} 창업지원 사업공고");
      foreach (var p in ParseList(board, html, TimeProvider.System.GetLocalNow()))
        byId.TryAdd(p.ExternalId, p);
    }
    return byId.Values.ToList();
  }

  /// <summary>글 주소로 상세를 읽는다. 보드에 본문 선택자가 있으면 그것부터 쓴다.</summary>
  public async Task<PolicyDetail?> FetchDetailAsync(PolicyRecord policy, CancellationToken ct) {
    // The ":" after the board id keeps "yonsei" from matching ids that start with "yonsei-ext:".
    // With no match, the generic selectors alone are used.
    var board = Boards.FirstOrDefault(b => policy.ExternalId.StartsWith(b.Id + ":", StringComparison.Ordinal));
    return ParseDetail(await GetHtmlAsync(policy.Url, ct), policy.Url, board?.ContentSelector);
  }

  async Task<string> GetHtmlAsync(string url, CancellationToken ct) {
    using var res = await _http.GetAsync(url, ct);
    res.EnsureSuccessStatusCode();
    var bytes = await res.Content.ReadAsByteArrayAsync(ct);

    // 문자셋 — 헤더, 없으면 본문 앞부분, 그래도 모르면 UTF-8 순으로 판단한다.
    var charset = res.Content.Headers.ContentType?.CharSet?.Trim('"');
    if (charset is null) {
      // Without a header charset, only the first 2048 bytes are scanned for a meta charset. ASCII
      // decoding is enough because the charset name itself is ASCII.
      var m = CharsetRegex().Match(Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 2048)));
      charset = m.Success ? m.Groups[1].Value : "utf-8";
    }
    // Encoding.GetEncoding throws ArgumentException for an unknown name, and the text then falls
    // back to UTF-8.
    try { return Encodings.Get(charset).GetString(bytes); }
    catch (ArgumentException) { return Encoding.UTF8.GetString(bytes); }
  }

  /// <summary>
  /// 목록 파싱 — `URL 패턴`으로 게시물 링크를 고르고, 각 링크의 가장 가까운
  /// 행(tr/li/div)에서 날짜·마감일을 읽는다. 사이트마다 전용 파서를 두지 않고
  /// 이 구조적 방식을 기본으로 둔다.
  /// </summary>
  public static List<PolicyRecord> ParseList(UniversityBoard board, string html, DateTimeOffset now) {
    var doc = new HtmlParser().ParseDocument(html);
    var baseUri = new Uri(board.ListUrl);
    var link = new Regex(board.LinkPattern ?? DefaultLinkPattern, RegexOptions.IgnoreCase);
    var titleOk = board.TitleFilter is { } f ? new Regex(f, RegexOptions.IgnoreCase) : null;
    var nowMs = now.ToUnixTimeMilliseconds();

    var found = new Dictionary<string, PolicyRecord>();
    foreach (var a in doc.QuerySelectorAll("a[href]")) {
      var href = a.GetAttribute("href")!.Trim();
      if (!link.IsMatch(href)) continue;
      // After badges are stripped, titles shorter than six characters are skipped as menu or
      // paging links.
      if (CleanTitle(a.TextContent) is not { Length: >= 6 } title) continue;
      if (NoiseRegex().IsMatch(title)) continue;                // 이전/다음
      if (titleOk is not null && !titleOk.IsMatch(title)) continue;
      // This check runs before the row is read, so a closed mark in the title wins even when the
      // row shows a future deadline.
      if (ClosedTitleRegex().IsMatch(title)) continue;          // 이미 마감된 글 — 행의 마감일보다 글의 표식이 확실하다

      var row = RowOf(a, title);
      if (row is null) continue;   // 날짜가 한 줄 근처에 없으면 모집 공고가 아니다

      // The title is cut out of the row so a "~ 26.07.06" in the title is not read as the posting
      // date.
      var rowText = PolicyText.Clean(row.TextContent).Replace(title, " ");
      // 게시일은 마감일 문구를 지운 행에서 읽는다 — 마감일이 게시일로 잡히지 않게.
      var dateText = RowDeadlineRegex().Replace(rowText, " ");
      var postedAt = FirstDate(dateText, out _)
          ?? YearlessDate(dateText, now);   // "04.17" — cnu
      if (postedAt is not { } posted) continue;

      var url = PostUrl(href, board, baseUri);
      if (url is null) continue;

      var deadline = DeadlineOf(rowText, title, posted);
      // A record is kept if its deadline has not passed. With no deadline, it is kept only while
      // the post is at most MaxAge (60 days) old.
      if (PolicyText.IsPast(deadline, now) || (deadline is null && now - posted > MaxAge)) continue;

      // 같은 게시물번호가 다른 학교에서도 쓰이므로 앞에 보드 id 를 붙인다.
      var id = board.Id + ":" + PostId(href, url);
      // Only the first word of the board region, such as "서울", is passed as the hint.
      var region = PolicyRegions.Infer(title, board.Region.Split(' ')[0], board.School);
      found.TryAdd(id, new PolicyRecord {
        Key = PolicyRecord.MakeKey(PolicySource.University, id),
        Source = nameof(PolicySource.University),
        ExternalId = id,
        Title = title,
        Url = url,
        Category = "대학 창업지원",
        Agency = "대학",
        Organizer = board.School,
        // 추론한 지역이 시·군·구까지 있을 때만 그것을, 아니면 보드의 지역을 쓴다.
        Region = region is not null && region.Contains(' ') ? region : board.Region,
        Period = deadline is null ? null : $"~ {deadline}",
        EndsOn = deadline,
        PostedMs = posted.ToUnixTimeMilliseconds(),
        FetchedMs = nowMs,
        FirstSeenMs = nowMs,
      });
    }
    return found.Values.ToList();
  }

  static IElement? RowOf(IElement a, string title) {
    var node = a.ParentElement;
    // The search climbs at most six ancestors. It returns the first one whose text, with the title
    // removed, holds a date or a time.
    for (var depth = 0; node is not null && depth < 6; depth++, node = node.ParentElement) {
      if (node.TagName is "BODY" or "HTML") return null;
      var text = PolicyText.Clean(node.TextContent);
      // Past 1500 characters the ancestor spans many rows, and a date found there could belong to
      // another post.
      if (text.Length > 1500) return null;   // 행을 넘어 영역에 도달 — 날짜는 행 근처에 있다
      var s = text.Replace(title, " ");
      // 연도 없는 날짜나 시각만 있는 행(오늘 글)도 행으로 본다.
      if (FirstDate(s, out _) is not null || YearlessDateRegex().IsMatch(s) || TodayTimeRegex().IsMatch(s)) return node;
    }
    return null;
  }

  static string CleanTitle(string text) =>
    BadgeRegex().Replace(PolicyText.Clean(text), "").Trim();

  /// 글 주소 — href 째로이거나 JS 함수 인자로 조립한다.
  static string? PostUrl(string href, UniversityBoard board, Uri baseUri) {
    if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) {
      if (board.DetailTemplate is null) return null;
      var args = QuotedRegex().Matches(href).Select(m => m.Groups[1].Value).ToArray();
      if (args.Length == 0) return null;
      // Quoted JS arguments fill {0}, {1} and so on in order.
      return string.Format(CultureInfo.InvariantCulture, board.DetailTemplate, args.Cast<object>().ToArray());
    }
    // The href is HTML-decoded first so "&amp;" in a query string becomes "&". Schemes other than
    // http and https are dropped.
    return Uri.TryCreate(baseUri, WebUtility.HtmlDecode(href), out var uri)
        && uri.Scheme is "http" or "https" ? uri.ToString() : null;
  }

  /// 중복 제거용 글 id.
  static string PostId(string href, string url) {
    // The id comes from the first source that works: a known query parameter, then the first
    // quoted JS argument, then a trailing path number of two or more digits. Only if none match is
    // a hash used.
    if (IdParamRegex().Match(url) is { Success: true } m) return m.Groups[2].Value;
    if (QuotedRegex().Match(href) is { Success: true } args) return args.Groups[1].Value;
    if (TrailingNumberRegex().Match(new Uri(url).AbsolutePath) is { Success: true } tail) return tail.Groups[1].Value;
    // 숫자 id 가 없으면 주소 해시의 앞 12자리.
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..12].ToLowerInvariant();
  }

  /// <summary>본문의 첫 날짜 — 2015~2100년만(일련번호 방지).</summary>
  static DateTimeOffset? FirstDate(string text, out int at) {
    at = -1;
    foreach (Match m in DateRegex().Matches(text)) {
      var year = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
      // A two-digit year is taken as 20xx, so "26.07.06" becomes 2026. The 2015–2100 window then
      // skips serial numbers that happen to fit the pattern.
      if (year < 100) year += 2000;
      if (year is < 2015 or > 2100) continue;
      try {
        at = m.Index;
        return new DateTimeOffset(year,
          int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture),
          int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture), 0, 0, 0, PolicyText.Kst);
      } catch (ArgumentOutOfRangeException) { continue; }
    }
    return null;
  }

  /// <summary>년도 없는 "04.17"(cnu 는 mm-dd 로 쓴다) — 올해 날짜, 미래면 작년.</summary>
  static DateTimeOffset? YearlessDate(string text, DateTimeOffset now) {
    // "Today" is the KST date, not the server's local date.
    var today = now.ToOffset(PolicyText.Kst);
    if (YearlessDateRegex().Match(text) is { Success: true } m) {
      var month = int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
      var day = int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
      // The day is checked against this year's calendar, so "02.29" yields null in a non-leap
      // year.
      if (month is < 1 or > 12 || day is < 1 || day > DateTime.DaysInMonth(today.Year, month)) return null;
      var d = new DateTimeOffset(today.Year, month, day, 0, 0, 0, PolicyText.Kst);
      // A yearless date later than today belongs to last year. For example, "12.28" read on
      // 2025-01-05 becomes 2024-12-28.
      return d > today ? d.AddYears(-1) : d;   // 미래로 읽히면 작년 글
    }
    // A row showing only a time such as "14:53" is dated at today's midnight KST.
    return TodayTimeRegex().IsMatch(text) ? new DateTimeOffset(today.Year, today.Month, today.Day, 0, 0, 0, PolicyText.Kst) : null;
  }

  /// <summary>
  /// 마감일 — 행의 "마감일 26-07-06" 이나 제목의 "~ 26.07.06", "~07.31", "6.15(일)까지" 류.
  /// 마감일을 못 찾으면 null = 상시.
  /// </summary>
  public static string? DeadlineOf(string row, string title, DateTimeOffset posted) {
    if (RowDeadlineRegex().Match(row) is { Success: true } m && FirstDate(m.Groups[1].Value, out _) is { } d) return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    if (FullDeadlineRegex().Match(title) is { Success: true } t && FirstDate(t.Groups[1].Value, out _) is { } td) return td.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    // 연도 없는 월.일 마감("모집기간 26.07.08~07.31", "~6.15(일)까지")은 게시일의 연도를 붙인다.
    if (ShortDeadlineRegex().Match(title) is { Success: true } sh) {
      var mo = int.Parse(sh.Groups["m"].Value, CultureInfo.InvariantCulture);
      var dd = int.Parse(sh.Groups["d"].Value, CultureInfo.InvariantCulture);
      if (mo is < 1 or > 12 || dd is < 1 or > 31) return null;
      var p = posted.ToOffset(PolicyText.Kst);
      try {
        // A day past the month's end is clamped, so "~2.30" posted in 2025 gives 2025-02-28.
        var e = new DateOnly(p.Year, mo, Math.Min(dd, DateTime.DaysInMonth(p.Year, mo)));
        // A deadline earlier than the posting date moves to next year only when the post is from
        // October to December and the deadline month is January to March. For example, a post on
        // 2025-11-20 with "~1.15" gives 2026-01-15. Any other earlier date stays in the posting
        // year and is treated as past.
        if (e < DateOnly.FromDateTime(p.DateTime) && p.Month >= 10 && mo <= 3) e = e.AddYears(1);
        return e.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      } catch (ArgumentOutOfRangeException) { return null; }
    }
    return null;
  }

  // ────────────────────────────────────────────────────────────
  // 상세
  // ────────────────────────────────────────────────────────────

  /// 본문 칸 후보 — 앞에서부터 찾아 글자가 40자 이상인 첫 칸을 쓴다(같은 선택자가
  /// 여럿이면 글자 수가 가장 많은 것).
  static readonly string[] ContentSelectors = [
    "#bo_v_con", ".view_content", ".view-content", ".bbs_view", ".board_view", ".board-view", ".view_cont", ".view-con",
    ".board_content", ".board-content", ".bbs-view", ".artclView", ".fr-view", ".entry-content", ".post-content", ".gdlr-core-single-blog-content", "article", ".content",
  ];

  /// 상세 파싱 — AngleSharp 로 본문 칸을 찾아 PlainText 화.
  public static PolicyDetail ParseDetail(string html, string url, string? contentSelector = null) {
    var doc = new HtmlParser().ParseDocument(html);
    // Navigation, header and script text is removed first so it cannot win the longest-text
    // comparison below. The list is copied before the removals start.
    foreach (var junk in doc.QuerySelectorAll("script, style, nav, header, footer, noscript").ToList()) junk.Remove();

    IElement? body = null;
    // A board's own selector is tried ahead of the generic list.
    foreach (var sel in contentSelector is not null ? [contentSelector, .. ContentSelectors] : ContentSelectors) {
      var best = doc.QuerySelectorAll(sel).OrderByDescending(e => e.TextContent.Length).FirstOrDefault();
      if (best is not null && PolicyText.Clean(best.TextContent).Length >= 40) {
        body = best;
        break;
      }
    }

    var text = body is null ? null : TextUtil.PlainText(body);
    // The body is capped at 8000 characters, and "…" marks the cut.
    if (text is { Length: > 8000 }) text = text[..8000] + "…";

    var baseUri = new Uri(url);
    // Only links whose label ends like a file name count as attachments. JS links are excluded,
    // duplicates are removed by URL, and at most ten are kept.
    var attachments = doc.QuerySelectorAll("a[href]")
      .Select(a => (Label: PolicyText.Clean(a.TextContent), Href: a.GetAttribute("href") ?? ""))
      .Where(a => FileNameRegex().IsMatch(a.Label) && !a.Href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
      .Select(a => Uri.TryCreate(baseUri, WebUtility.HtmlDecode(a.Href), out var uri)
        ? new PolicyAttachment(SizeSuffixRegex().Replace(a.Label, "").Trim(), uri.ToString()) : null)
      .OfType<PolicyAttachment>().DistinctBy(a => a.Url).Take(10).ToList();

    return new PolicyDetail(text, attachments);
  }

  // ────────────────────────────────────────────────────────────
  // 정규식 — 소스 생성(컴파일 타임, IL2026 경고 없이 트리밍 대응)
  // ────────────────────────────────────────────────────────────

  [GeneratedRegex("(?<y>20\\d{2}|\\d{2})\\s*[.\\-/년]\\s*(?<m>\\d{1,2})\\s*[.\\-/월]\\s*(?<d>\\d{1,2})(?!\\d)")] private static partial Regex DateRegex();
  [GeneratedRegex("(?:마감일?|접수\\s*마감|신청\\s*마감|종료일?)\\s*[:：]?\\s*((?:20)?\\d{2}\\s*[.\\-/년]\\s*\\d{1,2}\\s*[.\\-/월]\\s*\\d{1,2})")] private static partial Regex RowDeadlineRegex();
  /// "04.17"·"05-01"(cnu 의 등록일 형식) — 월.일만 있으면 올해 날짜다.
  [GeneratedRegex("(?<![\\d.\\-])(?<m>\\d{2})[.\\-](?<d>\\d{2})(?![\\d.\\-])")] private static partial Regex YearlessDateRegex();
  /// "14:53" — 오늘 올라온 글.
  [GeneratedRegex("(?<![\\d:])([01]\\d|2[0-3]):[0-5]\\d(?![\\d:])")] private static partial Regex TodayTimeRegex();
  [GeneratedRegex("~\\s*((?:20)?\\d{2}\\s*[.\\-/]\\s*\\d{1,2}\\s*[.\\-/]\\s*\\d{1,2})")] private static partial Regex FullDeadlineRegex();
  [GeneratedRegex("~\\s*(?<m>\\d{1,2})\\s*[./월]\\s*(?<d>\\d{1,2})(?![\\d./])|(?<![\\d./])(?<m>\\d{1,2})\\s*[./월]\\s*(?<d>\\d{1,2})일?\\s*(\\([^)]{1,4}\\)\\s*)?(\\d{1,2}:\\d{2}\\s*)?까지")] private static partial Regex ShortDeadlineRegex();
  /// 이전/다음·페이지 번호 같은 링크 문구.
  [GeneratedRegex("^(이전|다음|처음|마지막|더보기|목록|\\d+|[<>«»‹›]+)$|^(공지사항|더 ?보기)")] private static partial Regex NoiseRegex();
  /// <summary>
  /// The pattern repeats, so several trailing badges are removed together, as in "제목 N 새글".
  /// </summary>
  [GeneratedRegex("(\\s*(NEW|N|새글|new|첨부파일|파일첨부))+$")] private static partial Regex BadgeRegex();
  [GeneratedRegex("['\"]([^'\"]*)['\"]")] private static partial Regex QuotedRegex();
  [GeneratedRegex("[?&](wr_id|articleNo|board_key|boardId|nttId|idx|seq|no|bno|uid|num)=(\\d+)", RegexOptions.IgnoreCase)] private static partial Regex IdParamRegex();
  [GeneratedRegex("/(\\d{2,})/?$")] private static partial Regex TrailingNumberRegex();
  [GeneratedRegex("\\.(hwp|hwpx|pdf|docx?|xlsx?|pptx?|zip)(\\s*\\(.*\\))?(\\s*\\[.*\\])?\\s*$", RegexOptions.IgnoreCase)] private static partial Regex FileNameRegex();
  [GeneratedRegex("(\\s*\\([^)]*(KB|MB|byte|[\\d.]\\s*[KMG])[^)]*\\))|(\\s*\\[[^\\]]*(KB|MB)\\])", RegexOptions.IgnoreCase)] private static partial Regex SizeSuffixRegex();
  /// 이미 마감된 글(제목에 못박은 경우 — cau 의 "모집 마감").
  [GeneratedRegex("모집\\s*마감|마감\\s*됨|\\[\\s*(마감|종료)\\s*\\]|\\(\\s*(마감|종료)\\s*\\)|접수\\s*마감|^\\s*(마감|종료)\\s")] private static partial Regex ClosedTitleRegex();
  [GeneratedRegex("charset=[\"']?([A-Za-z0-9_\\-]+)", RegexOptions.IgnoreCase)] private static partial Regex CharsetRegex();

  /// <summary>LinkPattern 이 없는 보드에서 게시물 링크를 고르는 기본 패턴.</summary>
  const string DefaultLinkPattern = @"wr_id=\d+|articleNo=\d+|board_key=\d+|boardId=\d+|nttId=\d+|[?&](idx|seq|no|bno|uid|num)=\d+|/view[./?]|/\d{2,}/?(\?|$)|artclView";
}

/// 코드 페이지 인코딩 — 사이트가 보내는 "ks_c_5601-1987" 은 euc-kr 로 읽는다.
internal static class Encodings {
  /// <summary>
  /// The code-pages provider must be registered before euc-kr can be resolved. The static
  /// constructor does this once, before the first Get.
  /// </summary>
  static Encodings() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
  public static Encoding Get(string name) => Encoding.GetEncoding(
    name.Equals("ks_c_5601-1987", StringComparison.OrdinalIgnoreCase) ? "euc-kr" : name);
}
