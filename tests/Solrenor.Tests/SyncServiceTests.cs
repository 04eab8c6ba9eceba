using Solrenor.Contracts;
using Solrenor.Core;
using Solrenor.Core.Models;
using Solrenor.Core.Sources;
using Solrenor.Core.Stacks;
using Solrenor.Core.Sync;
using static Solrenor.Tests.ProjectRulesTests;

namespace Solrenor.Tests;

public class SyncServiceTests
{
    [Fact]
    public async Task Sync_stores_scores_logs_reports_failures_and_closes_unlisted()
    {
        using var dir = new TempDir();
        // These hold the first Kmong request open, so a second run overlaps the first.
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var kmong = """{"requests":[{"id":1,"title":"리액트 쇼핑몰 프론트 개발","status":"APPROVAL"},{"id":2,"title":"엑셀 매크로 작성","status":"APPROVAL"}]}""";
        var handler = new SiteHandler()
            .On("pjtmarket.com/api/projects", """{"products":[{"id":"p1","title":"관리자 페이지 개발","status":"sale"}]}""")
            .On("kmong.com/api/", _ =>
            {
                entered.Set();
                release.Wait();
                return new HttpResponseMessage { Content = new StringContent(kmong) };
            });
        var app = new AppServices(dir.Path, handler);
        var s = app.Settings.Load();
        s.EnabledPlatforms = [PlatformId.Kmong, PlatformId.Soomgo, PlatformId.PjtMarket];
        s.SelectedStacks = ["react"];
        s.PagesPerSource = 1;
        s.ExcludeClosed = true;
        app.Settings.Save(s);
        Assert.Null(app.SyncLog.LastSuccess());

        var first = Task.Run(() => app.Sync.RunAsync());
        Assert.True(entered.Wait(10_000));
        // A second run is refused at once with an error; it does not wait.
        Assert.Equal(["이미 동기화 중입니다."], (await app.Sync.RunAsync()).Errors);
        release.Set();
        var run = await first;

        // Kmong 1 and 2 plus PjtMarket p1; Soomgo adds none.
        Assert.Equal(3, run.Added);
        // Only Kmong:1 matches react, through "리액트" in its title. Kmong:2 is stored with score 0.
        Assert.Equal(["Kmong:1"], run.NewMatches.Select(p => p.Key));
        // 목록 끝(next_page_link 없음)에서 멈춘다: ListPages 3이어도 한 번만 묻는다.
        Assert.Single(handler.Requests, u => u.Contains("kmong.com"));
        var react = app.Projects.Get("Kmong:1")!;
        Assert.True(react.MatchScore > 0);
        Assert.Equal(["React"], react.Matched);
        Assert.Equal(0, app.Projects.Get("Kmong:2")!.MatchScore);
        // 숨고는 로그인 쿠키가 없어 알림을 남기고, 공개 글도 닿지 않아 오류가 된다. 뒤의 프로젝트마켓은 계속한다.
        Assert.StartsWith("숨고: ", Assert.Single(run.Errors));
        Assert.Equal([new LoginRequiredException(PlatformId.Soomgo).Message], run.Notices);
        Assert.NotNull(app.Projects.Get("PjtMarket:p1"));
        Assert.NotNull(app.SyncLog.LastSuccess());

        // The handler lambda captures this variable, so the next response leaves out id 2.
        kmong = """{"requests":[{"id":1,"title":"리액트 쇼핑몰 프론트 개발","status":"APPROVAL"}]}""";
        var again = await app.Sync.RunAsync([PlatformId.Kmong]);
        Assert.Equal(0, again.Added);
        Assert.Empty(again.Errors);
        Assert.Empty(again.NewMatches);
        // A known item missing from a fresh listing of its site is closed.
        Assert.True(app.Projects.Get("Kmong:2")!.IsClosed);
        Assert.False(app.Projects.Get("Kmong:1")!.IsClosed);
    }

    /// <summary>
    /// Only the capability flags matter. The fetch methods throw, so BuildQueries must never call
    /// them.
    /// </summary>
    private sealed class Src(bool browser = false, bool keyword = true, int? pages = null) : IProjectSource
    {
        public PlatformId Platform => PlatformId.Wishket;
        public bool RequiresBrowser => browser;
        public bool SupportsKeyword => keyword;
        public int? ListPages => pages;
        public Task<SourcePage> FetchPageAsync(SourceQuery query, CancellationToken ct) => throw new NotSupportedException();
        public Task<string?> FetchDescriptionAsync(ProjectRecord project, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public void BuildQueries_pages_plain_or_stack_first_and_adds_stack_searches()
    {
        var plain = new AppSettings { PagesPerSource = 2, SelectedStacks = ["react", "java"] };
        // PagesPerSource 2 gives pages 1–4 here, with no keyword queries.
        Assert.Equal(Enumerable.Range(1, 4).Select(p => new SourceQuery(p, null, false, false)), SyncService.BuildQueries(new Src(), plain));
        // Zero pages still yields one query.
        Assert.Single(SyncService.BuildQueries(new Src(), new AppSettings { PagesPerSource = 0 }));

        var stack = new AppSettings { SearchMode = SearchMode.Stack, PagesPerSource = 2, SelectedStacks = ["react", "java"], ExcludeClosed = true };
        // Stack mode gives two plain pages, then one page-1 query per stack using its Korean
        // keyword.
        Assert.Equal(
            [new(1, null, true, true), new(2, null, true, true), new(1, "리액트", false, true), new(1, "자바", false, true)],
            SyncService.BuildQueries(new Src(), stack));
        // ListPages 3 replaces PagesPerSource for plain pages.
        Assert.Equal(3, SyncService.BuildQueries(new Src(pages: 3), stack).Count(q => q.Keyword is null));
        // Without keyword support only the two plain pages remain.
        Assert.Equal(2, SyncService.BuildQueries(new Src(keyword: false), stack).Count());
        Assert.Equal(4, SyncService.BuildQueries(new Src(), new AppSettings { SearchMode = SearchMode.Stack, PagesPerSource = 2 }).Count());
        var many = new AppSettings { SearchMode = SearchMode.Stack, SelectedStacks = TechStackCatalog.All.Take(13).Select(t => t.Id).ToList() };
        // Thirteen stacks are capped at 12 keyword searches.
        Assert.Equal(12, SyncService.BuildQueries(new Src(), many).Count(q => q.Keyword is not null));

        // A browser source gets a single page-1 query.
        Assert.Equal([new SourceQuery(1, null, false, true)], SyncService.BuildQueries(new Src(browser: true), stack));
    }

    [Fact]
    public async Task EnsureDescription_fetches_stores_rescores_and_keeps_cache_on_failure()
    {
        using var dir = new TempDir();
        var handler = new SiteHandler().On("GI_Read_Comt_Ifrm?Gno=A1",
            """<div id="detail-content">파이썬으로 사내 데이터 수집 프로그램을 만들어 주실 분을 찾습니다.</div>""", "text/html");
        var app = new AppServices(dir.Path, handler);
        var s = app.Settings.Load();
        s.SelectedStacks = ["python"];
        app.Settings.Save(s);
        app.Projects.Upsert([P("JobKorea:A1", "데이터 수집"), P("JobKorea:B2", "앱 개발", p => p.Description = "요약 … 로그인하면 전체 내용을 봅니다")]);

        // Fetches, stores and rescores: "파이썬" matches Python.
        var text = await app.Sync.EnsureDescriptionAsync(app.Projects.Get("JobKorea:A1")!);
        Assert.Contains("파이썬으로 사내 데이터", text);
        var stored = app.Projects.Get("JobKorea:A1")!;
        Assert.Equal(text, stored.Description);
        Assert.Equal(["Python"], stored.Matched);

        // B2의 상세 주소는 닿지 않는다(HttpRequestException): 저장된 글을 그대로 돌려준다.
        Assert.Equal("요약 … 로그인하면 전체 내용을 봅니다", await app.Sync.EnsureDescriptionAsync(app.Projects.Get("JobKorea:B2")!));
        // A fetch was tried before falling back to the stored text.
        Assert.Contains(handler.Requests, u => u.Contains("Gno=B2"));
    }
}
