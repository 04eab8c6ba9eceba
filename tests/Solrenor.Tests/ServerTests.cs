using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Solrenor.Contracts;
using Solrenor.Core;
using Solrenor.Core.Models;
using Solrenor.Server;

namespace Solrenor.Tests;

/// <summary>The program's routes: a host on a free port of 127.0.0.1 over AppServices in a temporary folder.</summary>
[Collection("agent-cli")]
public class ServerTests
{
    /// <summary>
    /// Each instance owns its folder, services, host and client, and must be disposed.
    /// </summary>
    private sealed class Api : IAsyncDisposable
    {
        private readonly TempDir _dir = new();
        public AppServices App { get; }
        public RemoteApiHost Host { get; }
        public HttpClient Client { get; }

        private Api(SiteHandler sites, Action<AppSettings>? configure)
        {
            App = new AppServices(_dir.Path, sites);
            var s = App.Settings.Load();
            // A fresh port per instance lets hosts coexist. The fixed token is what Client sends.
            s.Remote.Port = Net.FreePort();
            s.Remote.Token = "test-token";
            // configure runs before Save and before the host is built, so the host sees the
            // changed settings.
            configure?.Invoke(s);
            App.Settings.Save(s);
            Host = new RemoteApiHost(App);
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{s.Remote.Port}") };
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "test-token");
        }

        public static async Task<Api> StartAsync(SiteHandler? sites = null, Action<AppSettings>? configure = null)
        {
            var api = new Api(sites ?? new SiteHandler(), configure);
            await api.Host.StartAsync();
            return api;
        }

        /// <summary>
        /// This writes straight to the repository, bypassing sync. The returned key is
        /// "Platform:id", e.g. "Kmong:1".
        /// </summary>
        public string Store(string id, string title, string? description = "본문", PlatformId platform = PlatformId.Kmong, double score = 0)
        {
            var key = ProjectRecord.MakeKey(platform, id);
            App.Projects.Upsert([new ProjectRecord
            {
                Key = key, Platform = platform.ToString(), ExternalId = id, Title = title, Description = description,
                Url = "https://example.invalid/" + id, FetchedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                FirstSeenMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), MatchScore = score,
            }]);
            return key;
        }

        public async ValueTask DisposeAsync()
        {
            // Auto-sync stops first, so nothing is still syncing when the host and then the folder
            // go away.
            App.Sync.StopAutoSync();
            await Host.DisposeAsync();
            Client.Dispose();
            _dir.Dispose();
        }
    }

    // No AI: the agent CLI kind is chosen but no CLI is picked.
    private static void NoAi(AppSettings s) { s.AiProvider = AiProviderKind.AgentCli; s.AgentCli = null; }

    [Fact]
    public async Task HealthIsOpenAndApiNeedsTheTokenWithLockout()
    {
        await using var api = await Api.StartAsync();
        using var anon = new HttpClient { BaseAddress = api.Client.BaseAddress };

        // /healthz needs no token.
        Assert.Equal("ok", await anon.GetStringAsync("/healthz"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/status")).StatusCode);
        anon.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Client.GetAsync("/api/status")).StatusCode);

        // The right token cleared the count; ten failures lock this address out, the right token too.
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/memory")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await api.Client.GetAsync("/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/healthz")).StatusCode);
    }

    [Fact]
    public async Task StatusCountsOpenProjectsAndSelectedStacks()
    {
        await using var api = await Api.StartAsync(configure: s => s.SelectedStacks = ["react"]);
        api.Store("1", "쇼핑몰");
        api.Store("2", "앱");

        var status = await api.Client.GetFromJsonAsync("/api/status", ContractsJson.Default.StatusDto);

        Assert.Equal(2, status!.CountsByPlatform["Kmong"]);
        Assert.Equal(["react"], status.SelectedStacks);
        Assert.False(status.Syncing);
        // LastSync is null until a sync has finished.
        Assert.Null(status.LastSync);
        Assert.NotEmpty(status.Version);
    }

    [Fact]
    public async Task ProjectListFiltersAndPages()
    {
        await using var api = await Api.StartAsync();
        api.Store("1", "React 쇼핑몰", score: 0.5);
        api.Store("2", "React 관리자", score: 1);
        api.Store("3", "Vue 홈페이지");
        api.Store("9", "React 앱", platform: PlatformId.Soomgo, score: 1);

        // Platform names ignore case and unknown ones are dropped. matchedOnly removes score-0
        // records, and the platform filter removes Soomgo.
        var page = await api.Client.GetFromJsonAsync("/api/projects?q=React&platform=kmong,nosuch&matchedOnly=true&limit=1",
            ContractsJson.Default.ProjectPageDto);
        var next = await api.Client.GetFromJsonAsync("/api/projects?q=React&platform=Kmong&matchedOnly=true&offset=1&limit=1",
            ContractsJson.Default.ProjectPageDto);

        // Total counts every match, not just the page. Higher score comes first: Kmong:2 (1), then
        // Kmong:1 (.5).
        Assert.Equal(2, page!.Total);
        Assert.Equal("Kmong:2", Assert.Single(page.Items).Key);
        Assert.Equal("Kmong:1", Assert.Single(next!.Items).Key);
    }

    [Fact]
    public async Task DetailFetchesAMissingDescriptionThroughItsSource()
    {
        var sites = new SiteHandler().On("/job_postings/77", """{"data":{"organization":{"name":"리멤버상사"},"job_description":"React 화면 개발"}}""");
        await using var api = await Api.StartAsync(sites);
        // A null description makes the detail route fetch it from the fake site.
        var key = api.Store("77", "프론트엔드", description: null, platform: PlatformId.Remember);

        var detail = await api.Client.GetFromJsonAsync($"/api/projects/{key}", ContractsJson.Default.ProjectDetailDto);

        Assert.Equal(key, detail!.Project.Key);
        Assert.Contains("React 화면 개발", detail.Description);
        // The fetched description is written back to storage.
        Assert.Equal(detail.Description, api.App.Projects.Get(key)!.Description);
        Assert.Null(detail.Draft);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/api/projects/Kmong:none")).StatusCode);
    }

    [Fact]
    public async Task BookmarkTogglesOrSetsTheValue()
    {
        await using var api = await Api.StartAsync();
        var key = api.Store("1", "쇼핑몰");

        // Without value the bookmark toggles; value=true sets it.
        await api.Client.PostAsync($"/api/projects/{key}/bookmark", null);
        Assert.True(api.App.Projects.Get(key)!.Bookmarked);
        await api.Client.PostAsync($"/api/projects/{key}/bookmark", null);
        Assert.False(api.App.Projects.Get(key)!.Bookmarked);
        await api.Client.PostAsync($"/api/projects/{key}/bookmark?value=true", null);
        var list = await api.Client.GetFromJsonAsync("/api/projects?bookmarked=true", ContractsJson.Default.ProjectPageDto);
        Assert.Equal(key, Assert.Single(list!.Items).Key);
    }

    [Fact]
    public async Task DraftWithoutAiFillsProfileFieldsFromMemory()
    {
        await using var api = await Api.StartAsync(configure: NoAi);
        var key = api.Store("1", "쇼핑몰");
        // Only the profile memory item whose key matches a field fills that field. The rest are
        // marked as needing input.
        api.App.Memory.Upsert("profile", "intro", "자기소개", "10년차 웹 개발자입니다.");

        var res = await api.Client.PostAsync($"/api/projects/{key}/draft", null);
        var draft = await res.Content.ReadFromJsonAsync(ContractsJson.Default.BidDraftDto);

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var intro = draft!.Fields.Single(f => f.Key == "intro");
        Assert.Equal(("10년차 웹 개발자입니다.", FieldSource.Memory), (intro.Value, intro.Source));
        Assert.All(draft.Fields.Where(f => f.Key != "intro"), f => Assert.True(f.NeedsInput));
        Assert.Contains("AI가 설정되지 않아", draft.Note);
        // Making a draft also stores it on the project.
        Assert.True((await api.Client.GetFromJsonAsync($"/api/projects/{key}", ContractsJson.Default.ProjectDetailDto))!.Project.HasDraft);
    }

    [Fact]
    public async Task DraftAnswers503WhenTheAiFails()
    {
        // The stub agent answers without JSON, which must give 503 with Ok false. Disposing mode
        // removes the variable again.
        using var mode = AgentCliStub.Env("STUB_AGENT_MODE", "nojson");
        await using var api = await Api.StartAsync(configure: AgentCliStub.Use);
        var key = api.Store("1", "쇼핑몰");

        var res = await api.Client.PostAsync($"/api/projects/{key}/draft", null);
        var body = await res.Content.ReadFromJsonAsync(ContractsJson.Default.OkDto);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, res.StatusCode);
        Assert.False(body!.Ok);
        Assert.Contains("응답을 해석하지 못했습니다", body.Message);
    }

    [Fact]
    public async Task SavingADraftLearnsItIntoMemory()
    {
        await using var api = await Api.StartAsync(configure: NoAi);
        var key = api.Store("1", "쇼핑몰");
        await api.Client.PostAsync($"/api/projects/{key}/draft", null);

        // Fields sent by the user are marked Manual.
        var res = await api.Client.PutAsJsonAsync($"/api/projects/{key}/draft",
            new SaveDraftRequest([new BidFieldDto { Key = "contact", Value = "평일 10~19시" }, new BidFieldDto { Key = "bid_amount", Value = "300만원" }]),
            ContractsJson.Default.SaveDraftRequest);
        var memory = await api.Client.GetFromJsonAsync("/api/memory", ContractsJson.Default.ListMemoryItemDto);

        var saved = await res.Content.ReadFromJsonAsync(ContractsJson.Default.BidDraftDto);
        Assert.Equal(FieldSource.Manual, saved!.Fields.Single(f => f.Key == "contact").Source);
        // contact is kept as a profile item; bid_amount is kept as history under "project
        // key|field".
        Assert.Contains(memory!, m => m is { Category: "profile", Key: "contact", Value: "평일 10~19시" });
        Assert.Contains(memory!, m => m is { Category: "history", Key: "Kmong:1|bid_amount", Value: "300만원" });
        // Saving to an unknown project gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PutAsJsonAsync("/api/projects/Kmong:none/draft",
            new SaveDraftRequest([]), ContractsJson.Default.SaveDraftRequest)).StatusCode);
    }

    [Fact]
    public async Task OpenOnDesktopRaisesTheEvent()
    {
        await using var api = await Api.StartAsync();
        var key = api.Store("1", "쇼핑몰");
        var opened = new List<string>();
        api.Host.OpenOnDesktopRequested += opened.Add;

        var ok = await api.Client.PostAsync($"/api/projects/{key}/open-on-desktop", null);
        var missing = await api.Client.PostAsync("/api/projects/Kmong:none/open-on-desktop", null);

        Assert.True((await ok.Content.ReadFromJsonAsync(ContractsJson.Default.OkDto))!.Ok);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // Only the existing project raised the event; the 404 raised none.
        Assert.Equal([key], opened);
    }

    [Fact]
    public async Task SyncRouteCollectsTheSitesAndListsTheirProjects()
    {
        var sites = new SiteHandler().On("kmong.com/api/custom-project/v1/requests", """
            {"requests":[
              {"id":11,"title":"React 쇼핑몰 구축","amount":"5000000","status":"APPROVAL","breadcrumb":"IT/웹"},
              {"id":12,"title":"사내 ERP 유지보수","status":"APPROVAL","breadcrumb":"IT/기타"}],
             "total":2}
            """);
        await using var api = await Api.StartAsync(sites, s => { s.EnabledPlatforms = [PlatformId.Kmong]; s.SelectedStacks = ["react"]; });

        var started = await (await api.Client.PostAsync("/api/sync", null)).Content.ReadFromJsonAsync(ContractsJson.Default.OkDto);
        StatusDto? status = null;
        // POST /api/sync returns as soon as sync starts, so this polls for up to about ten seconds
        // until LastSync appears.
        for (var i = 0; i < 100 && status?.LastSync is null; i++)
        {
            await Task.Delay(100);
            status = await api.Client.GetFromJsonAsync("/api/status", ContractsJson.Default.StatusDto);
        }
        var page = await api.Client.GetFromJsonAsync("/api/projects", ContractsJson.Default.ProjectPageDto);

        Assert.Equal("동기화를 시작했습니다.", started!.Message);
        Assert.NotNull(status!.LastSync);
        Assert.Equal(2, page!.Total);
        var first = page.Items[0];
        Assert.Equal("Kmong:11", first.Key);
        // Only the React post matched a stack, so it leads and the other scores zero.
        Assert.Equal(["React"], first.MatchedStacks);
        Assert.Equal(0, page.Items[1].MatchScore);
    }
}
