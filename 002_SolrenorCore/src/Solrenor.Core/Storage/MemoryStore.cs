/*
 * Reads and writes rows of the memory table, which are identified by category plus key, and opens
 * a connection from Database for each call. Upsert overwrites the label, value, source and time of
 * an existing pair. Reads return the newest items first and break ties by key.
 */
using Dapper;
using Solrenor.Contracts;

namespace Solrenor.Core.Storage;

/// <summary>
/// 사용자에 대해 배운 값(memory). category: profile · workstyle · learned · history.
/// </summary>
public sealed class MemoryStore(Database db)
{
    /// <summary>
    /// Dapper fills the tuple in Query by position, so this column order must match the tuple's
    /// field order.
    /// </summary>
    private const string Select = "SELECT category, key, label, value, source, updated_ms FROM memory";

    /// <summary>최근에 바뀐 것부터.</summary>
    public List<MemoryItemDto> All() => Query($"{Select} ORDER BY updated_ms DESC, key", null);

    public List<MemoryItemDto> All(string category) =>
        Query($"{Select} WHERE category = @category ORDER BY updated_ms DESC, key", new { category });

    /// <summary>
    /// Each write stamps the current UTC milliseconds, which moves the item to the front of All.
    /// </summary>
    public void Upsert(string category, string key, string label, string value, string source = "user")
    {
        using var conn = db.Open();
        conn.Execute(
            """
            INSERT INTO memory(category, key, label, value, source, updated_ms) VALUES (@category, @key, @label, @value, @source, @now)
            ON CONFLICT(category, key) DO UPDATE SET label = excluded.label, value = excluded.value,
                source = excluded.source, updated_ms = excluded.updated_ms
            """,
            new { category, key, label, value, source, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>입찰 기록(history)은 최근 <paramref name="keep"/>개만 남긴다.</summary>
    public void TrimHistory(int keep)
    {
        using var conn = db.Open();
        // The subquery keeps the newest keep history keys and deletes every other history row. A
        // keep of 0 removes them all, and in SQLite a negative LIMIT means no limit, so nothing is
        // deleted.
        conn.Execute(
            """
            DELETE FROM memory WHERE category = 'history' AND key NOT IN
                (SELECT key FROM memory WHERE category = 'history' ORDER BY updated_ms DESC, key LIMIT @keep)
            """, new { keep });
    }

    private List<MemoryItemDto> Query(string sql, object? args)
    {
        using var conn = db.Open();
        // Stored milliseconds become a DateTimeOffset at offset zero.
        return conn.Query<(string Category, string Key, string Label, string Value, string Source, long UpdatedMs)>(sql, args)
            .Select(r => new MemoryItemDto(r.Category, r.Key, r.Label, r.Value, r.Source,
                DateTimeOffset.FromUnixTimeMilliseconds(r.UpdatedMs)))
            .ToList();
    }
}
