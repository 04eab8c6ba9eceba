namespace Solrenor.Contracts;

/// <summary>
/// Required members must be set in the initializer, or construction won't compile.
/// </summary>
public sealed record PolicyDto
{
    public required string Key { get; init; }
    public required string Source { get; init; }
    public required string SourceName { get; init; }
    public required string Title { get; init; }
    public required string Url { get; init; }
    public string? Category { get; init; }
    public string? Agency { get; init; }
    public string? Organizer { get; init; }
    public string? Region { get; init; }
    public string? Period { get; init; }
    public string? EndsOn { get; init; }
    public int? DaysLeft { get; init; }
    public bool IsClosed { get; init; }
    public bool Bookmarked { get; init; }
    public DateTimeOffset? PostedAt { get; init; }
    /// <summary>
    /// Defaults to empty, not null, when no genres are set.
    /// </summary>
    public string[] Genres { get; init; } = [];
    public double? DistanceKm { get; init; }
    public double? Lat { get; init; }
    public double? Lon { get; init; }
    public string? Place { get; init; }
    public bool PlaceIsAddress { get; init; }
    public string? Sido { get; init; }
    public string? SidoShort { get; init; }
    public string? City { get; init; }
}

public sealed record PolicyPageDto(List<PolicyDto> Items, int Total, string? Note = null);

/// <summary>
/// Size is nullable, so an unknown size stays apart from zero bytes.
/// </summary>
public sealed record PolicyFileDto(int Index, string Name, long? Size, bool Downloaded, bool HasText, string Url);

public sealed record PolicyDetailDto(PolicyDto Policy, string? Description)
{
    /// <summary>
    /// Starts empty when no files are given.
    /// </summary>
    public List<PolicyFileDto> Files { get; init; } = [];
    public string? FilesText { get; init; }
}
