namespace Solrenor.Core.Models;

/// <summary>
/// One slice of the shared treemap (see Views/Cells/TreemapView.cs): a category, or —
/// when drilled in — a day within it. <see cref="Key"/> is tapping's stable identity,
/// independent of <see cref="Name"/>: for a drilled-in day the label is just a bare
/// day-of-month number which Rouge25's calendar and Domino's dated post groups both
/// legitimately produce (different months, same "24"), so the label alone can't tell
/// two days apart. null means "not tappable" — the only such case today is the
/// breadcrumb root segment ("전체"), which has no date of its own to drill into when
/// already at the top level.
/// </summary>
public sealed record TreemapGroup(
    string Name,
    int Count,
    IReadOnlyList<TreemapCell> Cells,
    string? Tone = null,
    string? Key = null);

/// <summary>
/// Same Key rule as TreemapGroup: null means not tappable, and Name alone may repeat (two days both
/// labelled "24"), so identity must come from Key.
/// </summary>
public sealed record TreemapCell(string Name, int Count, string? Key = null);
