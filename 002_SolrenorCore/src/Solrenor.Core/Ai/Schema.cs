using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>Pieces of the JSON schema that describes an answer. Objects require all their properties and allow no others.</summary>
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
