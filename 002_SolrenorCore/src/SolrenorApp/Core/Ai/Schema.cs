using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>답 형식을 적는 JSON 스키마 조각. 객체는 속성을 모두 필수로, 그 밖의 속성은 받지 않는다.</summary>
public static class Schema
{
    public static JsonObject Object(params (string Name, JsonObject Node)[] properties)
    {
        var props = new JsonObject();
        foreach (var (name, node) in properties) props[name] = node;
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["required"] = new JsonArray(properties.Select(p => (JsonNode?)JsonValue.Create(p.Name)).ToArray()),
            ["additionalProperties"] = false,
        };
    }

    public static JsonObject Array(JsonObject items) => new() { ["type"] = "array", ["items"] = items };

    public static JsonObject String(string? description = null) => Typed("string", description);

    public static JsonObject Boolean(string? description = null) => Typed("boolean", description);

    public static JsonObject Enum(IEnumerable<string> values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
    };

    private static JsonObject Typed(string type, string? description)
    {
        var node = new JsonObject { ["type"] = type };
        if (description is not null) node["description"] = description;
        return node;
    }
}
