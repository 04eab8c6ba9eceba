using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>
/// Claude Messages API. The answer's shape is had by forcing one tool whose input is the schema.
/// </summary>
public sealed class ClaudeApiProvider(string apiKey, string? model, string baseAddress = ClaudeApiProvider.PublicBase) : IAiProvider
{
    public const string PublicBase = "https://api.anthropic.com";
    public const string DefaultModel = "claude-sonnet-4-5";
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(5) };

    private string Model => string.IsNullOrWhiteSpace(model) ? DefaultModel : model;

    public string Name => $"Claude API ({Model})";

    public async Task<JsonObject> CompleteJsonAsync(AiRequest request, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["model"] = Model,
            ["max_tokens"] = 8192,
            ["system"] = request.System,
            ["messages"] = new JsonArray(request.Messages
                .Select(m => (JsonNode?)new JsonObject { ["role"] = m.Role, ["content"] = m.Content }).ToArray()),
            ["tools"] = new JsonArray(new JsonObject
            {
                ["name"] = "answer",
                ["description"] = "답을 이 형식으로 낸다.",
                ["input_schema"] = request.Schema.DeepClone(),
            }),
            ["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = "answer" },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, baseAddress.TrimEnd('/') + "/v1/messages")
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        string text;
        try
        {
            using var res = await Shared.SendAsync(req, ct);
            text = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode)
                throw new AiUnavailableException($"Claude API 오류 ({(int)res.StatusCode}): {ErrorMessage(text)}");
        }
        catch (HttpRequestException ex) { throw new AiUnavailableException("Claude API에 닿지 못했습니다: " + ex.Message, ex); }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) { throw new AiUnavailableException("Claude API 응답 시간이 초과되었습니다.", ex); }

        try
        {
            var content = JsonNode.Parse(text)?["content"]?.AsArray() ?? [];
            if (content.FirstOrDefault(c => c?["type"]?.GetValue<string>() == "tool_use")?["input"] is JsonObject input)
                return (JsonObject)input.DeepClone();
            var said = string.Concat(content.Select(c => c?["text"]?.GetValue<string>()));
            return JsonExtract.FirstObject(said) ?? throw new AiUnavailableException("Claude API 응답에 답이 없습니다.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new AiUnavailableException("Claude API 응답을 해석하지 못했습니다.", ex);
        }
    }

    private static string ErrorMessage(string body)
    {
        try { return JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>() ?? body; }
        catch (JsonException) { return body; }
    }
}
