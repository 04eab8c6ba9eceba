using System.Text.Json;

namespace Solrenor.Core.Ai;

public sealed partial class AgentCliAiProvider
{
    /// <summary>The kind of tool use (a command, a file change, MCP, a web search and so on) a codex <c>--json</c> line starts, or null when it starts none.</summary>
    internal static string? CodexToolUse(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var type) || type.GetString() is not ("item.started" or "item.completed")
                || !root.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("type", out var kind))
                return null;
            return kind.GetString() is { } name and not ("agent_message" or "reasoning" or "error") ? name : null;
        }
        catch (JsonException) { return null; }
    }
}
