using Solrenor.Contracts;
using Solrenor.Core.Models;
using Solrenor.Core.Matching;
using Solrenor.Core.Sources;
using Solrenor.Core.Stacks;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Sync;

/// Collects the selected platforms, matches against tech stacks, and stores
/// everything in the local repository. One run at a time.
public sealed class SyncService(
    ProjectRepository projects,
    SettingsStore settings,
    SyncLogStore syncLog,
    IReadOnlyList<IProjectSource> sources)
{
    /// <summary>
    /// Holds at most one run. RunAsync tries it without waiting and never queues.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _autoCts;

    public event Action<SyncProgress>? Progress;
    public event Action<SyncSummary>? Completed;
    public event Action? RunningChanged;

    public bool IsRunning { get; private set; }

    public SyncSummary? LastSummary { get; private set; }

    public IProjectSource? SourceFor(PlatformId platform) =>
        sources.FirstOrDefault(s => s.Platform == platform);

    /// <param name="only">When set, only these platforms run (ignoring the enabled list).</param>
    public async Task<SyncSummary> RunAsync(IReadOnlyCollection<PlatformId>? only = null, CancellationToken ct = default)
    {
        // When a run is already in progress, this returns at once with the last summary, or with a
        // stub carrying the message.
        if (!await _gate.WaitAsync(0, ct))
            return LastSummary ?? new SyncSummary(0, 0, ["이미 동기화 중입니다."], DateTimeOffset.Now, []);
        SetRunning(true);
        try
        {
            var appSettings = settings.Load();
            var matcher = StackMatcher.For(appSettings.SelectedStacks);
            int fetched = 0, added = 0;
            var errors = new List<string>();
            var newMatches = new List<ProjectRecord>();
            var notices = new List<string>();

            foreach (var source in sources)
            {
                if (!appSettings.EnabledPlatforms.Contains(source.Platform)) continue;
                // Both filters apply: a platform runs only if it is enabled and, when only is
                // non-empty, also listed in it.
                if (only is { Count: > 0 } && !only.Contains(source.Platform)) continue;
                var name = PlatformInfo.DisplayName(source.Platform);
                var logId = syncLog.Start(source.Platform.ToString());
                // Keyed by project key. TryAdd keeps the first copy when list pages and keyword
                // searches return the same post.
                var batch = new Dictionary<string, ProjectRecord>();
                string? error = null;
                var listedAll = false;
                // Stored projects not refreshed since this moment count as no longer listed.
                var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                try
                {
                    // Page through the open list until it ends or the page limit is reached;
                    // keyword queries follow.
                    foreach (var query in BuildQueries(source, appSettings))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Once the list has ended, the remaining list pages are skipped, but
                        // keyword searches still run.
                        if (query.Keyword is null && listedAll) continue;
                        Progress?.Invoke(new SyncProgress(
                            query.Keyword is null ? $"{name} {query.Page}페이지 수집 중…" : $"{name} '{query.Keyword}' 검색 중…",
                            source.Platform));
                        var page = await source.FetchPageAsync(query, ct);
                        foreach (var item in page.Items)
                            batch.TryAdd(item.Key, item);
                        // Spaces out plain HTTP requests to a source. Browser-driven sources skip
                        // the pause.
                        if (!source.RequiresBrowser)
                            await Task.Delay(RequestGap, ct);
                        if (query.Keyword is not null) continue;
                        if (page.HasMore)
                        {
                            // A page whose every item is already closed means the remaining
                            // tail is closed too — stop instead of walking to the limit.
                            if (!query.ExcludeClosed || page.Items.Count == 0) continue;
                            if (!page.Items.All(i => i.IsClosed)) continue;
                        }
                        listedAll = true;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    syncLog.Finish(logId, batch.Count, 0, "취소되었습니다.");
                    throw;
                }
                catch (Exception ex)
                {
                    // Login-style exceptions already carry a user-facing message, so they get no
                    // platform prefix.
                    error = ex is LoginRequiredException or SoomgoNotProException ? ex.Message : $"{name}: {ex.Message}";
                    errors.Add(error);
                    Log.Error($"sync {source.Platform} failed", ex);
                }
                if (source.Notice is { } note) notices.Add(note);

                // Partial batches from a failed source are still scored and stored.
                foreach (var item in batch.Values)
                {
                    var m = matcher.Match(item);
                    item.MatchScore = m.Score;
                    item.Matched = m.Matched;
                }
                // Must be computed before Upsert, otherwise every item in the batch would already
                // look stored.
                var known = batch.Count == 0 ? [] : batch.Keys.Where(k => projects.Get(k) is not null).ToHashSet();
                var result = projects.Upsert(batch.Values);
                // Only sources that enumerate every open post (no keyword search) can tell us
                // which stored projects are no longer running.
                // Close only when the whole open list was walked. A failed run may not demote
                // what it managed to collect, a page limit may not either, and the explicit
                // closed-filter states must not trigger clean-up at all.
                var closed = error is null && listedAll && source.ListsAllOpen && appSettings.ExcludeClosed
                    ? projects.CloseUnlisted(source.Platform, startedMs)
                    : 0;
                // Expiry runs even after an error or a page-limited walk.
                closed += projects.ExpireStale(source.Platform);
                if (closed > 0) Log.Info($"sync {source.Platform}: {closed} projects closed");
                fetched += batch.Count;
                added += result.Added;
                // Only posts unseen before this run, with a positive score and still open, are
                // reported as new matches.
                newMatches.AddRange(batch.Values
                    .Where(p => !known.Contains(p.Key) && p.MatchScore > 0 && !p.IsClosed));
                syncLog.Finish(logId, batch.Count, result.Added, error);
                Progress?.Invoke(new SyncProgress($"{name}: {batch.Count}건 확인, 신규 {result.Added}건", source.Platform));
            }
            var summary = new SyncSummary(fetched, added, errors, DateTimeOffset.Now, newMatches)
            {
                Notices = notices,
            };
            LastSummary = summary;
            Completed?.Invoke(summary);
            return summary;
        }
        finally
        {
            SetRunning(false);
            // The gate is released only after IsRunning is cleared, so listeners never see a
            // second run start while the flag is still true.
            _gate.Release();
        }
    }

    private const int MaxKeywordQueries = 12;
    private static readonly TimeSpan RequestGap = TimeSpan.FromMilliseconds(800);

    /// Stack-first mode pages fewer list pages and adds a search per selected
    /// stack keyword; the plain mode pages twice as far through the list.
    public static IEnumerable<SourceQuery> BuildQueries(IProjectSource source, AppSettings s)
    {
        if (source.RequiresBrowser)
        {
            // Browser-driven sources get exactly one first-page list query.
            yield return new SourceQuery(1, null, false, true);
            yield break;
        }
        var stackFirst = s.SearchMode == SearchMode.Stack && s.SelectedStacks.Count > 0;
        // Example: PagesPerSource 3 gives 3 pages in stack-first mode and 6 in plain mode; a value
        // of 0 still gives 1.
        var pages = Math.Max(1, stackFirst ? s.PagesPerSource : s.PagesPerSource * 2);
        // A source may ask for at least this many pages of its list.
        if (source.ListPages is { } listCap) pages = Math.Max(pages, listCap);
        for (var page = 1; page <= pages; page++)
            yield return new SourceQuery(page, null, stackFirst, s.ExcludeClosed);

        if (!stackFirst || !source.SupportsKeyword) yield break;
        // Caps keyword searches at 12 per source, however many stacks are selected.
        var keywords = TechStackCatalog.Resolve(s.SelectedStacks).Take(MaxKeywordQueries).ToList();
        foreach (var stack in keywords)
            yield return new SourceQuery(1, stack.SearchKeyword, false, s.ExcludeClosed);
    }

    /// Recomputes match scores after the selected stacks change.
    public void RecomputeMatches()
    {
        var s = settings.Load();
        var matcher = StackMatcher.For(s.SelectedStacks);
        projects.UpdateMatches(projects.All().Select(p =>
        {
            var m = matcher.Match(p);
            return (p.Key, m.Score, System.Text.Json.JsonSerializer.Serialize(m.Matched));
        }));
    }

    /// Returns the cached description, fetching the full posting if needed.
    public async Task<string?> EnsureDescriptionAsync(ProjectRecord project, CancellationToken ct = default)
    {
        var cached = project.Description;
        // A stored preview containing the login marker is refetched. Soomgo descriptions are
        // always refetched and never written back.
        var isPreview = cached?.Contains("로그인하면 전체 내용") ?? false;
        if (!string.IsNullOrWhiteSpace(cached) && !isPreview && project.PlatformId != PlatformId.Soomgo) return cached;
        var source = SourceFor(project.PlatformId);
        if (source is null) return cached;
        try
        {
            var fetched = await source.FetchDescriptionAsync(project, ct);
            if (string.IsNullOrWhiteSpace(fetched)) return cached;
            if (fetched != cached && project.PlatformId != PlatformId.Soomgo)
            {
                projects.SetDescription(project.Key, fetched);
                project.Description = fetched;
                var matcher = StackMatcher.For(settings.Load().SelectedStacks);
                var m = matcher.Match(project);
                // The score is recomputed because the full description can add or remove matched
                // stacks.
                projects.UpdateMatches(new[]
                {
                    (project.Key, m.Score, System.Text.Json.JsonSerializer.Serialize(m.Matched)),
                });
            }
            return fetched;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Warn("description fetch failed for " + project.Key + ": " + ex.Message);
            return cached;
        }
    }

    public void StartAutoSync()
    {
        // Cancels any previous loop so only one auto-sync loop stays active.
        _autoCts?.Cancel();
        var cts = _autoCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // The interval is floored at 10 minutes, whatever the setting says.
                var minutes = Math.Max(10, settings.Load().SyncIntervalMinutes);
                var last = syncLog.LastSuccess();
                // With no recorded successful sync, the wait is zero, so a run starts immediately.
                var wait = last is null ? TimeSpan.Zero : last.Value.AddMinutes(minutes) - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    // The loop sleeps at most 5 minutes at a time, so a changed interval or a
                    // manual sync takes effect within that time.
                    try { await Task.Delay(wait < TimeSpan.FromMinutes(5) ? wait : TimeSpan.FromMinutes(5), cts.Token); }
                    catch (OperationCanceledException) { return; }
                    continue;
                }
                try { await RunAsync(ct: cts.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { Log.Error("auto sync failed", ex); }
                // The one-minute pause keeps back-to-back runs at least a minute apart, including
                // after a failed run.
                try { await Task.Delay(TimeSpan.FromMinutes(1), cts.Token); }
                catch (OperationCanceledException) { return; }
            }
        });
    }

    public void StopAutoSync() => _autoCts?.Cancel();

    private void SetRunning(bool value)
    {
        IsRunning = value;
        RunningChanged?.Invoke();
    }
}
