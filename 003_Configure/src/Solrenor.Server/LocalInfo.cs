namespace Solrenor.Server;

/// <summary>
/// Value equality: two instances are equal when Url and Token match.
/// </summary>
public sealed record LocalInfo(string Url, string Token);
