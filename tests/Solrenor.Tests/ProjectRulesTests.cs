using Solrenor.Contracts;
using Solrenor.Core.Matching;
using Solrenor.Core.Models;
using Solrenor.Core.Sources;
using Solrenor.Core.Storage;
using Solrenor.Core.Sync;

namespace Solrenor.Tests;

public class ProjectRulesTests
{
    /// <summary>
    /// The key must be "Platform:Id"; without a colon, indexing [1] throws. FetchedMs is now, so a
    /// record counts as just seen unless set changes it.
    /// </summary>
    internal static ProjectRecord P(string key, string title, Action<ProjectRecord>? set = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var p = new ProjectRecord
        {
            Key = key, Platform = key.Split(':')[0], ExternalId = key.Split(':')[1], Title = title,
            Url = "https://site/" + key, FetchedMs = now, FirstSeenMs = now,
        };
        set?.Invoke(p);
        return p;
    }

    private static ProjectRepository Repo(TempDir dir) => new(new Database(Path.Combine(dir.Path, "p.db")));

    [Fact]
    public void Query_sorts_searches_every_word_and_includes_closed_on_request()
    {
        using var dir = new TempDir();
        var repo = Repo(dir);
        repo.Upsert([
            P("Kmong:a", "리액트 쇼핑몰 개발", p => { p.MatchScore = .5; p.BudgetValue = 300; p.ApplicantCount = 1; p.PostedMs = 2; }),
            P("PjtMarket:b", "앱 유지보수", p => { p.Description = "쇼핑몰 앱"; p.ApplicantCount = 5; p.PostedMs = 3; }),
            P("Soomgo:c", "리액트 대시보드", p => { p.MatchScore = 1; p.IsClosed = true; }),
            P("Kmong:d", "파이썬 크롤링", p => { p.MatchScore = .2; p.BudgetValue = 500; p.PostedMs = 1; }),
        ]);
        IEnumerable<string> Keys(ProjectQuery q) => repo.Query(q).Items.Select(p => p.Key);

        // Every word must match. Kmong:a has both, PjtMarket:b has only 쇼핑몰, and closed Soomgo:c
        // is left out by default.
        Assert.Equal(["Kmong:a"], Keys(new() { Text = "리액트  쇼핑몰" }));
        // The default sort is by score, highest first: c (1), a (.5), d (.2). Closed c appears
        // only because IncludeClosed is set.
        Assert.Equal(["Soomgo:c", "Kmong:a", "Kmong:d"], Keys(new() { Platforms = [PlatformId.Kmong, PlatformId.Soomgo], IncludeClosed = true }));
        // Newest sorts by PostedMs: b (3), a (2), d (1).
        Assert.Equal(["PjtMarket:b", "Kmong:a", "Kmong:d"], Keys(new() { Sort = ProjectSort.Newest }));
        // Highest budget comes first: d (500), a (300). b has no budget and comes last.
        Assert.Equal(["Kmong:d", "Kmong:a", "PjtMarket:b"], Keys(new() { Sort = ProjectSort.Budget }));
        // Fewest applicants come first: a (1), b (5). d has none set and comes last.
        Assert.Equal(["Kmong:a", "PjtMarket:b", "Kmong:d"], Keys(new() { Sort = ProjectSort.Applicants }));
    }

    [Fact]
    public void ExpireStale_closes_past_deadlines_and_long_unseen_old_posts_of_its_platform()
    {
        using var dir = new TempDir();
        var repo = Repo(dir);
        var now = DateTimeOffset.Now;
        long Ago(int days) => now.AddDays(-days).ToUnixTimeMilliseconds();
        repo.Upsert([
            P("Kmong:past", "a", p => p.Deadline = "마감 2020-01-01"),
            P("Kmong:future", "b", p => p.Deadline = "마감 2999-12-31"),
            P("Kmong:gone", "c", p => { p.FetchedMs = Ago(8); p.PostedMs = Ago(31); }),
            P("Kmong:young", "d", p => { p.FetchedMs = Ago(8); p.PostedMs = Ago(10); }),
            P("Kmong:seen", "e", p => p.PostedMs = Ago(40)),
            P("PjtMarket:past", "f", p => p.Deadline = "마감 2020-01-01"),
        ]);

        // Two are closed: the past deadline, and "gone", unseen for 8 days and posted 31 days ago.
        // "young" is too recent, "seen" was just fetched, and the PjtMarket record belongs to
        // another platform.
        Assert.Equal(2, repo.ExpireStale(PlatformId.Kmong, now));
        Assert.Equal(["Kmong:gone", "Kmong:past"], repo.All().Where(p => p.IsClosed).Select(p => p.Key).Order());
    }

    [Fact]
    public void StackMatcher_scores_by_stacks_named_with_word_rules()
    {
        var m = StackMatcher.For(["react", "java", "python"]);
        var none = m.Match(P("Kmong:1", "엑셀 매크로"));
        Assert.Equal(0, none.Score);
        Assert.Empty(none.Matched);
        var one = m.Match(P("Kmong:2", "리액트 프론트 개발"));
        // A Korean spelling counts, and a stack named only in the description counts too. Matched
        // holds display names.
        var two = m.Match(P("Kmong:3", "리액트 프론트", p => p.Description = "백엔드는 자바로"));
        Assert.Equal(["React"], one.Matched);
        Assert.Equal(["React", "Java"], two.Matched);
        Assert.True(two.Score > one.Score && one.Score > 0);

        var java = StackMatcher.For(["java"]);
        // "java" must not match JavaScript in either Latin or Korean spelling. Case is ignored
        // (JAVA matches).
        Assert.Equal(0, java.Match(P("Kmong:4", "JavaScript 개발")).Score);
        Assert.Equal(0, java.Match(P("Kmong:5", "자바스크립트 개발")).Score);
        Assert.True(java.Match(P("Kmong:6", "JAVA 개발")).Score > 0);
        // An empty stack list scores zero even on a matching title.
        Assert.Equal(0, StackMatcher.For([]).Match(P("Kmong:7", "자바")).Score);
    }

    [Fact]
    public void ParseWon_adds_the_amount_written_below_eok()
    {
        // 1억 is 100,000,000 and 5,000만 is 50,000,000, so the total is 150,000,000.
        Assert.Equal(150_000_000, TextUtil.ParseWon("예산 1억 5,000만원"));
        // 2천만 is 20,000,000; added to 1억 that makes 120,000,000.
        Assert.Equal(120_000_000, TextUtil.ParseWon("1억2천만원 · 6개월"));
        // In a range, only the first amount counts.
        Assert.Equal(100_000_000, TextUtil.ParseWon("1억~2억"));
    }

    [Fact]
    public void DuplicateFinder_groups_one_post_across_sites_and_keeps_distinct_ones()
    {
        // The company and the hiring word are stripped from the title. The parenthesised region
        // becomes the second part of the key.
        Assert.Equal(("백엔드 개발자", "서울 강남구"), DuplicateFinder.TitleKeyOf("(주)솔렌 백엔드 개발자 채용 (서울 강남구)", "(주)솔렌"));
        // Bracketed tags, a slash suffix and the recruiting word are dropped, so both titles give
        // the same key.
        Assert.Equal(DuplicateFinder.TitleKeyOf("백엔드 개발자 모집", null), DuplicateFinder.TitleKeyOf("[경력] 백엔드 개발자 / 즉시입사", null));
        // A parenthesised non-region stays in the title without its parentheses, and the region is
        // null.
        Assert.Equal(("앱 개발 재택", (string?)null), DuplicateFinder.TitleKeyOf("앱 개발 (재택)", null));

        const string longTitle = "사내 재고관리 웹 프로그램 신규 구축";
        var shadow = DuplicateFinder.Find([
            P("Kmong:1", "쇼핑몰 구축", p => { p.Url = "https://kmong.com/r/1"; p.Bookmarked = true; p.PostedMs = 1; }),
            P("PjtMarket:1", "쇼핑몰 구축 외주", p => { p.SourceUrl = "https://kmong.com/r/1/"; p.PostedMs = 2; }),
            P("Saramin:1", "(주)솔렌 백엔드 개발자 채용 (서울 강남구)", p => { p.Description = "회사: (주)솔렌\n업무"; p.PostedMs = 4; }),
            P("JobKorea:1", "솔렌 백엔드 개발자 모집", p => { p.Location = "서울특별시 강남구"; p.Description = "회사: 솔렌 주식회사"; p.PostedMs = 5; }),
            P("Saramin:2", "(주)다른회사 백엔드 개발자 채용 (서울 강남구)", p => p.Description = "회사: (주)다른회사"),
            P("JobKorea:2", "솔렌 백엔드 개발자 모집", p => { p.Location = "서울 서초구"; p.Description = "회사: 솔렌"; }),
            P("Kmong:w", "웹 개발"), P("PjtMarket:w", "웹 개발"),
            P("Kmong:l", longTitle, p => { p.Location = "서울"; p.PostedMs = 6; }), P("PjtMarket:l", longTitle, p => { p.Location = "서울특별시 마포구"; p.PostedMs = 7; }),
            P("Saramin:l", longTitle), // no region: not the same post as either
        ]);

        // Each entry maps a hidden key to the key kept in its place, so the newer post usually
        // stays. Kmong:1 stays though older because it is bookmarked; PjtMarket:1 joins it through
        // a SourceUrl differing only by a trailing slash. Different companies, different
        // districts, the short identical "웹 개발" pair and the region-less Saramin:l stay apart.
        // Ordinal ordering keeps the comparison stable.
        Assert.Equal(
            ["Kmong:l>PjtMarket:l", "PjtMarket:1>Kmong:1", "Saramin:1>JobKorea:1"],
            shadow.Select(kv => kv.Key + ">" + kv.Value).Order(StringComparer.Ordinal));
    }
}
