using System.Text.Json;

namespace Solrenor.Core.Ai;

public sealed partial class AgentCliAiProvider
{
    /// <summary>codex <c>--json</c> 줄이 도구 사용(명령 실행·파일 변경·MCP·웹 검색 등)의 시작이면 그 종류, 아니면 null.</summary>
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
