using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>An AI that answers one question with one JSON object.</summary>
public interface IAiProvider
{
    string Name { get; }

    /// <exception cref="AiUnavailableException">The AI could not be reached, or its answer could not be read.</exception>
    Task<JsonObject> CompleteJsonAsync(AiRequest request, CancellationToken ct);
}

/// <param name="Schema">The JSON schema the answer must follow (<see cref="Ai.Schema"/>).</param>
public sealed record AiRequest(string System, IReadOnlyList<AiMessage> Messages, JsonObject Schema);

/// <param name="Role">user or assistant.</param>
public sealed record AiMessage(string Role, string Content);

public sealed class AiUnavailableException(string message, Exception? inner = null) : Exception(message, inner);
