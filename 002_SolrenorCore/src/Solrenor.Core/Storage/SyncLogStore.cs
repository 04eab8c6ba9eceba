/*
 * Records each sync run: Start inserts a row with the start time and returns its id. Finish must
 * later receive that id to fill in the end time, counts and error.
 */
using Dapper;

namespace Solrenor.Core.Storage;

/// <summary>소스별 동기화 실행 기록(sync_log).</summary>
public sealed class SyncLogStore(Database db)
{
    public long Start(string platform)
    {
        using var conn = db.Open();
        // The insert and last_insert_rowid run on one connection, so the id belongs to this row.
        return conn.ExecuteScalar<long>(
            "INSERT INTO sync_log(platform, started_ms) VALUES (@platform, @now); SELECT last_insert_rowid();",
            new { platform, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    public void Finish(long id, int fetched, int added, string? error)
    {
        using var conn = db.Open();
        conn.Execute(
            "UPDATE sync_log SET finished_ms = @now, fetched = @fetched, added = @added, error = @error WHERE id = @id",
            new { id, fetched, added, error, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>오류 없이 끝난 마지막 실행의 종료 시각.</summary>
    public DateTimeOffset? LastSuccess()
    {
        using var conn = db.Open();
        // Unfinished runs have a null finished_ms, which MAX skips; if no rows qualify, MAX
        // returns NULL and the method returns null.
        var ms = conn.ExecuteScalar<long?>("SELECT MAX(finished_ms) FROM sync_log WHERE error IS NULL");
        return ms is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms.Value);
    }
}
