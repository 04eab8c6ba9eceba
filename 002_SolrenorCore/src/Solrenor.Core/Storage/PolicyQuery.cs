using Solrenor.Core.Policies;

namespace Solrenor.Core.Storage;

/// <summary>검색·필터 조건 — 모두 선택이며 비면 전체.</summary>
public sealed record PolicyQuery
{
    public string? Text { get; init; }
    public string? Topic { get; init; }
    /// <summary>청년정책 분류(일자리·교육·복지…) 하나로 거른다.</summary>
    public string? Genre { get; init; }
    /// <summary>청년 목록용: 청년정책은 분류 가운데 하나만 해당되면 드러낸다(청년 부문이라 같이 본다).</summary>
    public IReadOnlyCollection<string>? AnyGenres { get; init; }
    public IReadOnlyCollection<PolicySource>? Sources { get; init; }
    public string? Sido { get; init; }
    /// <summary>
    /// Only IncludeNationwide (true), Sort (Deadline) and Limit (200) default to something other
    /// than false, null or zero.
    /// </summary>
    public bool IncludeNationwide { get; init; } = true;
    public bool IncludeClosed { get; init; }
    public bool BookmarkedOnly { get; init; }
    public PolicySort Sort { get; init; } = PolicySort.Deadline;
    public int Offset { get; init; }
    public int Limit { get; init; } = 200;
}
