/*
 * Reports one sync run's totals, errors, finish time, new matches and notices; SyncProgress
 * carries a message that can be tied to a platform.
 */
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sync;

/// <summary>The result of one sync run.</summary>
public sealed record SyncSummary(
    int Fetched, int Added, IReadOnlyList<string> Errors, DateTimeOffset FinishedAt, IReadOnlyList<ProjectRecord> NewMatches)
{
    public IReadOnlyList<string> Notices { get; init; } = [];
}

public sealed record SyncProgress(string Message, PlatformId? Platform = null);
