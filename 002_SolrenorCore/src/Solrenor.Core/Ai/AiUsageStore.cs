using Dapper;
using Solrenor.Core.Storage;
using System.Text.Json;

namespace Solrenor.Core.Ai;

/// <summary>
/// Per-day counters of AI use, kept as one JSON value in the settings table.
/// </summary>
public sealed class AiUsageStore(Database db)
{
    public const string Calls = "ai";
    public const string AutoPrepare = "auto_prepare";
    private const string Key = "ai_usage";

    private readonly Lock _gate = new();

    internal Func<DateTime> Clock { get; set; } = () => DateTime.Today;

    public int Today(string kind)
    {
        lock (_gate)
            return Read().Counts.GetValueOrDefault(kind);
    }

    public bool TryUse(string kind, int limit)
    {
        lock (_gate)
        {
            // The read, check and write share one lock, so two callers of this instance can't both
            // take the last slot.
            var day = Read();
            int used = day.Counts.GetValueOrDefault(kind);
            // A limit of zero or less always refuses.
            if (used >= limit) return false;
            day.Counts[kind] = used + 1;
            using var connection = db.Open();
            connection.Execute(
                "INSERT INTO settings(key, value) VALUES (@Key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                new { Key, value = JsonSerializer.Serialize(day) });
            return true;
        }
    }

    private Day Read()
    {
        string today = Clock().ToString("yyyy-MM-dd");
        using var connection = db.Open();
        var json = connection.ExecuteScalar<string>("SELECT value FROM settings WHERE key = @Key", new { Key });
        Day? day = null;
        try
        {
            if (json != null) day = JsonSerializer.Deserialize<Day>(json);
        }
        catch (JsonException) { }
        // Missing or unreadable data, or another day's data, starts today at zero counts. The old
        // day is replaced on the next write.
        return day != null && day.Date == today ? day : new Day { Date = today };
    }

    private sealed class Day
    {
        public string Date { get; set; } = "";
        public Dictionary<string, int> Counts { get; set; } = new();
    }
}
