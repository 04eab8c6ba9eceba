using Solrenor.Contracts;

namespace Solrenor.Core.Applying;

/// <summary>One answer option of an applying form select.</summary>
public sealed record ApplyOption(string Value, string Label);

/// <summary>
/// One control of a live applying form.
/// </summary>
public sealed record ApplyControl(
    string Key,
    string Kind,
    string Label,
    bool Required,
    int? MaxLength = null,
    IReadOnlyList<ApplyOption>? Options = null,
    string? Hint = null);
