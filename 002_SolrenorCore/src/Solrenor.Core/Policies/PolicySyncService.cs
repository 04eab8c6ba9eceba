using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Policies;

/// <summary>
/// Fills <see cref="PolicyRepository"/> from every enabled source. One service owns the run
/// so a manual refresh cannot race the six-hourly one, and so the sync log shows exactly one
/// row per source per run.
/// </summary>
public sealed partial class PolicySyncService
{
    /// <summary>How stale the data may become before the app refreshes on open.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    readonly PolicyRepository policies;
    readonly SyncLogStore syncLog;
    readonly IReadOnlyList<IPolicySource> sources;
    readonly HttpClient? http; // for attachment downloads
    readonly string? attachmentsDir; // each policy's own folder
    readonly Func<IReadOnlyCollection<string>>? preferredGenres; // ranks what prefetch reads first
    readonly Func<IReadOnlyCollection<string>>? sourcesOff; // sources the user has switched off
    /// <summary>
    /// One permit, shared by RunAsync and RunOnDemandAsync, so a sweep and a single-source refresh
    /// never collect at the same time.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly SemaphoreSlim _filesGate = new(1, 1);

    /// <summary>Largest notice file kept on disk.</summary>
    const long MaxFileBytes = 30 * 1024 * 1024;

    public PolicySyncService(PolicyRepository policies, SyncLogStore syncLog,
        IReadOnlyList<IPolicySource> sources, HttpClient? http = null,
        string? attachmentsDir = null, Func<IReadOnlyCollection<string>>? preferredGenres = null,
        Func<IReadOnlyCollection<string>>? sourcesOff = null)
    {
        this.policies = policies;
        this.syncLog = syncLog;
        this.sources = sources;
        this.http = http;
        this.attachmentsDir = attachmentsDir;
        this.preferredGenres = preferredGenres;
        this.sourcesOff = sourcesOff;
    }

    /// <summary>True while a run is in flight.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Progress line, e.g. "Bizinfo: 1,432건" — shown under the refresh button.</summary>
    public event Action<string>? Progress;
    public event Action<PolicySyncSummary>? Completed;
    public event Action? RunningChanged;

    /// <summary>The source for one provider, whether or not it is switched on — null when
    /// there is none.</summary>
    public IPolicySource? SourceFor(PolicySource source) =>
        sources.FirstOrDefault(s => s.Source == source);

    /// <summary>False when the user switched the source off in Settings.</summary>
    public bool IsOn(PolicySource source)
    {
        // A null provider means nothing is switched off. Sources are matched by their enum name,
        // so renaming a PolicySource member turns a saved switch back on.
        var off = sourcesOff?.Invoke();
        return off is null || !off.Contains(source.ToString());
    }

    public List<PolicySource> SourcesOn() =>
        PolicySources.All.Where(IsOn).ToList();

    /// <summary>Sources the collector works through on its own schedule — the on-demand ones
    /// are fetched only when asked for.</summary>
    IEnumerable<IPolicySource> Collected => sources.Where(s => !s.OnDemand && IsOn(s.Source));

    /// <summary>
    /// When the data was last refreshed — null when it never has been. The app uses this to
    /// decide whether to refresh on open.
    ///
    /// It is the OLDEST success across the collected sources: if one source last ran four
    /// hours ago and another eleven, "is it stale" has to trip on the eleven or that one
    /// keeps showing yesterday's results while the app looks fresh.
    /// </summary>
    public DateTimeOffset? LastSuccess()
    {
        var stamps = Collected
            .Select(s => syncLog.LastSuccess("policy:" + s.Source))
            .ToList();
        // A source that has never succeeded makes the whole app stale. So does having no collected
        // sources, so the result is null rather than the minimum of the rest.
        if (stamps.Count == 0 || stamps.Any(t => t is null)) return null;
        return stamps.Min();
    }

    /// <summary>
    /// Refreshes every collected source unless they ran recently. Safe to call from app
    /// open — returns immediately when the data is fresh, so a quick reopen costs nothing.
    /// </summary>
    /// <param name="onlyIfUsed">skip entirely when nothing has been collected yet — a new user
    /// should not trigger a full pull the moment they open the app</param>
    public Task<PolicySyncSummary?> RunIfStaleAsync(bool onlyIfUsed,
        CancellationToken ct = default)
    {
        // && binds tighter than ||, so this reads (onlyIfUsed && empty) || no collected sources.
        // With nothing to collect it returns null whatever onlyIfUsed says.
        if (onlyIfUsed && policies.Count() == 0 || !Collected.Any())
            return Task.FromResult<PolicySyncSummary?>(null);

        var last = LastSuccess();
        if (last is not null && DateTimeOffset.UtcNow - last < Interval)
            return Task.FromResult<PolicySyncSummary?>(null);

        return RunAsync(ct);
    }

    /// <summary>Pulls every source. Never reenters — a second call while running returns
    /// null rather than collecting twice.</summary>
    public async Task<PolicySyncSummary?> RunAsync(CancellationToken ct = default)
    {
        // A zero timeout makes a busy gate return false at once instead of queueing. The try
        // starts only after the permit is taken, so Release never runs for a call that did not
        // acquire it.
        if (!await _gate.WaitAsync(0, ct))
            return null;

        SetRunning(true);
        try
        {
            int fetched = 0, added = 0;
            var errors = new List<string>();

            // Serial, and every source is given what it already holds: the government boards
            // are slow and strict, and parallel pulls trip their rate limits mid-run — which
            // looks like success (zero results) rather than like an error.
            foreach (var source in Collected)
            {
                // A cancelled run throws out of CollectAsync and ends the loop. The remaining
                // sources, MarkDuplicates and Completed are skipped, while finally still frees the
                // gate.
                var (sourceFetched, sourceAdded, error) = await CollectAsync(source, ct);
                fetched += sourceFetched;
                added += sourceAdded;
                if (error is not null) errors.Add(error);
            }

            // Set once at the end rather than per source.
            policies.MarkDuplicates();

            var summary = new PolicySyncSummary(fetched, added, errors, DateTimeOffset.Now);
            // Handlers run while IsRunning is still true and the gate is held. An exception from a
            // handler reaches the caller.
            Completed?.Invoke(summary);

            // Staff look at the policies, not at the links: each one's announcement is read
            // once here, whether or not the person ever asks — by the time they do, it is
            // already on disk. Off the caller's task: reading ~40 boards takes a minute and
            // must not hold the run open.
            if (http is not null && attachmentsDir is not null)
                _ = Task.Run(async () =>
                {
                    // CancellationToken.None lets the prefetch outlive a cancelled caller. Its
                    // failures are only logged, because nothing awaits this task.
                    try { await PrefetchAsync(PrefetchPerRun, CancellationToken.None); }
                    catch (Exception ex) { Log.Error("attachment prefetch failed", ex); }
                });

            return summary;
        }
        finally
        {
            SetRunning(false);
            _gate.Release();
        }
    }

    /// <summary>Refreshes one source regardless of schedule — the button for sources that are
    /// left alone, because pulling them in the background is slow and strict.</summary>
    public async Task<PolicySyncSummary?> RunOnDemandAsync(PolicySource which,
        CancellationToken ct = default)
    {
        // SourceFor ignores the Settings switches, so a source that is switched off still runs
        // when asked for by name.
        var source = SourceFor(which);
        if (source is null) return null;

        if (!await _gate.WaitAsync(0, ct))
            return null;

        SetRunning(true);
        try
        {
            var (fetched, added, error) = await CollectAsync(source, ct);
            policies.MarkDuplicates();
            var summary = new PolicySyncSummary(fetched, added,
                error is null ? Array.Empty<string>() : new[] { error },
                DateTimeOffset.Now);
            Completed?.Invoke(summary);
            return summary;
        }
        finally
        {
            SetRunning(false);
            _gate.Release();
        }
    }

    /// <summary>When one source last refreshed — its own button shows this rather than the
    /// app-wide stamp, which says nothing about the sources the sweep skips.</summary>
    public DateTimeOffset? LastSuccess(PolicySource which) =>
        syncLog.LastSuccess("policy:" + which);

    async Task<(int fetched, int added, string? error)> CollectAsync(
        IPolicySource source, CancellationToken ct)
    {
        var label = PolicySources.DisplayName(source.Source);
        // The log row is opened before the fetch. A cancellation rethrown below skips Upsert,
        // Close and Finish alike.
        var logId = syncLog.Start("policy:" + source.Source);

        // Taken before the fetch, and only committed once it came back whole — stopping
        // partway through a board has to look exactly like never looking at it.
        var startedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string? error = null;
        // Starts empty, so a failed fetch upserts nothing and reports zero fetched.
        var items = new List<PolicyRecord>();
        try
        {
            items = await source.FetchOpenAsync(
                policies.Keys(source.Source),
                new Reporter(message => Progress?.Invoke(message)), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown. An HttpClient timeout also surfaces
            // as TaskCanceledException, but with ct not cancelled it falls through to the next
            // catch and becomes a per-source error.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Xml.XmlException or TimeoutException or InvalidOperationException)
        {
            error = $"{label}: {ex.Message}";
            Log.Error($"policy sync {source.Source} failed", ex);
        }

        var result = policies.Upsert(items);
        // The start stamp is committed only when there is no error, at least one item, and the
        // source reports a complete fetch. Otherwise it is null, so an empty or partial pull never
        // counts as a finished board.
        policies.Close(source.Source,
            error is null && items.Count > 0 && source.LastFetchComplete ? startedMs : null);
        // The count is everything the board returned, while Added counts only new rows.
        syncLog.Finish(logId, items.Count, result.Added, error);

        Progress?.Invoke($"{label}: {items.Count}건 확인, 신규 {result.Added}건");
        return (items.Count, result.Added, error);
    }

    /// <summary>Carries a progress string from a source's pagination loop — declared as a type
    /// because a lambda cannot stand in for an interface.</summary>
    sealed class Reporter(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    /// <summary>
    /// How much of a policy is worth sending anywhere — the record the APIs handed us, or the
    /// notice itself once it has been read. An agent that asks for the detail gets the body
    /// too: it holds the actual numbers the question is about.
    /// </summary>
    /// <param name="policy">The policy to read.</param>
    /// <returns>The description; empty when there is nothing to read.</returns>
    public async Task<string> EnsureDescriptionAsync(PolicyRecord policy,
        CancellationToken ct = default) =>
        (await EnsureDetailAsync(policy, download: false, ct)).Description;

    /// <summary>How many announcements the background run reads ahead of time.</summary>
    public const int PrefetchPerRun = 40;

    /// <summary>Reads ahead the announcements of the government boards the user still has on.
    ///
    /// Skips notices already downloaded, and caps at <paramref name="max"/> so the first
    /// run on a big account finishes in minutes rather than hours and leaves the rest to the
    /// runs that follow.</summary>
    /// <returns>How many announcements were read.</returns>
    public async Task<int> PrefetchAsync(int max, CancellationToken ct)
    {
        // Only as many notices as the user is still looking at — downloading what they
        // switched off would be the background work the switches are meant to stop.
        var todo = policies.NeedingFiles(
            new[] { PolicySource.Bizinfo, PolicySource.Egbiz, PolicySource.Nipa, PolicySource.Kiria, PolicySource.University }
                .Where(IsOn).Select(s => s.ToString()).ToArray(), preferredGenres?.Invoke() ?? [], max);

        foreach (var policy in todo)
        {
            ct.ThrowIfCancellationRequested();
            await EnsureDetailAsync(policy, download: true, ct);

            // Paced — the boards are slow to answer.
            await Task.Delay(FileGap, ct);
        }

        if (todo.Count > 0) Log.Info($"attachments: read {todo.Count} announcements ahead");
        return todo.Count;
    }

    /// <summary>
    /// At 800 ms per notice, a full run of 40 spends at least 32 s just waiting.
    /// </summary>
    static readonly TimeSpan FileGap = TimeSpan.FromMilliseconds(800);

    /// <summary>A name safe to use as a file name — some titles carry characters a path
    /// cannot.</summary>
    static string SafeName(string name)
    {
        // The separators are added explicitly because GetInvalidFileNameChars varies by platform.
        // On Unix it holds little more than '/' and '\0'.
        var invalid = Path.GetInvalidFileNameChars().Concat([':', '/', '\\']).ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A name that is empty after trimming becomes "file". Anything over 120 chars keeps its
        // first 80 and last 40, so the extension survives: a 200-char name keeps 0–79 and 160–199.
        return safe.Length <= 120 ? safe.Length == 0 ? "file" : safe : safe[..80] + safe[^40..];
    }

    void SetRunning(bool value)
    {
        // Set before the event fires, so handlers read the new value.
        IsRunning = value;
        RunningChanged?.Invoke();
    }
}
