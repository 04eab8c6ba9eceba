namespace Solrenor.Core.Ai;

/// <summary>
/// 글을 짓는 데 빌려 쓸 CLI 도구의 정보표.
/// </summary>
public sealed record AgentCliDef(string Id, string Name, string Command, bool Usable, string? Note = null);
