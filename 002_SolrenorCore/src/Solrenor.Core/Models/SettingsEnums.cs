namespace Solrenor.Core.Models;

/// <summary>동기화 방식: 목록만 넘길지, 고른 스택으로 먼저 찾을지.</summary>
public enum SearchMode
{
    KeywordOnly,
    Stack,
}

/// <summary>원격 접속 터널 방식.</summary>
public enum TunnelMode
{
    Quick,
}

/// <summary>초안을 쓰는 AI.</summary>
public enum AiProviderKind
{
    ClaudeCodeCli,
    ClaudeApiKey,
    AgentCli,
}
