using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using Solrenor.Core.Policies;

namespace Solrenor.Core.Storage;

public sealed partial class PolicyRepository(Database db)
{
    /// <summary>공고 신규 삽입·기존 갱신. 로컬 상태는 덮어쓰지 않는다.</summary>
    public UpsertResult Upsert(IEnumerable<PolicyRecord> policies)
    {
        using var conn = db.Open();
        using var txn = conn.BeginTransaction();
        var inserted = 0;
        var updated = 0;
        foreach (var p in policies)
        {
            // The whole batch runs in one transaction; an exception before Commit rolls back every
            // row.
            var exists = conn.ExecuteScalar<long>(
                "SELECT COUNT(1) FROM policies WHERE key = @Key", new { p.Key }, txn) > 0;
            if (exists)
            {
                // Null incoming fields keep the stored value. ends_on follows Period, so a missing
                // period never clears a known deadline. first_seen_ms, bookmarked and hidden are
                // left untouched.
                conn.Execute(
                    """
                    UPDATE policies SET
                        title = @Title, url = @Url, category = COALESCE(@Category, category), agency = COALESCE(@Agency, agency),
                        organizer = COALESCE(@Organizer, organizer), region = COALESCE(@Region, region),
                        period = COALESCE(@Period, period), ends_on = CASE WHEN @Period IS NULL THEN ends_on ELSE @EndsOn END,
                        description = COALESCE(@Description, description), posted_ms = COALESCE(@PostedMs, posted_ms),
                        fetched_ms = @FetchedMs, is_closed = @IsClosed
                    WHERE key = @Key
                    """, p, txn);
                updated++;
            }
            else
            {
                conn.Execute(
                    """
                    INSERT INTO policies (key, source, external_id, title, url, category, agency, organizer, region, period, ends_on,
                        description, posted_ms, fetched_ms, first_seen_ms, is_closed, bookmarked, hidden)
                    VALUES (@Key, @Source, @ExternalId, @Title, @Url, @Category, @Agency, @Organizer, @Region, @Period, @EndsOn,
                        @Description, @PostedMs, @FetchedMs, @FirstSeenMs, @IsClosed, 0, 0)
                    """, p, txn);
                inserted++;
            }
        }
        txn.Commit();
        return new UpsertResult(inserted, updated);
    }

    public HashSet<string> Keys(PolicySource source)
    {
        using var conn = db.Open();
        return conn.Query<string>("SELECT key FROM policies WHERE source = @source", new { source = source.ToString() }).ToHashSet();
    }

    /// <summary>이번 수집(startedMs 이후)에 다시 보지 못했거나 마감일이 지난 공고를 마감 처리한다. startedMs가 null이면 마감일 기준만 쓴다.</summary>
    public int Close(PolicySource source, long? startedMs, DateTimeOffset? now = null)
    {
        // ends_on is compared as "yyyy-MM-dd" text, so today must use the same format and the KST
        // date. Rows with a NULL ends_on are never closed by date.
        var today = (now ?? DateTimeOffset.Now).ToOffset(PolicyText.Kst).ToString("yyyy-MM-dd");
        using var conn = db.Open();
        return conn.Execute(
            """
            UPDATE policies SET is_closed = 1
            WHERE source = @source AND is_closed = 0 AND ((@startedMs IS NOT NULL AND fetched_ms < @startedMs) OR ends_on < @today)
            """, new { source = source.ToString(), startedMs, today });
    }

    public (List<PolicyRecord> Items, int Total) Query(PolicyQuery q)
    {
        var where = new System.Text.StringBuilder("WHERE p.hidden = 0 AND p.duplicate_of IS NULL");
        var p = new DynamicParameters();
        if (!q.IncludeClosed) where.Append(" AND p.is_closed = 0");
        if (q.BookmarkedOnly) where.Append(" AND p.bookmarked = 1");
        // An empty source list matches nothing, while null means no source filter.
        if (q.Sources is { Count: 0 }) where.Append(" AND 0");
        else if (q.Sources is not null)
        {
            where.Append(" AND p.source IN @Sources");
            p.Add("Sources", q.Sources.Select(x => x.ToString()).ToArray());
        }

        // 전국 선택 = 지역이 "전국"인 공고만, 시도 선택 = 그 시도 공고(+선택적으로 전국 공고).
        if (q.Sido == "전국")
            where.Append(" AND p.region = '전국'");
        else if (!string.IsNullOrWhiteSpace(q.Sido))
        {
            where.Append(q.IncludeNationwide
                ? " AND (p.region = @Sido OR p.region LIKE @SidoPrefix OR p.region = '전국')"
                : " AND (p.region = @Sido OR p.region LIKE @SidoPrefix)");
            p.Add("Sido", q.Sido);
            // 하위 지역은 "<시도> <구/군>" 형태로 저장되므로 시도 단위 필터는 접두 일치도 포함한다.
            p.Add("SidoPrefix", q.Sido + " %");
        }

        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            // 단어별 AND 검색 + 첨부파일 본문·파일명.
            var words = q.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Each word gets its own parameter, and every word must match somewhere.
            for (var i = 0; i < words.Length; i++)
            {
                where.Append($" AND (p.title LIKE @t{i} OR p.category LIKE @t{i} OR p.agency LIKE @t{i} OR p.organizer LIKE @t{i} OR p.region LIKE @t{i} OR p.description LIKE @t{i} OR EXISTS(SELECT 1 FROM policy_files f WHERE f.policy_key = p.key AND (f.text LIKE @t{i} OR f.name LIKE @t{i})))");
                p.Add($"t{i}", $"%{words[i]}%");
            }
        }

        // 주제(하위분류) 필터 — SQL UDF로 제목+카테고리에 매칭한다.
        var topicKey = PolicyTopics.Find(q.Topic)?.Key;
        if (topicKey is not null)
        {
            where.Append(" AND solrenor_policy_topic(@Topic, p.title, p.category)");
            p.Add("Topic", topicKey);
        }

        // 장르 필터(제목·카테고리·설명) — 단일 장르 또는 복수 장르 중 하나
        var genreKey = PolicyGenres.Find(q.Genre)?.Key;
        if (genreKey is not null)
        {
            where.Append(" AND solrenor_policy_genre(@Genre, p.title, p.category, p.description)");
            p.Add("Genre", genreKey);
        }

        // Unknown genre names are dropped; if none remain, no genre filter is added.
        var anyGenres = q.AnyGenres?.Where(g => PolicyGenres.Find(g) is not null).ToList();
        if (anyGenres is { Count: > 0 })
        {
            where.Append(" AND solrenor_policy_genre(@AnyGenres, p.title, p.category, p.description)");
            p.Add("AnyGenres", string.Join(',', anyGenres));
        }

        // 정렬: 기본 — 마감 임박 우선. Newest — 최신 등록(posted_ms, 없으면 최초 확인일)순.
        var order = q.Sort == PolicySort.Newest
            ? "COALESCE(p.posted_ms, p.first_seen_ms) DESC"
            : "p.is_closed, p.ends_on IS NULL, p.ends_on, COALESCE(p.posted_ms, p.first_seen_ms) DESC";

        p.Add("Limit", q.Limit);
        p.Add("Offset", q.Offset);

        using var conn = db.Open();
        // The UDFs exist only on this connection, so they are registered right before the queries
        // that use them.
        if (topicKey is not null)
            conn.CreateFunction("solrenor_policy_topic", (string key, string title, string category) => PolicyTopics.Matches(key, title, category), isDeterministic: true);
        if (genreKey is not null || anyGenres is { Count: > 0 })
            conn.CreateFunction("solrenor_policy_genre", (string keys, string title, string category, string description) => PolicyGenres.MatchesAny(keys, title, category, description), isDeterministic: true);
        // Total ignores Limit/Offset, so it is the full match count for paging.
        var total = conn.ExecuteScalar<int>($"SELECT COUNT(1) FROM policies p {where}", p);
        var items = conn.Query<PolicyRecord>($"SELECT p.* FROM policies p {where} ORDER BY {order} LIMIT @Limit OFFSET @Offset", p).AsList();
        return (items, total);
    }

    public PolicyRecord? Get(string key)
    {
        using var conn = db.Open();
        return conn.QueryFirstOrDefault<PolicyRecord>("SELECT * FROM policies WHERE key = @key", new { key });
    }

    public int Count()
    {
        using var conn = db.Open();
        return conn.ExecuteScalar<int>("SELECT COUNT(1) FROM policies");
    }

    public void SetDescription(string key, string description)
    {
        using var conn = db.Open();
        conn.Execute("UPDATE policies SET description = @description WHERE key = @key", new { key, description });
    }

    public void SetBookmarked(string key, bool value)
    {
        using var conn = db.Open();
        conn.Execute("UPDATE policies SET bookmarked = @value WHERE key = @key", new { key, value });
    }

    public void SetHidden(string key, bool value)
    {
        using var conn = db.Open();
        conn.Execute("UPDATE policies SET hidden = @value WHERE key = @key", new { key, value });
    }

    public List<PolicyFile> Files(string key)
    {
        using var conn = db.Open();
        return conn.Query<PolicyFile>("SELECT * FROM policy_files WHERE policy_key = @key ORDER BY rowid", new { key }).AsList();
    }

    public void SetAttachments(string key, IEnumerable<PolicyAttachment> files, long nowMs)
    {
        using var conn = db.Open();
        using var txn = conn.BeginTransaction();
        // Conflicting rows are ignored rather than replaced, which keeps path, text and error from
        // earlier downloads.
        foreach (var f in files)
            conn.Execute("INSERT OR IGNORE INTO policy_files (policy_key, url, name, fetched_ms) VALUES (@key, @url, @name, @nowMs)",
                new { key, url = f.Url, name = f.Name, nowMs }, txn);
        // This is stamped even when no files are given, so the row leaves NeedingFiles for good.
        conn.Execute("UPDATE policies SET files_checked_ms = @nowMs WHERE key = @key", new { key, nowMs }, txn);
        txn.Commit();
    }

    public void UpdateFile(PolicyFile f)
    {
        using var conn = db.Open();
        conn.Execute("UPDATE policy_files SET path = @Path, size = @Size, text = @Text, error = @Error, fetched_ms = @FetchedMs WHERE policy_key = @PolicyKey AND url = @Url", f);
    }

    /// <summary>첨부 스캔 대상 — 아직 첨부 조회 자체를 안 한 활성 공고. bookmarked → 선호 장르 → 마감 임박 순, 상한 max.</summary>
    public List<PolicyRecord> NeedingFiles(IReadOnlyCollection<string> sources, IReadOnlyCollection<string> preferredGenres, int max)
    {
        using var conn = db.Open();
        // Every candidate is loaded and re-ranked in memory before Take(max).
        var candidates = conn.Query<PolicyRecord>(
            """
            SELECT * FROM policies WHERE is_closed = 0 AND hidden = 0 AND duplicate_of IS NULL AND files_checked_ms IS NULL AND source IN @sources
            ORDER BY bookmarked DESC, ends_on IS NULL, ends_on
            """, new { sources }).AsList();

        // 선호 장르에 맞는 공고를 먼저.
        var keys = string.Join(',', preferredGenres);
        // OrderBy is stable, so the SQL deadline order survives within each rank. With no
        // preferred genres, every non-bookmarked row gets rank 2.
        return candidates
            .OrderBy(p => p.Bookmarked ? 0 : keys.Length > 0 && PolicyGenres.MatchesAny(keys, p.Title, p.Category, p.Description) ? 1 : 2)
            .Take(max).ToList();
    }

    /// <summary>정규화한 제목(TitleKey, 8자 이상)이 같은 공고를 묶는다.
    /// 정본은 출처 우선순위 → 최초 확인 순(오래된 쪽)이고, 나머지는 duplicate_of에 정본 키를 둔다.
    /// 호출할 때마다 전부 다시 계산하며, 반환은 묶인 건수.</summary>
    public int MarkDuplicates()
    {
        // Unknown sources rank after every listed one; ties within a rank go to the row first seen
        // earliest.
        string[] preference = ["Bizinfo", "KStartup", "Egbiz", "Nipa", "Kocca", "Kiria", "Snip", "University"];
        using var conn = db.Open();
        var rows = conn.Query<(string Key, string Source, string Title, long FirstSeenMs)>(
            "SELECT key, source, title, first_seen_ms FROM policies WHERE hidden = 0").AsList();

        var changes = new List<(string Key, string Target)>();
        // Keys under 8 characters are too generic to group safely, and single-title groups have
        // nothing to merge.
        foreach (var g in rows.GroupBy(r => TitleKey(r.Title)).Where(g => g.Key.Length >= 8 && g.Count() > 1))
        {
            var ordered = g.OrderBy(r => Array.IndexOf(preference, r.Source) is var i && i >= 0 ? i : preference.Length).ThenBy(r => r.FirstSeenMs).ToList();
            changes.AddRange(ordered.Skip(1).Select(r => (r.Key, Target: ordered[0].Key)));
        }

        // 전부 새로 계산하므로 기존 묶음을 먼저 지운다.
        using var txn = conn.BeginTransaction();
        // Clearing and re-marking share one transaction, so readers never see a half-rebuilt
        // grouping. Hidden rows are cleared here but never re-marked.
        conn.Execute("UPDATE policies SET duplicate_of = NULL WHERE duplicate_of IS NOT NULL", null, txn);
        foreach (var (key, target) in changes)
            conn.Execute("UPDATE policies SET duplicate_of = @target WHERE key = @key", new { key, target }, txn);
        txn.Commit();
        // Counts only the non-canonical rows, not the groups.
        return changes.Count;
    }

    /// <summary>제목 앞머리의 괄호 표식(【…】, […], (…), 20자 이내)을 벗기고 <em>글자·숫자</em>만
    /// 남겨 소문자로 만든다 — 구두점·공백 차이에 흔들리지 않는 비교 키.</summary>
    public static string TitleKey(string title) =>
        NonWordRegex().Replace(PrefixRegex().Replace(title, ""), "").ToLowerInvariant();

    /// <summary>
    /// Strips one or more leading bracket tags, each 1–20 characters and optionally space-led.
    /// Bracket kinds may mix, so "[x)" also matches. Example: "[공고] AI 창업 지원!" becomes "ai창업지원".
    /// </summary>
    [GeneratedRegex(@"^(\s*[\[【(][^\]】)]{1,20}[\]】)])+")]
    private static partial Regex PrefixRegex();

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NonWordRegex();
}
