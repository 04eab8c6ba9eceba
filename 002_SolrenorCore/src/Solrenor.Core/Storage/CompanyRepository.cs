using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Solrenor.Core.Companies;

namespace Solrenor.Core.Storage;

/// <summary>기업 DB(companies)와 화면 조회. projects 에서 파생한 열(열린 공고 수·게시물 행)을 매번 계산해 DB 를 비대하게 하지
/// 않는다.</summary>
public sealed class CompanyRepository(Database db)
{
    /// <summary>기업 정보가 이보다 오래됐거나 아직 안 본 것을 갱신 대상으로 고른다.</summary>
    public static readonly TimeSpan InfoTtl = TimeSpan.FromDays(60);
    /// <summary>수집에 실패해도 이 기간은 다시 시도하지 않는다.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromDays(7);

    // 집계 조각(공백 없이 시작/끝) — 회사별 열린 공고 수·최신 게시물·공급원을 한 번에 본다.
    const string Stats = """
LEFT JOIN (
    SELECT company_key,
           SUM(CASE WHEN is_closed = 0 AND hidden = 0 THEN 1 ELSE 0 END) AS open_count,
           COUNT(1) AS total_count,
           MAX(COALESCE(posted_ms, first_seen_ms)) AS last_posted_ms,
           GROUP_CONCAT(DISTINCT platform) AS platforms,
           MAX(location) AS some_location
    FROM projects WHERE company_key IS NOT NULL GROUP BY company_key
) s ON s.company_key = c.key
""";

    /// <summary>
    /// Needs Stats joined as s; companies with no postings get zero counts.
    /// </summary>
    const string Columns = "c.*, COALESCE(s.open_count, 0) AS open_count, COALESCE(s.total_count, 0) AS total_count, "
        + "s.last_posted_ms, s.platforms, s.some_location";

    public (List<CompanyRecord> Items, int Total) Query(CompanyQuery q)
    {
        // Starting with '1 = 1' lets every filter begin with AND.
        var where = new StringBuilder("WHERE 1 = 1");
        var p = new DynamicParameters();
        where.Append(q.Show switch { CompanyShow.Favorite => " AND c.mark = 1", CompanyShow.WithMemo => " AND TRIM(COALESCE(c.memo, '')) <> ''",
                                     CompanyShow.Excluded => " AND c.mark = -1", _ => " AND c.mark >= 0" });
        // The open-only filter applies only to the All view; favorite, memo and excluded lists
        // show companies with no open postings.
        if (q.OpenOnly && q.Show == CompanyShow.All)
        {
            where.Append(" AND COALESCE(s.open_count, 0) > 0");
        }
        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            // Words are split on spaces only, and every word must match at least one column.
            var words = q.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (var i = 0; i < words.Length; i++)
            {
                where.Append($" AND (c.name LIKE @t{i} OR c.industry LIKE @t{i} OR c.address LIKE @t{i}"
                    + $" OR c.intro LIKE @t{i} OR c.details LIKE @t{i} OR c.memo LIKE @t{i} OR c.kind LIKE @t{i})");
                p.Add($"t{i}", "%" + words[i] + "%");
            }
        }
        if (!string.IsNullOrWhiteSpace(q.Sido))
        {
            // 사무실 주소(company.address)가 있으면 그 주소로, 없을 때만 그 회사 공고의 지역으로 시도를 가린다.
            var prefixes = SidoPrefixes(q.Sido);
            var conds = new List<string>();
            for (var i = 0; i < prefixes.Length; i++)
            {
                // Only a NULL address falls back to posting locations; an empty address string
                // does not.
                conds.Add($"c.address LIKE @r{i} OR (c.address IS NULL AND EXISTS (SELECT 1 FROM projects x WHERE x.company_key = c.key AND x.location LIKE @r{i}))");
                p.Add($"r{i}", prefixes[i] + "%");
            }
            where.Append(" AND (").Append(string.Join(" OR ", conds)).Append(')');
        }
        // Each 'IS NULL' key sorts rows missing that value last. In Pay, '* 1.0' forces real
        // division: amount 3000005 over 10 members gives 300000.5, not a truncated integer.
        var order = q.Sort switch
        {
            CompanySort.Newest => "s.last_posted_ms IS NULL, s.last_posted_ms DESC",
            CompanySort.Name => "c.name COLLATE NOCASE",
            CompanySort.Employees => "c.nps_members IS NULL, c.nps_members DESC, s.last_posted_ms DESC",
            CompanySort.Pay => "c.nps_members IS NULL, c.nps_amount * 1.0 / c.nps_members DESC, s.last_posted_ms DESC",
            _ => "COALESCE(s.open_count, 0) DESC, s.last_posted_ms DESC",
        };
        p.Add("Limit", q.Limit);
        p.Add("Offset", q.Offset);
        using var con = db.Open();
        // Stats is joined in the count too, because the open-only filter reads s.open_count; the
        // count and the page share one filter and parameter set, so Total matches the unpaged
        // list.
        var total = con.ExecuteScalar<int>($"SELECT COUNT(1) FROM companies c {Stats} {where}", p);
        var items = con.Query<CompanyRecord>(
            $"SELECT {Columns} FROM companies c {Stats} {where} ORDER BY {order} LIMIT @Limit OFFSET @Offset", p).AsList();
        return (items, total);
    }

    public CompanyRecord? Get(string key)
    {
        using var con = db.Open();
        return con.QueryFirstOrDefault<CompanyRecord>(
            $"SELECT {Columns} FROM companies c {Stats} WHERE c.key = @key", new { key });
    }

    public int Count()
    {
        using var con = db.Open();
        return con.ExecuteScalar<int>("SELECT COUNT(1) FROM companies");
    }

    /// <summary>그 회사의 게시물 — 사업자등록번호를 공유한 다른 공고 행까지 모두.</summary>
    public List<Models.ProjectRecord> Postings(string key, int limit = 200)
    {
        using var con = db.Open();
        // Open postings come before closed ones, newest first within each group.
        return con.Query<Models.ProjectRecord>(
            """
SELECT p.* FROM projects p WHERE p.company_key = @key
ORDER BY p.is_closed, COALESCE(p.posted_ms, p.first_seen_ms) DESC LIMIT @limit
""", new { key, limit }).AsList();
    }

    /// <summary>회사에 묶인 공고의 공급원별 기업 번호 — 최근 공고가 있는 것부터.</summary>
    public List<(string Platform, string Ref)> Refs(string key)
    {
        using var con = db.Open();
        return con.Query<(string, string)>(
            "SELECT platform, company_ref FROM projects WHERE company_key = @key AND company_ref IS NOT NULL"
            + "\nGROUP BY platform, company_ref ORDER BY MAX(COALESCE(posted_ms, first_seen_ms)) DESC",
            new { key }).AsList();
    }

    /// <summary>기업 정보를 더 얻을 수 있고(번호가 있는 열린 공고가 있고) 아직 확인한 지 오래됐거나 한 번도 안 한 기업 — 최신 공고 순.</summary>
    public List<string> DueForInfo(IReadOnlyCollection<string> platforms, int limit, DateTimeOffset? now = null)
    {
        var asOf = now ?? DateTimeOffset.UtcNow;
        using var con = db.Open();
        // Only companies with an open posting that carries a company_ref on a listed platform
        // qualify, and excluded companies (mark -1) never do. With asOf at day 100, a company
        // checked without info is due if checked before day 93, and one with info is due if
        // info_ms is before day 40.
        return con.Query<string>("""
SELECT c.key FROM companies c
JOIN projects p ON p.company_key = c.key AND p.company_ref IS NOT NULL AND p.platform IN @platforms AND p.is_closed = 0
WHERE c.mark >= 0 AND (c.checked_ms IS NULL
    OR (c.info_ms IS NULL AND c.checked_ms < @retryMs)
    OR (c.info_ms IS NOT NULL AND c.info_ms < @staleMs))
GROUP BY c.key ORDER BY MAX(COALESCE(p.posted_ms, p.first_seen_ms)) DESC LIMIT @limit
""", new { platforms = platforms.ToArray(), retryMs = asOf.Add(-RetryAfter).ToUnixTimeMilliseconds(),
           staleMs = asOf.Add(-InfoTtl).ToUnixTimeMilliseconds(), limit }).AsList();
    }

    /// <summary>기업 정보를 저장하고, 국민연금은 다시 확인하도록 비운다.</summary>
    public void SaveInfo(string key, CompanyInfo info, string platform)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var con = db.Open();
        // Clearing nps_checked makes the company show up again in NpsDue.
        con.Execute("""
UPDATE companies SET industry = @Industry, kind = @Kind, employees = @Employees, founded = @Founded, revenue = @Revenue,
    ceo = @Ceo, homepage = @Homepage, address = @Address, intro = @Intro, details = @Details,
    info_source = @platform, info_url = @Url, info_ms = @now, checked_ms = @now, updated_ms = @now,
    nps_checked = NULL
WHERE key = @key
""", new
{
    key, platform, now, info.Industry, info.Kind, info.Employees, info.Founded, info.Revenue, info.Ceo, info.Homepage,
    info.Address, info.Intro, info.Details, info.Url,
});
    }

    /// <summary>이번 달 국민연금을 아직 확인하지 않은 기업. 목록에는 공고 집계도 붙인다.</summary>
    public List<CompanyRecord> NpsDue(string month)
    {
        // Any other stored month, earlier or later, counts as due.
        using var con = db.Open();
        return con.Query<CompanyRecord>(
            $"SELECT {Columns} FROM companies c {Stats} WHERE c.nps_checked IS NULL OR c.nps_checked <> @month",
            new { month }).AsList();
    }

    /// <summary>국민연금 정보를 저장한다. 찾지 못했어도(사업장이 null) 그 기록을 남겨 월 1회만 확인한다.</summary>
    public void SaveNps(string key, NpsMatch match, string month)
    {
        // With no workplace, every nps column is set to NULL, but nps_checked is still stamped.
        var w = match.Workplace;
        using var con = db.Open();
        con.Execute("""
UPDATE companies SET nps_members = @members, nps_amount = @amount, nps_joined = @joined,
    nps_left = @left, nps_month = @wmonth, nps_note = @note, nps_checked = @month
WHERE key = @key
""", new { key, members = w?.Members, amount = w?.Amount, joined = w?.Joined, left = w?.Left, wmonth = w?.Month,
           note = match.Note, month });
    }

    /// <summary>기업 정보를 확인했지만 얻지 못함 — 재시도 주기가 찰 때까지 다시 시도하지 않는다.</summary>
    public void MarkChecked(string key)
    {
        // Only checked_ms changes, so a company without info_ms waits RetryAfter; this does not
        // postpone the InfoTtl refresh for one that has info.
        using var con = db.Open();
        con.Execute("UPDATE companies SET checked_ms = @now WHERE key = @key",
            new { key, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>메모를 저장한다. 비우면(공백만 있으면) NULL로 둔다.</summary>
    public void SetMemo(string key, string? memo)
    {
        using var con = db.Open();
        // Storing whitespace-only memos as NULL keeps the WithMemo filter and stored values in
        // agreement.
        con.Execute("UPDATE companies SET memo = @memo, updated_ms = @now WHERE key = @key",
            new { key, memo = string.IsNullOrWhiteSpace(memo) ? null : memo.Trim(), now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>즐겨찾기·제외 표시를 저장한다.</summary>
    public void SetMark(string key, CompanyMark mark)
    {
        using var con = db.Open();
        con.Execute("UPDATE companies SET mark = @mark, updated_ms = @now WHERE key = @key",
            new { key, mark = (int)mark, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>시도 묶음 하나에 해당하는 지역 머리말들 — 줄임말과 긴 이름을 모두 본다.</summary>
    public static string[] SidoPrefixes(string sido) => sido switch
    {
        "전남광주" => ["전남", "전라남", "광주"],
        "충북" => ["충북", "충청북"],
        "충남" => ["충남", "충청남"],
        "전북" => ["전북", "전라북"],
        "경북" => ["경북", "경상북"],
        "경남" => ["경남", "경상남"],
        _ => [sido],
    };
}
