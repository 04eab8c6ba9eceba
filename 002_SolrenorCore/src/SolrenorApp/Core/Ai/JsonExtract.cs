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
        // '{'는 UTF-8에서도 한 바이트라 한 번 바꾼 바이트에서 자리를 찾는다.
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
