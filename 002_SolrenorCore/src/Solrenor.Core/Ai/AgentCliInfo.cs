namespace Solrenor.Core.Ai;

/// <summary>
/// "이 컴퓨터에 깔렸는가 / 어디에 깔렸는가 / 버전은 무엇인가"를 담는 것.
/// </summary>
public sealed record AgentCliInfo(AgentCliDef Def, string? Path, string? Version)
{
    /// <summary>
    /// Installed depends only on Path; Version may be null even when installed.
    /// </summary>
    public bool Installed => Path != null;
}
