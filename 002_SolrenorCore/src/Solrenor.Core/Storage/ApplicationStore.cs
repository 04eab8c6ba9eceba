using System.Text.Json;
using Dapper;
using Solrenor.Core.Applying;

namespace Solrenor.Core.Storage;

/// <summary>
/// Stores each application record as JSON, one row per project, and reports every change.
/// </summary>
public sealed class ApplicationStore(Database db)
{
    /// <summary>
    /// Raised with the project key after every Save and Delete, while the connection is still open.
    /// Delete raises it even when no row matched.
    /// </summary>
    public event Action<string>? Changed;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ApplicationRecord? Get(string projectKey)
    {
        using var c = db.Open();
        var json = c.ExecuteScalar<string>("SELECT json FROM applications WHERE project_key = @projectKey",
            new { projectKey });
        // Null both when no row exists and when the stored JSON cannot be read.
        return json is null ? null : Read(json);
    }

    public List<ApplicationRecord> All()
    {
        using var c = db.Open();
        // Rows whose JSON cannot be read are dropped rather than returned as null.
        return c.Query<string>("SELECT json FROM applications ORDER BY updated_ms DESC")
            .Select(Read).OfType<ApplicationRecord>().ToList();
    }

    public void Save(ApplicationRecord application)
    {
        using var c = db.Open();
        // Upsert on project_key. Status, automatic and the two times are copied out of the JSON so
        // that queries such as AutomaticSince can filter without parsing it.
        c.Execute("""
            INSERT INTO applications(project_key, json, status, automatic, submitted_ms, updated_ms)
            VALUES (@key, @json, @status, @automatic, @submitted, @updated)
            ON CONFLICT(project_key) DO UPDATE SET json = excluded.json, status = excluded.status, automatic = excluded.automatic,
                submitted_ms = excluded.submitted_ms, updated_ms = excluded.updated_ms
            """, new
            {
                key = application.ProjectKey,
                json = JsonSerializer.Serialize(application, Json),
                status = application.Status.ToString(),
                automatic = application.Automatic ? 1 : 0,
                submitted = application.SubmittedAt?.ToUnixTimeMilliseconds(),
                updated = application.UpdatedAt.ToUnixTimeMilliseconds(),
            });
        Changed?.Invoke(application.ProjectKey);
    }

    public void Delete(string projectKey)
    {
        using var c = db.Open();
        c.Execute("DELETE FROM applications WHERE project_key = @projectKey", new { projectKey });
        Changed?.Invoke(projectKey);
    }

    /// Counts the applications submitted automatically since the given time.
    public int AutomaticSince(DateTimeOffset since)
    {
        using var c = db.Open();
        return c.ExecuteScalar<int>("SELECT COUNT(*) FROM applications WHERE automatic = 1 AND submitted_ms >= @since",
            new { since = since.ToUnixTimeMilliseconds() });
    }

    private static ApplicationRecord? Read(string json)
    {
        try { return JsonSerializer.Deserialize<ApplicationRecord>(json, Json); }
        catch (JsonException e)
        {
            Log.Warn($"application could not be read: {e.Message}");
            return null;
        }
    }
}
