using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>모델의 글에서 JSON 객체를 꺼낸다 — 앞뒤의 설명이나 코드 블록 표시는 건너뛴다.</summary>
public static class JsonExtract
{
    /// <summary>글 안의 처음으로 온전한 JSON 객체. 없으면 null.</summary>
    public static JsonObject? FirstObject(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        for (var start = text.IndexOf('{'); start >= 0; start = text.IndexOf('{', start + 1))
        {
            var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(text[start..]),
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
