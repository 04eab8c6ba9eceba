using System.Collections.Generic;

namespace Solrenor.Contracts;

/// <summary>One selectable option (topics/genres/sources).</summary>
public sealed record ChoiceDto(string Key, string Name);

/// <summary>The policy choice lists plus the preference state the UI shows/edits.</summary>
public sealed record PolicyCatalogDto
{
    /// <summary>
    /// Each list starts empty, so a catalog built without setting one can be enumerated without a
    /// null check.
    /// </summary>
    public List<ChoiceDto> Topics { get; init; } = new();
    public List<ChoiceDto> Genres { get; init; } = new();
    public List<ChoiceDto> Sources { get; init; } = new();
    public List<string> Regions { get; init; } = new();
    public List<string> PreferredGenres { get; init; } = new();
    public string? MyLocation { get; init; }
    /// <summary>
    /// Stays null unless a sync time is supplied.
    /// </summary>
    public DateTimeOffset? LastSync { get; init; }
    public bool Syncing { get; init; }
}

/// <summary>Save the preferred genres.</summary>
public sealed record PreferredGenresRequest(List<string> Genres);
