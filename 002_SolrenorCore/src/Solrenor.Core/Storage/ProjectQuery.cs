/*
 * Carries the filters, sort and paging for a project list, plus the added and updated counts from
 * an upsert. Offset starts at 0, and Limit defaults to 50.
 */
using Solrenor.Contracts;

namespace Solrenor.Core.Storage;

/// <summary>공고 목록 조회 조건.</summary>
public sealed class ProjectQuery
{
    public string? Text { get; init; }
    public List<PlatformId>? Platforms { get; init; }
    public bool MatchedOnly { get; init; }
    public bool BookmarkedOnly { get; init; }
    public bool IncludeClosed { get; init; }
    public ProjectSort Sort { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; } = 50;
}

public sealed record UpsertResult(int Added, int Updated);
