using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Sync;

/// <summary>동기화 한 번의 결과.</summary>
public sealed record SyncSummary(
    int Fetched, int Added, IReadOnlyList<string> Errors, DateTimeOffset FinishedAt, IReadOnlyList<ProjectRecord> NewMatches)
{
    public IReadOnlyList<string> Notices { get; init; } = [];
}

public sealed record SyncProgress(string Message, PlatformId? Platform = null);
