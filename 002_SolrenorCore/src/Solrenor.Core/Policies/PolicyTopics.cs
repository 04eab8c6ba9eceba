namespace Solrenor.Core.Policies;

/// <summary>
/// A subject people mean when they name a policy — 창업, 융자 — as opposed to the room it is
/// allowed to pay out in. A business that wants startup money is choosing between THESE
/// announcements, not between buildings: meeting rooms and laptops are not alternatives to a
/// startup programme, they are adjacent purchases, and ranking them together buries the
/// programmes behind a wall of spaces.
///
/// Words count as well as categories, because the announcements themselves are the evidence —
/// a notice called 창업 지원 is about startups whatever its category says, and the categories
/// disagree from one provider to the next.
/// </summary>
/// <param name="Key">Stored where the user picked it.</param>
/// <param name="Name">The chip's label — Korean, because these are Korean programmes.</param>
/// <param name="Categories">Category names that qualify on their own.</param>
/// <param name="Words">Title substrings that qualify regardless of category.</param>
/// <param name="Tip">What someone is choosing between when this is on.</param>
public sealed record PolicyTopic(string Key, string Name, string[] Categories,
    string[] Words, string Tip);

/// <summary>The fixed catalog, so a saved selection is meaningful on any machine.</summary>
public static class PolicyTopics
{
    /// <summary>
    /// Keys are what gets saved, so changing one orphans existing selections. The two 공간 categories
    /// differ only in the separator character, so both spellings from the providers match.
    /// </summary>
    public static IReadOnlyList<PolicyTopic> All { get; } =
    [
        new("startup", "창업", Categories: ["창업", "사업화"], Words: [
            "창업", "스타트업", "예비창업", "초기창업", "사업화"], Tip: "창업 · 사업화 지원"),
        new("space", "입주 · 공간", Categories: ["시설ㆍ공간ㆍ보육", "시설·공간·보육"], Words: [
            "입주", "보육센터", "창업보육", "지원센터 입주", "공간 지원", "사무공간", "사무실",
            "오피스", "코워킹", "공유오피스", "임대", "창업공간", "메이커스페이스"],
            Tip: "창업보육센터 · 지원센터 입주, 사무공간 · 임대 지원"),
        new("finance", "자금 · 융자", Categories: ["금융", "융자"], Words: [
            "융자", "보증", "대출", "자금", "이차보전", "투자", "펀드"], Tip: "정책자금 · 융자 · 보증 · 투자"),
        new("tech", "기술 · R&D", Categories: ["기술", "기술개발(R&D)"], Words: [
            "R&D", "기술개발", "연구개발", "기술사업화", "실증", "특허"], Tip: "기술개발 · 실증 · 특허"),
        new("people", "인력 · 고용", Categories: ["인력"], Words: [
            "채용", "고용", "일자리", "인건비", "인턴", "일경험", "근로"], Tip: "채용 · 인건비 · 일자리"),
        new("market", "판로 · 수출", Categories: ["수출", "내수", "글로벌"], Words: [
            "수출", "판로", "해외", "글로벌", "마케팅", "박람회", "전시회", "입점", "홍보"],
            Tip: "수출 · 판로 · 마케팅 · 해외진출"),
        new("coaching", "교육 · 컨설팅", Categories: ["멘토링ㆍ컨설팅ㆍ교육"], Words: [
            "컨설팅", "멘토링", "교육", "아카데미", "코칭", "진단"], Tip: "멘토링 · 컨설팅 · 교육"),
        new("event", "행사 · 공모", Categories: ["행사ㆍ네트워크"], Words: [
            "공모전", "경진대회", "데모데이", "행사", "네트워킹", "설명회"],
            Tip: "공모전 · 경진대회 · 데모데이 · 행사"),
    ];

    /// <summary>
    /// Ordinal and case-sensitive; an unknown key gives null.
    /// </summary>
    public static PolicyTopic? Find(string key) => All.FirstOrDefault(t => t.Key == key);

    /// <summary>Title or category carries one of the topic's evidence — category first,
    /// because the provider already did the reading and a program's own title only delivers
    /// sometimes.</summary>
    public static bool Matches(string key, string? title, string? category)
    {
        // A saved key that is no longer in the catalog matches nothing rather than everything.
        if (Find(key) is not { } topic) return false;
        // Substring match, so a provider category that merely contains the name still qualifies.
        // Ignoring case matters for Latin text such as "R&D".
        if (category is not null && topic.Categories.Any(c =>
                category.Contains(c, StringComparison.OrdinalIgnoreCase))) return true;
        // Also substring: "교육" matches any title containing it, including compounds.
        return title is not null && topic.Words.Any(w =>
            title.Contains(w, StringComparison.OrdinalIgnoreCase));
    }
}
