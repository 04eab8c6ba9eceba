using Dapper;

namespace Solrenor.Core.Storage;

public sealed class ChatStore(Database db)
{
    public List<ChatMessage> All()
    {
        using var conn = db.Open();
        // Ordering by the AUTOINCREMENT id returns messages in insertion order, even when two
        // messages share the same millisecond timestamp.
        return conn.Query<(long Id, string Role, string Content, long CreatedMs)>(
                "SELECT id, role, content, created_ms FROM chat_messages ORDER BY id")
            .Select(r => new ChatMessage(r.Id, r.Role, r.Content,
                DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedMs)))
            .ToList();
    }

    public ChatMessage Add(string role, string content)
    {
        using var conn = db.Open();
        var now = DateTimeOffset.UtcNow;
        // last_insert_rowid() runs in the same command on the same connection, so it returns the
        // id of this insert.
        var id = conn.ExecuteScalar<long>(
            "INSERT INTO chat_messages(role, content, created_ms) VALUES (@role, @content, @now); SELECT last_insert_rowid();",
            new { role, content, now = now.ToUnixTimeMilliseconds() });
        // The returned timestamp keeps sub-millisecond precision, but a later All() reads back the
        // stored milliseconds only.
        return new ChatMessage(id, role, content, now);
    }

    public void Clear()
    {
        using var conn = db.Open();
        conn.Execute("DELETE FROM chat_messages");
    }
}
