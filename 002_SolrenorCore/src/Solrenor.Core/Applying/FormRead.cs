namespace Solrenor.Core.Applying;

/// <summary>
/// Record equality compares Controls by reference, not by list contents.
/// </summary>
public sealed record FormRead(string State, IReadOnlyList<ApplyControl> Controls, bool Applied, string Text);
