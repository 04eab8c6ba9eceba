/*
 * Declares the records the remote JSON API sends and receives: a status snapshot, projects as list
 * entries, pages and detail views, bid drafts with their input fields, memory items, and a plain
 * ok/message reply. ProjectPageDto wraps a list of ProjectDto together with a Total, and
 * ProjectDetailDto adds a description and a draft, both of which may be null. SaveDraftRequest
 * carries only the field list, while BidDraftDto adds the project key, status, update time and
 * note. String and collection members default to empty values rather than null.
 */
namespace Solrenor.Contracts;

// 원격 JSON API가 주고받는 DTO.

public sealed record StatusDto
{
    public string MachineName { get; init; } = "";
    public DateTimeOffset? LastSync { get; init; }
    public bool Syncing { get; init; }
    public Dictionary<string, int> CountsByPlatform { get; init; } = new();
    public string[] SelectedStacks { get; init; } = [];
    public bool AiAvailable { get; init; }
    public string Version { get; init; } = "";
}

public sealed record ProjectDto
{
    public string Key { get; init; } = "";
    public PlatformId Platform { get; init; }
    public string ExternalId { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Summary { get; init; }
    public string Url { get; init; } = "";
    public string? SourceUrl { get; init; }
    public string? Budget { get; init; }
    public string? Duration { get; init; }
    public string? Deadline { get; init; }
    public string? Location { get; init; }
    public string? Category { get; init; }
    public string[] Skills { get; init; } = [];
    public DateTimeOffset? PostedAt { get; init; }
    public DateTimeOffset FetchedAt { get; init; }
    public double MatchScore { get; init; }
    public string[] MatchedStacks { get; init; } = [];
    public bool IsClosed { get; init; }
    public int? ApplicantCount { get; init; }
    public bool Bookmarked { get; init; }
    public bool HasDraft { get; init; }
}

/// <summary>
/// Total is carried apart from Items, so it can differ from Items.Count.
/// </summary>
public sealed record ProjectPageDto(List<ProjectDto> Items, int Total);

public sealed record ProjectDetailDto(ProjectDto Project, string? Description, BidDraftDto? Draft);

public sealed record OkDto(bool Ok, string? Message = null);

public sealed record SaveDraftRequest(List<BidFieldDto> Fields);

/// <summary>입찰 초안 한 벌.</summary>
public sealed record BidDraftDto
{
    public string ProjectKey { get; init; } = "";
    public List<BidFieldDto> Fields { get; init; } = [];
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>draft · ready · submitted.</summary>
    public string Status { get; init; } = "draft";
    public string? Note { get; init; }
}

/// <summary>초안의 입력칸 하나. 값이 비면 사용자가 채워야 한다.</summary>
public sealed record BidFieldDto
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string? Value { get; init; }
    public FieldSource Source { get; init; }
    public string? Hint { get; init; }
    public bool Multiline { get; init; }
    /// <summary>
    /// Computed on each read, so it is true for a null, empty or whitespace-only Value; for
    /// example, "  " still needs input.
    /// </summary>
    public bool NeedsInput => string.IsNullOrWhiteSpace(Value);
}

/// <summary>입력칸 값이 어디서 왔는가.</summary>
public enum FieldSource
{
    /// <summary>
    /// Empty is the first member, so it is the default value: a field created without Source
    /// reports Empty.
    /// </summary>
    Empty,
    Memory,
    Ai,
    Manual,
}

/// <summary>
/// MemoryStore builds this from one memory row, turning the stored Unix milliseconds into
/// UpdatedAt.
/// </summary>
public sealed record MemoryItemDto(string Category, string Key, string Label, string Value, string Source, DateTimeOffset UpdatedAt);
