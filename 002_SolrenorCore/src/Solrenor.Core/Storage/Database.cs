using Dapper;
using Microsoft.Data.Sqlite;

namespace Solrenor.Core.Storage;

/// Thin wrapper over a single SQLite file. Connections are short-lived; callers
/// open a connection per operation so blocking work never holds a shared one.
public sealed class Database
{
    /// <summary>
    /// Entry i upgrades user_version i to i+1. Applied entries are skipped by position, so only
    /// ever append; editing or reordering one never reaches existing files.
    /// </summary>
    private static readonly string[] Migrations =
    [
        // 1: initial schema
        """
        CREATE TABLE projects (
            key TEXT PRIMARY KEY,
            platform TEXT NOT NULL,
            external_id TEXT NOT NULL,
            title TEXT NOT NULL,
            summary TEXT,
            description TEXT,
            url TEXT NOT NULL,
            source_url TEXT,
            budget TEXT,
            budget_value INTEGER,
            duration TEXT,
            deadline TEXT,
            location TEXT,
            category TEXT,
            skills_json TEXT NOT NULL DEFAULT '[]',
            posted_ms INTEGER,
            fetched_ms INTEGER NOT NULL,
            first_seen_ms INTEGER NOT NULL,
            is_closed INTEGER NOT NULL DEFAULT 0,
            applicant_count INTEGER,
            bookmarked INTEGER NOT NULL DEFAULT 0,
            hidden INTEGER NOT NULL DEFAULT 0,
            match_score REAL NOT NULL DEFAULT 0,
            matched_json TEXT NOT NULL DEFAULT '[]'
        );
        CREATE INDEX ix_projects_platform ON projects(platform);
        CREATE INDEX ix_projects_match ON projects(match_score DESC, posted_ms DESC);
        CREATE INDEX ix_projects_posted ON projects(posted_ms DESC);

        CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);

        CREATE TABLE memory (
            category TEXT NOT NULL,
            key TEXT NOT NULL,
            label TEXT NOT NULL,
            value TEXT NOT NULL,
            source TEXT NOT NULL DEFAULT 'user',
            updated_ms INTEGER NOT NULL,
            PRIMARY KEY (category, key)
        );

        CREATE TABLE drafts (
            project_key TEXT PRIMARY KEY,
            json TEXT NOT NULL,
            status TEXT NOT NULL DEFAULT 'draft',
            updated_ms INTEGER NOT NULL
        );

        CREATE TABLE chat_messages (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            role TEXT NOT NULL,
            content TEXT NOT NULL,
            created_ms INTEGER NOT NULL
        );

        CREATE TABLE sync_log (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            platform TEXT NOT NULL,
            started_ms INTEGER NOT NULL,
            finished_ms INTEGER,
            fetched INTEGER NOT NULL DEFAULT 0,
            added INTEGER NOT NULL DEFAULT 0,
            error TEXT
        );
        """,
        // 2: cached address geocodes
        """
        CREATE TABLE geocode (
            query TEXT PRIMARY KEY,
            lat REAL,
            lon REAL,
            precision TEXT,
            label TEXT,
            updated_ms INTEGER NOT NULL
        );
        """,
    ];

    static Database()
    {
        // Dapper maps snake_case columns such as created_ms onto members like CreatedMs. This is
        // set once per process, before any Database can run a query.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
    }

    public Database(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
        };
        ConnectionString = builder.ToString();
        // Migrating in the constructor means every store gets an up-to-date schema from the first
        // Open().
        Migrate();
    }

    public string ConnectionString { get; }

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        // busy_timeout and foreign_keys are per-connection settings, so every new connection must
        // set them again. busy_timeout makes a locked write wait up to 5000 ms before failing.
        conn.Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;");
        return conn;
    }

    private void Migrate()
    {
        using var conn = Open();
        // All pending migrations and their user_version bumps commit together. If one fails, the
        // file stays at its old version and the next start retries from there.
        using var tx = conn.BeginTransaction();
        // A brand-new file reports 0, so every migration runs.
        var version = (int)conn.ExecuteScalar<long>("PRAGMA user_version;", transaction: tx);
        for (; version < Migrations.Length; version++)
        {
            conn.Execute(Migrations[version], transaction: tx);
            // Example: after Migrations[0] runs, user_version becomes 1, so the next start begins
            // at Migrations[1].
            conn.Execute($"PRAGMA user_version = {version + 1};", transaction: tx);
        }
        tx.Commit();
    }
}
