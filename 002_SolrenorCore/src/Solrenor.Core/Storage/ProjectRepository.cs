using Dapper;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Storage;

/// <summary>공고 캐시 저장소.</summary>
public sealed class ProjectRepository
{
    private readonly Database _db;
    /// <summary>
    /// Every query that uses this list must alias projects as p. has_draft is computed on each
    /// read, not stored.
    /// </summary>
    private const string SelectColumns = "p.*, EXISTS(SELECT 1 FROM drafts d WHERE d.project_key = p.key) AS has_draft";

    public ProjectRepository(Database db) => _db = db;

    public UpsertResult Upsert(IEnumerable<ProjectRecord> projects)
    {
        using var conn = _db.Open();
        // One transaction for the whole batch: either every record is written or none is. A key
        // repeated in the input sees its own earlier insert and counts as an update.
        using var tx = conn.BeginTransaction();
        int inserted = 0, updated = 0;
        foreach (var p in projects)
        {
            var exists = conn.ExecuteScalar<long>("SELECT COUNT(1) FROM projects WHERE key = @Key", new { p.Key }, tx) > 0;
            // The update leaves bookmarked, hidden, first_seen_ms, platform and external_id
            // untouched, so user flags and the first-seen time survive a resync.
            if (exists)
            {
                // 상세로만 채우는 필드(summary/source_url/description)는 비워서 덮어쓰지 않는다.
                conn.Execute("""
                    UPDATE projects SET
                        title = @Title, summary = COALESCE(@Summary, summary), url = @Url,
                        source_url = COALESCE(@SourceUrl, source_url),
                        description = COALESCE(@Description, description),
                        budget = @Budget, budget_value = @BudgetValue, duration = @Duration, deadline = @Deadline,
                        location = @Location, category = @Category, skills_json = @SkillsJson,
                        posted_ms = COALESCE(@PostedMs, posted_ms), fetched_ms = @FetchedMs,
                        is_closed = @IsClosed, applicant_count = @ApplicantCount,
                        match_score = @MatchScore, matched_json = @MatchedJson
                    WHERE key = @Key
                    """, p, tx);
                updated++;
            }
            else
            {
                conn.Execute("""
                    INSERT INTO projects (key, platform, external_id, title, summary, description, url, source_url,
                        budget, budget_value, duration, deadline, location, category, skills_json, posted_ms,
                        fetched_ms, first_seen_ms, is_closed, applicant_count, bookmarked, hidden, match_score, matched_json)
                    VALUES (@Key, @Platform, @ExternalId, @Title, @Summary, @Description, @Url, @SourceUrl,
                        @Budget, @BudgetValue, @Duration, @Deadline, @Location, @Category, @SkillsJson, @PostedMs,
                        @FetchedMs, @FirstSeenMs, @IsClosed, @ApplicantCount, 0, 0, @MatchScore, @MatchedJson)
                    """, p, tx);
                inserted++;
            }
        }

        tx.Commit();
        return new UpsertResult(inserted, updated);
    }

    /// <summary>이번 동기화에 잡히지 않은 공고를 마감 처리한다.</summary>
    public int CloseUnlisted(PlatformId platform, long syncStartedMs)
    {
        using var conn = _db.Open();
        // Rows written by this sync's Upsert have fetched_ms at or after syncStartedMs, so only
        // rows missing from this sync are closed. Call it after that Upsert, with the same clock.
        return conn.Execute("UPDATE projects SET is_closed = 1 WHERE platform = @platform AND is_closed = 0 AND fetched_ms < @syncStartedMs",
            new { platform = platform.ToString(), syncStartedMs });
    }

    /// <summary>마감일이 지났거나, 7일 넘게 보이지 않고 30일 넘게 지난 공고를 마감 처리한다.</summary>
    public int ExpireStale(PlatformId platform, DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.Now;
        var today = at.ToString("yyyy-MM-dd");
        using var conn = _db.Open();
        // The deadline branch matches only text of the form '마감 yyyy-MM-dd…'. substr from
        // character 4 skips the two-character prefix and the space. Same-format date strings
        // compare in date order, so a deadline of today stays open. The other branch needs both:
        // unseen for 7 days and posted, or first seen, over 30 days ago.
        return conn.Execute("""
            UPDATE projects SET is_closed = 1
            WHERE platform = @platform AND is_closed = 0 AND (
                (deadline GLOB '마감 [0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]*' AND substr(deadline, 4, 10) < @today)
                OR (fetched_ms < @unseenMs AND COALESCE(posted_ms, first_seen_ms) < @oldMs))
            """, new { platform = platform.ToString(), today, unseenMs = at.AddDays(-7).ToUnixTimeMilliseconds(), oldMs = at.AddDays(-30).ToUnixTimeMilliseconds() });
    }

    public (List<ProjectRecord> Items, int Total) Query(ProjectQuery q)
    {
        // Only fixed fragments go into the SQL text. Search terms reach it only through numbered
        // parameters.
        var where = new System.Text.StringBuilder("WHERE p.hidden = 0");
        var args = new DynamicParameters();
        if (!q.IncludeClosed)
            where.Append(" AND p.is_closed = 0");
        if (q.MatchedOnly)
            where.Append(" AND p.match_score > 0");
        if (q.BookmarkedOnly)
            where.Append(" AND p.bookmarked = 1");
        if (q.Platforms is {Count: > 0} platforms)
        {
            // 배열로 넘기면 Dapper가 IN @Platforms를 개수만큼 펼친다.
            where.Append(" AND p.platform IN @Platforms");
            args.Add("Platforms", platforms.Select(id => id.ToString()).ToArray());
        }

        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            // 검색어를 단어마다 LIKE 묶음으로 쪼개 AND로 묶는다.
            var terms = q.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Each term gets its own parameter name, such as t0 and t1, so terms never overwrite
            // each other.
            for (var i = 0; i < terms.Length; i++)
            {
                where.Append($" AND (p.title LIKE @t{i} OR p.skills_json LIKE @t{i} OR p.category LIKE @t{i} OR p.description LIKE @t{i} OR p.summary LIKE @t{i})");
                args.Add($"t{i}", "%" + terms[i] + "%");
            }
        }

        // An "IS NULL" key sorts false (0) first, which puts rows without a value last.
        var orderBy = q.Sort switch
        {
            ProjectSort.Newest => "COALESCE(p.posted_ms, p.first_seen_ms) DESC",
            ProjectSort.Budget => "p.budget_value IS NULL, p.budget_value DESC",
            ProjectSort.Applicants => "p.applicant_count IS NULL, p.applicant_count ASC",
            _ => "p.match_score DESC, COALESCE(p.posted_ms, p.first_seen_ms) DESC",
        };
        // 응답이 커지지 않도록 페이지 단위로만 돌려준다.
        args.Add("Limit", q.Limit);
        args.Add("Offset", q.Offset);
        using var conn = _db.Open();
        // Total counts every matching row, not just the page returned.
        var total = conn.ExecuteScalar<int>($"SELECT COUNT(1) FROM projects p {where}", args);
        var items = conn.Query<ProjectRecord>($"SELECT {SelectColumns} FROM projects p {where} ORDER BY {orderBy} LIMIT @Limit OFFSET @Offset", args).AsList();
        return (items, total);
    }

    public ProjectRecord? Get(string key)
    {
        using var conn = _db.Open();
        // Returns null when the key is absent.
        return conn.QueryFirstOrDefault<ProjectRecord>($"SELECT {SelectColumns} FROM projects p WHERE p.key = @key", new { key });
    }

    public List<ProjectRecord> All()
    {
        using var conn = _db.Open();
        return conn.Query<ProjectRecord>($"SELECT {SelectColumns} FROM projects p").AsList();
    }

    public void SetDescription(string key, string description)
    {
        using var conn = _db.Open();
        // An unknown key updates nothing and raises no error.
        conn.Execute("UPDATE projects SET description = @description WHERE key = @key", new { key, description });
    }

    public void SetBookmarked(string key, bool value)
    {
        using var conn = _db.Open();
        conn.Execute("UPDATE projects SET bookmarked = @value WHERE key = @key", new { key, value });
    }

    public void SetHidden(string key, bool value)
    {
        using var conn = _db.Open();
        conn.Execute("UPDATE projects SET hidden = @value WHERE key = @key", new { key, value });
    }

    public void UpdateMatches(IEnumerable<(string Key, double Score, string MatchedJson)> rows)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        // Keys with no row are skipped silently. The batch commits as a whole.
        foreach (var (key, score, matched) in rows)
            conn.Execute("UPDATE projects SET match_score = @score, matched_json = @matched WHERE key = @key", new { key, score, matched }, tx);
        tx.Commit();
    }

    public Dictionary<string, int> CountsByPlatform()
    {
        using var conn = _db.Open();
        // Platforms with no open, visible projects are absent from the result rather than mapped
        // to 0.
        return conn.Query<(string Platform, int Count)>("SELECT platform, COUNT(1) FROM projects WHERE hidden = 0 AND is_closed = 0 GROUP BY platform").ToDictionary(x => x.Platform, x => x.Count);
    }
}
