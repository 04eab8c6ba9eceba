using Solrenor.Core.Models;

namespace Solrenor.Core.Ai;

/// <summary>Makes the AI chosen in the settings, or null when the chosen one can't be used.</summary>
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
                // Claude Code is in the CLI list too, but its answers are had the Claude Code provider's way.
                return id == "claude"
                    ? new ClaudeCodeCliProvider(exe, settings.AgentCliModel)
                    : new AgentCliAiProvider(cli, exe, settings.AgentCliModel ?? "");
            default:
                var claude = AgentClis.Locate(AgentClis.Find("claude")!, settings.ClaudeCliPath);
                return claude is null ? null : new ClaudeCodeCliProvider(claude, settings.AiModel);
        }
    }

    /// <summary>The ANTHROPIC_API_KEY environment variable, or null when it is empty.</summary>
    public static string? EnvApiKey() =>
        Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") is { Length: > 0 } key ? key.Trim() : null;
}
