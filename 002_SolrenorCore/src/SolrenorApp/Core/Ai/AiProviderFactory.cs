using Solrenor.Core.Models;

namespace Solrenor.Core.Ai;

/// <summary>설정에서 고른 AI를 만든다. 고른 것을 쓸 수 없으면 null.</summary>
public static class AiProviderFactory
{
    public static IAiProvider? Create(AppSettings settings)
    {
        switch (settings.AiProvider)
        {
            case AiProviderKind.ClaudeApiKey:
                var key = string.IsNullOrWhiteSpace(settings.AnthropicApiKey) ? EnvApiKey() : settings.AnthropicApiKey.Trim();
                return key is null ? null : new ClaudeApiProvider(key, settings.AiModel);
            case AiProviderKind.AgentCli:
                if (settings.AgentCli is not { } id || AgentClis.Find(id) is not { Usable: true } cli) return null;
                var exe = AgentClis.Locate(cli, settings.AgentCliPaths.GetValueOrDefault(id));
                if (exe is null) return null;
                // Claude Code는 CLI 목록에도 있지만 답을 받는 방법은 Claude Code 공급자의 것이다.
                return id == "claude"
                    ? new ClaudeCodeCliProvider(exe, settings.AgentCliModel)
                    : new AgentCliAiProvider(cli, exe, settings.AgentCliModel ?? "");
            default:
                var claude = AgentClis.Locate(AgentClis.Find("claude")!, settings.ClaudeCliPath);
                return claude is null ? null : new ClaudeCodeCliProvider(claude, settings.AiModel);
        }
    }

    /// <summary>환경 변수 ANTHROPIC_API_KEY. 비어 있으면 null.</summary>
    public static string? EnvApiKey() =>
        Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") is { Length: > 0 } key ? key.Trim() : null;
}
