using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>질문 하나에 JSON 객체 하나로 답하는 AI.</summary>
public interface IAiProvider
{
    string Name { get; }

    /// <exception cref="AiUnavailableException">AI에 닿지 못했거나 답을 읽지 못했다.</exception>
    Task<JsonObject> CompleteJsonAsync(AiRequest request, CancellationToken ct);
}

/// <param name="Schema">답이 따라야 할 JSON 스키마(<see cref="Ai.Schema"/>).</param>
public sealed record AiRequest(string System, IReadOnlyList<AiMessage> Messages, JsonObject Schema);

/// <param name="Role">user 또는 assistant.</param>
public sealed record AiMessage(string Role, string Content);

public sealed class AiUnavailableException(string message, Exception? inner = null) : Exception(message, inner);
