using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>Takes a JSON object out of a model's text, skipping any prose or code fences around it.</summary>
public static class JsonExtract
{
    /// <summary>The first complete JSON object in the text, or null when there is none.</summary>
    public static JsonObject? FirstObject(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // '{' is one byte in UTF-8 too, so its positions are found in bytes encoded once.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        for (var start = 0; start < bytes.Length; start++)
        {
            if (bytes[start] != (byte)'{') continue;
            var reader = new Utf8JsonReader(bytes.AsSpan(start),
                new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            try
            {
                if (JsonNode.Parse(ref reader) is JsonObject obj) return obj;
            }
            catch (JsonException) { }
        }
        return null;
    }
}
