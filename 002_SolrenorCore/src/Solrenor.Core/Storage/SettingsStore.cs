/*
 * Keeps AppSettings as a single JSON row under the key "app". Load returns fresh defaults when the
 * row is missing or holds JSON null, and Save replaces the row.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Solrenor.Core.Models;

namespace Solrenor.Core.Storage;

/// <summary><see cref="AppSettings"/>를 settings 테이블에 JSON 한 줄로 둔다. 저장된 것이 없으면 기본값.</summary>
public sealed class SettingsStore(Database db)
{
    private const string Key = "app";
    /// <summary>
    /// Enums are stored as names, so renaming a member makes saved settings that use the old name
    /// fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public AppSettings Load()
    {
        using var conn = db.Open();
        var json = conn.ExecuteScalar<string?>("SELECT value FROM settings WHERE key = @Key", new { Key });
        return json is null ? new AppSettings() : JsonSerializer.Deserialize<AppSettings>(json, Json) ?? new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        using var conn = db.Open();
        conn.Execute(
            "INSERT INTO settings(key, value) VALUES (@Key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            new { Key, value = JsonSerializer.Serialize(settings, Json) });
    }
}
