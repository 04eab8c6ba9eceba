using Solrenor.Core.Sources;

namespace Solrenor.Core.Policies;

/// <summary>
/// Outcome of one sync run, with errors kept as plain strings.
/// </summary>
public sealed record PolicySyncSummary(int Fetched, int Added, IReadOnlyList<string> Errors, DateTimeOffset FinishedAt);

/// <summary>상세 1건.</summary>
public sealed record PolicyDetailResult(string? Description, IReadOnlyList<PolicyFile> Files);
