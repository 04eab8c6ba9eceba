namespace Solrenor.Core.Storage;

/// <summary>
/// Role is free text, and no fixed set of values is enforced here.
/// </summary>
public sealed record ChatMessage(long Id, string Role, string Content, DateTimeOffset CreatedAt);
