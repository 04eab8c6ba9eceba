using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Solrenor.Core.Models;

namespace Solrenor.Core.Policies;

/// <summary>
/// 공고를 묶는 분야. 제목·분류에 한 번, 또는 본문에 두 번 이상 Terms의 말이 나오면 그 분야다.
/// </summary>
public sealed record PolicyGenre(string Key, string Name, string[] Terms);

/// <summary>
/// Genre lists and their match rules. Each genre's regex is built once and cached by key.
/// </summary>
public static class PolicyGenres
{
    /// <summary>작업 분야의 말(WorkTopics)에 덧붙일 말을 이어 붙인다.</summary>
    private static string[] Work(string key, params string[] extra) =>
        [.. (WorkTopics.Find(key)?.Terms ?? []), .. extra];

    /// <summary>
    /// Keys compare case-sensitively, and the first genre with the key wins.
    /// </summary>
    public static PolicyGenre? Find(string key) => All.FirstOrDefault(g => g.Key == key);

    public static IReadOnlyList<PolicyGenre> All { get; } =
    [
        new("web", "웹", Work("web", ["플랫폼", "온라인 서비스"])),
        new("app", "앱", Work("app")),
        new("ai", "AI", Work("ai", ["에이아이", "AX", "초거대"])),
        new("data", "데이터", Work("data", ["데이터"])),
        new("cloud", "클라우드 · SW", Work("cloud", ["SaaS", "소프트웨어", "SW", "정보통신", "ICT", "디지털 전환", "DX"])),
        new("security", "보안", Work("security", ["사이버"])),
        new("embedded", "IoT · 반도체", Work("embedded", ["반도체", "팹리스", "시스템반도체", "전자부품"])),
        new("robot", "로봇 · 드론", Work("robot")),
        new("game", "게임 · XR", Work("game", ["실감", "가상현실", "증강현실", "e스포츠", "이스포츠", "인디게임"])),
        new("factory", "스마트공장 · 제조", Work("factory", ["제조", "소부장", "뿌리산업", "생산공정", "제조혁신"])),

        new("content", "영상 · 방송", ["영상", "방송", "OTT", "유튜브", "숏폼", "드라마", "영화", "다큐", "1인 크리에이터", "크리에이터", "미디어"]),
        new("music", "음악 · 공연", ["음악", "대중음악", "뮤지션", "K-POP", "케이팝", "공연", "콘서트", "쇼케이스"]),
        new("story", "웹툰 · 애니 · 캐릭터", ["웹툰", "만화", "애니메이션", "캐릭터", "웹소설", "스토리", "출판"]),
        new("design", "디자인 · 패션", ["디자인", "패션", "의류", "공예", "브랜딩"]),

        new("bio", "바이오 · 헬스", ["바이오", "헬스케어", "의료", "의료기기", "제약", "디지털헬스", "화장품", "뷰티"]),
        new("green", "에너지 · 환경", ["에너지", "탄소", "기후테크", "친환경", "수소", "재생에너지", "ESG", "순환경제", "그린"]),
        new("mobility", "모빌리티", ["모빌리티", "자동차", "전기차", "자율주행", "UAM", "물류"]),
        new("food", "농식품 · 관광", ["농업", "농식품", "식품", "푸드", "수산", "스마트팜", "관광", "MICE", "마이스"]),
        new("edu", "교육", Work("edu", ["아카데미", "부트캠프", "교육생", "수강생", "교육과정"])),
    ];

    // 분야마다 한 번만 짓는 검사식.
    private static readonly ConcurrentDictionary<string, Regex?> Patterns = new();

    // 분야의 말을 하나로 묶은 검사식 — 대소문자를 나누지 않는다.
    private static Regex? Pattern(string key) => Patterns.GetOrAdd(key, k =>
    {
        PolicyGenre? g = Find(k);
        // An unknown key caches null, so later calls return false at once. Distinct drops terms
        // listed twice, such as one from Work and the same one in extra.
        return g is null ? null
            : new Regex(string.Join("|", g.Terms.Distinct().Select(Term)),
                        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    });

    // 말 사이의 빈칸은 있어도 없어도 맞는다. 영문·숫자만의 말은 앞뒤가 다른 영문·숫자에
    // 달라붙지 않은 때만 맞는다.
    private static string Term(string term)
    {
        // Each space-separated piece is escaped and joined by \s*, so "1인 크리에이터" also matches
        // "1인크리에이터".
        string body = string.Join(@"\s*", term.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                              .Select(Regex.Escape));
        // IgnoreCase makes [a-z0-9] cover capitals too, so "AI" does not match inside "EMAIL".
        // Non-ASCII terms get no such guard and match inside longer words.
        return term.All(c => c < 128) ? $"(?<![a-z0-9]){body}(?![a-z0-9])" : body;
    }

    // 제목이나 분류에 한 번, 또는 본문에 두 번 이상 나오면 맞는다.
    public static bool Matches(string key, string title, string category, string? description)
    {
        // A key with surrounding spaces, such as " ai", finds no genre and never matches.
        if (Pattern(key) is not { } pattern) return false;
        if (new[] { title, category }.Any(t => !string.IsNullOrEmpty(t) && pattern.IsMatch(t))) return true;
        // Two hits may be the same term twice or two different terms.
        return !string.IsNullOrEmpty(description) && pattern.Matches(description).Count >= 2;
    }

    // 쉼표로 나뉜 분야 중 하나라도 맞으면 맞는다.
    public static bool MatchesAny(string keys, string title, string category, string? description) =>
        keys.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(k => Matches(k, title, category, description));

    // 공고가 맞는 분야들.
    public static IEnumerable<PolicyGenre> Of(PolicyRecord p) =>
        All.Where(g => Matches(g.Key, p.Title, p.Category, p.Description));
}
