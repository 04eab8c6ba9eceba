using System.Text.Json;
using Dapper;
using Solrenor.Contracts;

namespace Solrenor.Core.Storage;

/// <summary>
/// Each draft is stored whole as JSON, one row per project key. The status and updated_ms columns
/// copy values out of that JSON.
/// </summary>
public sealed class DraftStore(Database db)
{
    public event Action<string>? Changed;

    public BidDraftDto? Get(string projectKey)
    {
        using var conn = db.Open();
        var json = conn.ExecuteScalar<string?>(
            "SELECT json FROM drafts WHERE project_key = @projectKey", new { projectKey });
        return json is null ? null : JsonSerializer.Deserialize(json, ContractsJson.Default.BidDraftDto);
    }

    public void Save(BidDraftDto draft)
    {
        using var conn = db.Open();
        // The upsert replaces an existing draft for the same project instead of failing on the
        // primary key.
        conn.Execute(
            """
            INSERT INTO drafts(project_key, json, status, updated_ms) VALUES (@key, @json, @status, @now)
            ON CONFLICT(project_key) DO UPDATE SET json = excluded.json, status = excluded.status, updated_ms = excluded.updated_ms
            """,
            new
            {
                key = draft.ProjectKey,
                json = JsonSerializer.Serialize(draft, ContractsJson.Default.BidDraftDto),
                status = draft.Status,
                now = draft.UpdatedAt.ToUnixTimeMilliseconds(),
            });
        // Changed fires after the write, on the caller's thread.
        Changed?.Invoke(draft.ProjectKey);
    }

    public void Delete(string projectKey)
    {
        using var conn = db.Open();
        conn.Execute("DELETE FROM drafts WHERE project_key = @projectKey", new { projectKey });
        // Changed fires even when no draft existed for the key.
        Changed?.Invoke(projectKey);
    }
}
