using System.Text.Json.Nodes;
using Solrenor.Contracts;
using Solrenor.Core.Ai;
using Solrenor.Core.Bidding;
using Solrenor.Core.Matching;
using Solrenor.Core.Models;
using Solrenor.Core.Storage;
using Solrenor.Core.Sync;

namespace Solrenor.Core.Applying;

/// <summary>
/// 지원서를 채우고 제출합니다. 제출은 내장 브라우저로 사이트에서 합니다.
///
/// 찾을 칸은 내장 JS가 양식에서 직접 읽은 라벨과 선택지이고, 답은 AI가 씁니다 (ApplicationWriter).
/// AI가 없으면 입찰 초안의 값만 맞는 칸에 들어가고,
/// 프로젝트마다 다른 칸은 제출 전에 보여 주고 직접 고치거나 채우게 합니다.
/// </summary>
public sealed class ApplicationService
{
    private const int AutoPreparePerSync = 3;

    private readonly ProjectRepository _projects;
    private readonly ApplicationStore _store;
    private readonly BidDraftService _bids;
    private readonly MemoryStore _memory;
    private readonly SettingsStore _settings;
    private readonly SyncService _sync;
    private readonly AiAccess _ai;
    /// <summary>
    /// The gate serializes prepare, submit and withdraw across this service. OpenManagePageAsync
    /// does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// 준비·제출 한 번의 상한.
    /// </summary>
    private static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(4);

    public ApplicationService(
        ProjectRepository projects, ApplicationStore store, BidDraftService bids, MemoryStore memory,
        SettingsStore settings, SyncService sync, AiAccess ai)
    {
        _ai = ai;
        _projects = projects;
        _store = store;
        _bids = bids;
        _memory = memory;
        _settings = settings;
        _sync = sync;

        // 새 프로젝트에 지원서를 미리 만들어 둡니다.
        sync.Completed += summary =>
        {
            // The task is not awaited, so the Completed handler returns at once and preparation
            // runs on the thread pool.
            if (summary.NewMatches.Count > 0)
                _ = Task.Run(() => PrepareNewMatchesAsync(summary.NewMatches));
        };
    }

    public IApplyBrowser? Browser { get; set; }

    public event Action<ApplicationRecord, string, string, bool>? Notice;

    public ApplicationRecord? Get(string projectKey) => _store.Get(projectKey);
    public List<ApplicationRecord> All() => _store.All();

    public static ApplySite? SiteOf(PlatformId p) => ApplySites.Find(p);

    /// <summary>
    /// 오늘 자동으로 보낼 수 있는 건수. 설정의 자동 제출 한도에서 오늘 보낸 건을 뺍니다.
    /// </summary>
    public int AutoLeftToday() =>
        Math.Max(0, _settings.Load().AutoApplyDailyLimit - _store.AutomaticSince(new DateTimeOffset(DateTime.Today)));

    // ───────── 지원서 준비 ─────────

    /// <summary>
    /// 지원서를 준비합니다. 사이트의 양식을 읽고, 칸마다 채울 값과 출처를 정해 저장합니다.
    /// 사용자가 직접 고친 값은 그대로 둡니다.
    /// </summary>
    public async Task<ApplicationRecord> PrepareAsync(string projectKey, CancellationToken ct = default)
    {
        var (project, site) = Target(projectKey);
        if (project.IsClosed)
            throw new InvalidOperationException("마감된 프로젝트입니다.");
        var browser = Browser ?? throw new InvalidOperationException("내장 브라우저가 없어 지원서를 준비할 수 없습니다.");

        var before = _store.Get(projectKey);
        // Any status that may mean the application already reached the site blocks re-preparing,
        // so answers are never reset under a sent application.
        if (before?.Status is ApplicationStatus.Submitting or ApplicationStatus.Submitted or ApplicationStatus.Unconfirmed or ApplicationStatus.Successful or ApplicationStatus.Withdrawing)
            throw new InvalidOperationException("이미 제출한 지원서입니다.");

        var formUrl = site.FormUrl(project);
        // The record is saved as Preparing before waiting on the gate, so it is visible while
        // another run holds the gate. Earlier answers and CreatedAt carry over.
        var record = Save(new ApplicationRecord
        {
            ProjectKey = projectKey,
            Platform = project.PlatformId,
            Title = project.Title,
            FormUrl = formUrl,
            Status = ApplicationStatus.Preparing,
            Answers = before?.Answers ?? [],
            CreatedAt = before?.CreatedAt ?? DateTimeOffset.Now
        });

        // 지원서 작업은 한 번에 하나씩 합니다.
        await _gate.WaitAsync(ct);
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        runCts.CancelAfter(RunTimeout);
        try
        {
            // Draft generation runs under runCts, so its time counts against RunTimeout.
            var draft = _bids.Get(projectKey) ?? await _bids.GenerateAsync(projectKey, ct: runCts.Token);
            var page = await browser.OpenAsync(projectKey, new Uri(formUrl), project.Title, runCts.Token);

            var form = await ReadFormAsync(page, site, project.PlatformId, runCts.Token);
            if (form.State == "login")
                return Fail(record, $"{PlatformInfo.DisplayName(project.PlatformId)} 로그인이 필요합니다. 브라우저 · 로그인에서 로그인한 뒤 다시 준비해 주세요.", page);
            if (form.Controls.Count == 0)
            {
                // There are no fields, but the site shows an existing application. The record is
                // marked Submitted, and any earlier SubmittedAt is kept.
                if (form.Applied)
                    return Save(record with { Status = ApplicationStatus.Submitted, SubmittedAt = record.SubmittedAt ?? DateTimeOffset.Now, Note = "사이트에 이미 지원한 프로젝트로 나옵니다." });
                if (site.SendsItself)
                    // 지원 조건을 충족하지 못하면 입력칸 없이 안내만 보입니다.
                    return Fail(record, "지원 양식을 찾지 못했습니다. 사이트에서 지원 조건(프로필 등록 등)을 확인해 주세요." +
                        (form.Text is { Length: > 0 } t ? "\n페이지: " + t[..Math.Min(t.Length, 140)] + "…" : ""), page);
                // 제출 버튼으로 바로 지원하는 사이트도 지원 페이지가 있으면 준비된 것입니다.
                return Save(record with { Status = ApplicationStatus.Ready, Answers = [], Error = null,
                    Note = "이 사이트는 입력할 칸 없이 버튼으로 지원합니다. '확인하고 제출'을 누르면 지원 페이지를 열어 드립니다." });
            }

            // 상세 내용을 확인한 뒤 답을 씁니다.
            var description = await _sync.EnsureDescriptionAsync(project, runCts.Token);
            var (answers, note) = await WriteAsync(project, description, draft, form.Controls, before?.Answers, runCts.Token);

            // 채운 값에 따라 새 칸이 나오는 양식이 있으므로, 채운 뒤 다시 읽어 새 칸이 있으면 그 칸도 씁니다. 최대 두 번 합니다.
            var rounds = 0;
            // This runs at most two fill-and-read passes. Answers written after the second read
            // are saved, but they reach the page only at submission, when FillAsync writes all
            // answers.
            while (rounds++ < 2)
            {
                await page.RunAsync(ApplyScript.Fill(site, answers), TimeSpan.FromSeconds(1), runCts.Token);

                var raw = await page.RunAsync(ApplyScript.Read(site, 2), TimeSpan.Zero, runCts.Token);
                var more = ApplyScript.ParseRead(raw);
                var known = answers.Select(a => a.Control.Key).ToHashSet();
                var added = more?.Controls.Where(c => !known.Contains(c.Key)).ToList() ?? [];
                if (added.Count == 0)
                    break;

                var extra = await WriteAsync(project, description, draft, added, before?.Answers, runCts.Token);
                // Ordered keeps the first answer for each key, so existing answers win over new
                // ones, and it follows the form's order. more is non-null here because added is
                // non-empty.
                answers = Ordered(more!.Controls, answers.Concat(extra.answers));
            }

            return Save(record with
            {
                Status = ApplicationRecord.ReviewStatus(answers),
                Answers = answers,
                Note = note,
                Error = null
            });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail(record, "지원서 준비 시간이 초과되었습니다.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"prepare application {projectKey} failed", ex);
            return Fail(record, "지원서 준비 실패: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 준비한 지원서를 보냅니다. 제출 단계를 저장하고, 확인하지 못하면 알려 줍니다.
    /// automatic이면 확인 없이 바로 보낼 수 있는 건만 보냅니다. Settings.AutoApplyDailyLimit 참고.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// 준비되지 않은 지원서이거나 칸을 다 채우지 않았습니다.
    /// </exception>
    public async Task<ApplicationRecord> SubmitAsync(string projectKey, bool automatic = false, CancellationToken ct = default)
    {
        var (project, site) = Target(projectKey);
        var browser = Browser ?? throw new InvalidOperationException("내장 브라우저가 없어 제출할 수 없습니다.");
        var record = _store.Get(projectKey) ?? throw new InvalidOperationException("먼저 지원서를 준비해 주세요.");
        // A Failed record may be submitted again. An Unconfirmed one may not, because the earlier
        // attempt may have gone through.
        if (record.Status is not (ApplicationStatus.Ready or ApplicationStatus.Failed))
            throw new InvalidOperationException(record.Status == ApplicationStatus.NeedsInput
                ? $"필수 칸 {record.MissingCount}개를 채워 주세요."
                : "지금은 제출할 수 없는 상태입니다.");
        // This also checks Failed records, which pass the status check whatever their missing
        // count.
        if (record.MissingCount > 0)
            throw new InvalidOperationException($"필수 칸 {record.MissingCount}개를 채워 주세요.");

        if (automatic)
        {
            var reason = CanSendAutomatically(record);
            if (reason is not null)
                throw new InvalidOperationException(reason);
        }

        await _gate.WaitAsync(ct);
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        runCts.CancelAfter(RunTimeout);
        // This is a snapshot of the Ready or Failed record. Failures that happen before any button
        // press pass it to Fail, so the answers stay as they were before the attempt.
        var before = record;
        try
        {
            var page = await browser.OpenAsync(projectKey, new Uri(record.FormUrl), project.Title, runCts.Token);

            // 스스로 보내지 않는 사이트는 채운 지원 페이지를 열어 사용자가 직접 제출하게 합니다.
            if (!site.SendsItself)
            {
                // The status stays Ready. The user submits on the site and then calls
                // MarkSubmitted.
                if (record.Answers.Count > 0)
                    await FillAsync(page, site, record, runCts.Token);
                page.Show();
                return Save(record with { Status = ApplicationStatus.Ready, Error = null,
                    Note = "채워 넣은 지원 페이지를 열었습니다. 사이트에서 내용을 확인하고 제출 버튼을 직접 누른 뒤 '제출 완료로 표시'를 눌러 주세요." });
            }

            // From this save on, an error that cannot show nothing was sent ends as Unconfirmed,
            // not Failed. A Failed record can be submitted again, which would risk a second
            // application.
            record = Save(record with { Status = ApplicationStatus.Submitting, Error = null, Automatic = automatic });

            var form = await ReadFormAsync(page, site, project.PlatformId, runCts.Token);
            if (form.State == "login")
                return Fail(before, $"{PlatformInfo.DisplayName(project.PlatformId)} 로그인이 필요합니다.", page);
            if (form.Controls.Count == 0)
            {
                // The site shows an existing application, so this counts as sent.
                if (form.Applied)
                    return Sent(project, record with { Note = "사이트에 이미 지원한 프로젝트로 나옵니다." }, automatic);
                return Fail(before, "지원 양식을 찾지 못했습니다.", page);
            }

            // 지원서를 준비한 뒤 생긴 필수 칸이 있으면 제출하지 않고 채우게 합니다.
            var known = record.Answers.Select(a => a.Control.Key).ToHashSet();
            var fresh = form.Controls.Where(c => !known.Contains(c.Key)).ToList();
            // Only new required fields stop the submission. New optional fields are left unfilled.
            if (fresh.Any(c => c.Required))
            {
                var all = Ordered(form.Controls, record.Answers.Concat(fresh.Select(c =>
                    new ApplyAnswer(c, null, AnswerSource.Empty, "사이트 양식에 새로 생긴 칸입니다."))));
                return Save(record with { Status = ApplicationStatus.NeedsInput, Answers = all, Error = "사이트 양식이 바뀌어 새 칸을 채워야 합니다." });
            }

            var filled = await FillAsync(page, site, record, runCts.Token);

            // 필수 칸을 양식에서 찾지 못했으면 제출하지 않습니다.
            var missing = record.Answers.Where(a => !a.IsEmpty && a.Control.Required
                && (filled?.NotFound.Contains(a.Control.Key) ?? true)).ToList();
            if (filled is null || missing.Count > 0)
                return Fail(before, "양식에서 칸을 찾지 못했습니다: "
                    + string.Join(", ", missing.Select(a => Short(a.Control.Label))), page);

            // 다음 버튼과 제출 버튼을 차례로 누릅니다.
            for (var i = 0; i < site.SubmitButtons.Count; i++)
            {
                var press = ApplyScript.ParsePage(await page.RunAsync(
                    ApplyScript.Press(site, i), TimeSpan.FromSeconds(4), runCts.Token));
                if (press?.State == "clicked")
                {
                    await Task.Delay(TimeSpan.FromSeconds(1.5), runCts.Token);
                    continue;
                }
                // If the first button was not clicked but the script returned a result, nothing
                // was pressed and the submission fails cleanly. A null result, or a later button
                // that was not found, falls through to the result check, because a press may
                // already have taken effect.
                if (press is not null && i == 0)
                    return Fail(before, Said("제출 버튼을 찾지 못했습니다.", press.Messages), page);
                break;
            }
            return await ResultAsync(page, site, project, record, before, automatic, runCts.Token);
        }
        // 제출 중에 끊기면 보냈는지 알 수 없으므로 실패가 아니라 미확인으로 둡니다.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the run timeout reaches this catch, because the filter excludes caller
            // cancellation. Once the record was saved as Submitting, a button may already have
            // been pressed, so it becomes Unconfirmed. Before that save nothing was sent, so the
            // pre-submit record is marked Failed.
            return record.Status == ApplicationStatus.Submitting
                ? Unconfirmed(record, "제출 결과를 시간 안에 확인하지 못했습니다. 사이트의 지원 내역에서 확인해 주세요.")
                : Fail(before, "제출 시간이 초과되었습니다.");
        }
        catch (OperationCanceledException) when (record.Status == ApplicationStatus.Submitting)
        {
            // If the caller cancels after the Submitting save, the record is set to Unconfirmed
            // and the exception is rethrown. If the caller cancels before that save, the exception
            // propagates and the stored record is left unchanged.
            Unconfirmed(record, "제출 중에 중단되었습니다. 사이트의 지원 내역에서 확인해 주세요.");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"submit application {projectKey} failed", ex);
            return record.Status == ApplicationStatus.Submitting
                ? Unconfirmed(record, "제출 중 오류: " + ex.Message + ". 사이트의 지원 내역에서 확인해 주세요.")
                : Fail(before, "제출 실패: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 자동으로 보낼 수 있는지 판단합니다. 거절할 때는 사람이 읽을 이유를 돌려주고, 보낼 수 있으면 null입니다.
    /// </summary>
    public string? CanSendAutomatically(ApplicationRecord record)
    {
        var settings = _settings.Load();
        if (settings.ApplyMode != ApplyMode.Auto)
            return "확인 후 제출 방식입니다.";

        var site = SiteOf(record.Platform);
        if (site is null || !site.AutoSubmit)
            return $"{PlatformInfo.DisplayName(record.Platform)}은(는) 자동 제출을 지원하지 않아 확인 후 제출합니다.";
        if (record.Status != ApplicationStatus.Ready)
            return $"필수 칸 {record.MissingCount}개를 채워야 합니다.";
        if (record.QuestionCount > 0)
            return $"AI가 물어본 칸이 {record.QuestionCount}개 있습니다.";
        if (AutoLeftToday() <= 0)
            return $"오늘 자동 제출 한도({settings.AutoApplyDailyLimit}건)를 다 썼습니다.";

        // 지원서 내용을 기억과 입찰 초안에 대조해 확인이 필요한 내용이 있으면 사람이 제출합니다.
        var project = _projects.Get(record.ProjectKey);
        if (project is not null)
        {
            var blocked = ApplicationGuard.Check(record, project, _memory.All(), _bids.Get(record.ProjectKey));
            if (blocked is not null)
                return $"확인이 필요한 내용이 있어 자동으로 보내지 않습니다: {blocked}";
        }
        return null;
    }

    /// <summary>
    /// 새로 들어온 기회의 지원서를 미리 준비합니다. 실패해도 동기화는 끝난 상태입니다.
    /// </summary>
    public async Task PrepareNewMatchesAsync(IReadOnlyList<ProjectRecord> matches, CancellationToken ct = default)
    {
        if (Browser is null || !_settings.Load().AutoPrepareApplications)
            return;
        // Only open projects on a supported site with no stored record are taken. They are ordered
        // by highest MatchScore first, with at most AutoPreparePerSync per sync.
        var todo = matches
            .Where(p => !p.IsClosed && SiteOf(p.PlatformId) is not null && _store.Get(p.Key) is null)
            .OrderByDescending(p => p.MatchScore)
            .Take(AutoPreparePerSync)
            .ToList();
        foreach (var p in todo)
        {
            if (ct.IsCancellationRequested)
                return;
            // 하루 건수로 제한합니다. 나머지는 다음 동기화 때 이어 갑니다.
            if (!_ai.TryAutoPrepare())
            {
                Log.Info($"auto prepare: today's limit ({_settings.Load().AutoPrepareDailyLimit}) reached");
                return;
            }
            Log.Info("auto prepare application " + p.Key);
            // Each call waits on _gate, so these run one after another.
            await PrepareAndMaybeSendAsync(p.Key, ct);
        }
    }

    public async Task<ApplicationRecord> PrepareAndMaybeSendAsync(string projectKey, CancellationToken ct = default)
    {
        ApplicationRecord record;
        try
        {
            record = await PrepareAsync(projectKey, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"prepare {projectKey}: {ex.Message}");
            return _store.Get(projectKey)!;
        }

        if (record.Status == ApplicationStatus.Failed)
        {
            Notice?.Invoke(record, "지원서 준비 실패", record.Error ?? "", false);
            return record;
        }
        return await MaybeSendAsync(record, ct);
    }

    public async Task<ApplicationRecord> MaybeSendAsync(ApplicationRecord record, CancellationToken ct = default)
    {
        var settings = _settings.Load();
        // NeedsInput passes this filter so that CanSendAutomatically can send a notice naming the
        // fields still to fill.
        if (settings.ApplyMode != ApplyMode.Auto
            || record.Status is not (ApplicationStatus.Ready or ApplicationStatus.NeedsInput))
            return record;

        var blocked = CanSendAutomatically(record);
        if (blocked is not null)
        {
            Notice?.Invoke(record, "지원서를 확인해 주세요", record.Title + ": " + blocked, true);
            return record;
        }

        // SubmitAsync repeats these checks because automatic is set.
        return await SubmitAsync(record.ProjectKey, automatic: true, ct);
    }

    /// <summary>
    /// 검토 중인 지원서를 저장합니다. 사용자가 고친 값은 직접 쓴 값으로 남겨 다시 준비해도 AI가 덮어쓰지 않습니다.
    /// </summary>
    public ApplicationRecord SaveAnswers(string projectKey, IReadOnlyDictionary<string, string> values)
    {
        var record = _store.Get(projectKey) ?? throw new KeyNotFoundException(projectKey);
        // Records in other statuses are returned unchanged and not saved.
        if (record.Status is not (ApplicationStatus.Ready or ApplicationStatus.NeedsInput or ApplicationStatus.Failed))
            return record;

        var updated = record.Answers.Select(a =>
        {
            if (!values.TryGetValue(a.Control.Key, out var v))
                return a;
            // Blank input clears the value and marks it Empty. An unchanged value keeps the
            // answer's original source. Keys that are not in the record are ignored.
            v = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            return v == a.Value ? a : a with { Value = v, Source = v is null ? AnswerSource.Empty : AnswerSource.User };
        }).ToList();

        return Save(record with
        {
            Answers = updated,
            Status = ApplicationRecord.ReviewStatus(updated),
            Error = record.Status == ApplicationStatus.Failed ? record.Error : null
        });
    }

    public void Discard(string projectKey)
    {
        // 제출이나 철회 중인 건은 지우지 않습니다.
        if (_store.Get(projectKey)?.Status is ApplicationStatus.Submitting or ApplicationStatus.Withdrawing)
            return;
        _store.Delete(projectKey);
    }

    /// <summary>
    /// 사용자가 사이트에서 직접 제출한 지원서를 제출 완료로 표시합니다.
    /// </summary>
    public ApplicationRecord MarkSubmitted(string projectKey)
    {
        var record = _store.Get(projectKey) ?? throw new KeyNotFoundException(projectKey);
        _bids.MarkSubmitted(projectKey);
        return Save(record with
        {
            Status = ApplicationStatus.Submitted,
            SubmittedAt = record.SubmittedAt ?? DateTimeOffset.Now,
            Error = null
        });
    }

    // ───────── 지원 철회 ─────────

    /// <summary>
    /// 제출한 지원을 사이트에서 철회합니다. 제출함으로 보냈던 입찰 초안은 다시 열어 둡니다.
    /// </summary>
    public async Task<ApplicationRecord> WithdrawAsync(string projectKey, CancellationToken ct = default)
    {
        var (project, site) = Target(projectKey);
        var browser = Browser ?? throw new InvalidOperationException("내장 브라우저가 없어 철회할 수 없습니다.");
        var record = _store.Get(projectKey) ?? throw new KeyNotFoundException(projectKey);
        if (record.Status is not (ApplicationStatus.Submitted or ApplicationStatus.Successful))
            throw new InvalidOperationException("제출한 지원서만 철회할 수 있습니다.");
        if (!site.CanWithdraw)
            throw new InvalidOperationException(site.WithdrawNote ?? "이 사이트는 지원 철회를 지원하지 않습니다.");

        await _gate.WaitAsync(ct);
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        runCts.CancelAfter(RunTimeout);
        var before = record;
        try
        {
            record = Save(record with { Status = ApplicationStatus.Withdrawing, Error = null });
            // If ManageUrl is null, new Uri throws, and the general catch reports a failed
            // withdrawal.
            var manageUri = new Uri(site.ManageUrl!);
            var page = await browser.OpenAsync(projectKey, manageUri, project.Title, runCts.Token);
            // 지원 내역이 다 뜰 때까지 잠시 기다립니다.
            await Task.Delay(TimeSpan.FromSeconds(1.5), runCts.Token);
            var listed = await page.RunAsync(ApplyScript.Withdraw(site, project, true), TimeSpan.FromSeconds(3), runCts.Token);
            var withdraw = ApplyScript.ParsePage(listed);
            // Any state other than "clicked", including an unparseable result, stops before the
            // confirm step.
            if (withdraw?.State != "clicked")
                return WithdrawFailed(before, withdraw?.Applied == true
                    ? "지원 내역에 이 프로젝트가 있지만 취소 버튼이 없습니다. 사이트에서 직접 확인해 주세요."
                    : "지원 내역에서 이 프로젝트를 찾지 못했습니다. 사이트에서 직접 확인해 주세요.", page);

            // 취소 확인 창이 뜨면 확인합니다.
            await Task.Delay(TimeSpan.FromSeconds(1.5), runCts.Token);
            await page.RunAsync(ApplyScript.ConfirmWithdraw(site), TimeSpan.FromSeconds(3), runCts.Token);

            // 지원 내역을 다시 열어 아직 남아 있는지 확인합니다.
            await Task.Delay(TimeSpan.FromSeconds(2), runCts.Token);
            await page.GoAsync(manageUri, runCts.Token);
            await Task.Delay(TimeSpan.FromSeconds(1.5), runCts.Token);
            var raw = await page.RunAsync(ApplyScript.Withdraw(site, project, false), TimeSpan.Zero, runCts.Token);
            var after = ApplyScript.ParsePage(raw);
            // Only "listed" counts as still present. A null or any other state is taken as
            // withdrawn.
            if (after?.State == "listed")
                return WithdrawFailed(before, Said("취소 버튼을 눌렀지만 지원 내역에 아직 남아 있습니다. 사이트에서 직접 확인해 주세요.", after.Messages), page);

            Log.Info($"application {projectKey} withdrawn");
            var withdrawn = Save(record with
            {
                Status = ApplicationStatus.Withdrawn,
                WithdrawnAt = DateTimeOffset.Now,
                Error = null
            });
            // 제출함에 있던 입찰 초안은 다시 엽니다.
            var draft = _bids.Get(projectKey);
            if (draft is not null && draft.Status == "submitted")
                _bids.Reopen(draft.ProjectKey);
            Notice?.Invoke(withdrawn, "지원을 철회했습니다", PlatformInfo.DisplayName(project.PlatformId) + " · " + project.Title, true);
            return withdrawn;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return WithdrawFailed(before, "철회 시간이 초과되었습니다. 사이트의 지원 내역에서 확인해 주세요.");
        }
        catch (OperationCanceledException)
        {
            // 호출한 쪽이 멈췄으면 철회 전 상태로 되돌려 다시 철회할 수 있게 합니다.
            Save(before);
            // Saving before replaces the Withdrawing status, so withdrawal can be tried again.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"withdraw application {projectKey} failed", ex);
            return WithdrawFailed(before, "철회 실패: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 사이트의 지원 내역(없으면 지원 페이지나 원문)을 브라우저로 엽니다.
    /// </summary>
    public async Task OpenManagePageAsync(string projectKey, CancellationToken ct = default)
    {
        var (project, site) = Target(projectKey);
        var browser = Browser;
        if (browser is null)
            return;
        // The URL falls back from the site's manage page to the stored form URL, then to the
        // project page.
        var uri = site.ManageUrl ?? _store.Get(projectKey)?.FormUrl ?? project.Url;
        var page = await browser.OpenAsync(projectKey, new Uri(uri), project.Title, ct);
        page.Show();
    }

    private (ProjectRecord project, ApplySite site) Target(string projectKey)
    {
        var project = _projects.Get(projectKey) ?? throw new KeyNotFoundException(projectKey);
        var site = SiteOf(project.PlatformId) ?? throw new InvalidOperationException(
            PlatformInfo.DisplayName(project.PlatformId) + "은(는) 아직 Oijoo에서 지원할 수 없습니다. '원문 보기'로 사이트에서 지원해 주세요.");
        return (project, site);
    }

    // ───────── 브라우저 조작 ─────────

    /// <summary>
    /// 양식이 열릴 때까지 기다리며 지원 시작 버튼을 누릅니다.
    /// 로그인이 필요하면 한 번 다시 로그인해 봅니다.
    /// </summary>
    private async Task<FormRead> ReadFormAsync(IApplyPage page, ApplySite site, PlatformId platform, CancellationToken ct)
    {
        var opened = 0;
        var empty = 0;
        var relogged = false;
        while (true)
        {
            // The script receives the number of "opened" results so far. "opened" has no retry
            // limit, so only the token ends that loop; in the callers that token carries
            // RunTimeout.
            var raw = await page.RunAsync(ApplyScript.Read(site, opened), TimeSpan.Zero, ct);
            // An unparseable read counts as "none".
            var read = ApplyScript.ParseRead(raw) ?? new FormRead("none", [], false, null);
            switch (read.State)
            {
                case "form":
                    return read;
                case "opened":
                    opened++;
                    await Task.Delay(TimeSpan.FromSeconds(2.5), ct);
                    break;
                // Relogin is tried only once. A second "login" read falls to default and is
                // returned.
                case "login" when !relogged && Browser is not null:
                    relogged = true;
                    if (!await Browser.ReloginAsync(platform, ct))
                        return read;
                    // 원래 지원하려던 페이지로 돌아갑니다.
                    if (page.Url is { } back)
                        await page.GoAsync(back, ct);
                    break;
                // At most three "none" reads are made, 2 s apart. The third goes to default and is
                // returned.
                case "none" when ++empty < 3:
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                    break;
                default:
                    return read;
            }
        }
    }

    private async Task<PageResult?> FillAsync(IApplyPage page, ApplySite site, ApplicationRecord record, CancellationToken ct)
    {
        var raw = await page.RunAsync(ApplyScript.Fill(site, record.Answers), TimeSpan.Zero, ct);
        return ApplyScript.ParsePage(raw);
    }

    /// <summary>
    /// 칸마다 답을 씁니다. AI가 있으면 AI가, 없으면 입찰 초안의 값으로 채우고,
    /// 사용자가 직접 쓴 이전 값은 그대로 둡니다.
    /// </summary>
    private async Task<(List<ApplyAnswer> answers, string? note)> WriteAsync(
        ProjectRecord project, string description, BidDraftDto draft, IReadOnlyList<ApplyControl> controls,
        IReadOnlyList<ApplyAnswer>? previous, CancellationToken ct)
    {
        List<ApplyAnswer> answers;
        string? note = null;
        var provider = _ai.Create();
        if (provider is not null)
        {
            // Drafting is held only for the AI call and is released even if the call throws.
            // Parsing happens after the release.
            await _ai.Drafting.WaitAsync(ct);
            JsonObject json;
            try
            {
                json = await provider.CompleteJsonAsync(
                    ApplicationWriter.BuildRequest(project, description, _memory.All(), draft, controls), ct);
            }
            finally
            {
                _ai.Drafting.Release();
            }
            answers = ApplicationWriter.ParseAnswers(json, controls, out note);
        }
        else
        {
            answers = ApplicationWriter.FromDraft(draft, controls);
            note = "AI가 설정되지 않아 입찰 초안의 값만 맞는 칸에 넣었습니다. 나머지 칸은 직접 채워 주세요.";
        }

        // ToDictionary throws if previous holds two user answers with the same key.
        var mine = previous?
            .Where(a => a.Source == AnswerSource.User)
            .ToDictionary(a => a.Control.Key)
            ?? new Dictionary<string, ApplyAnswer>();

        // Values the user typed earlier replace the AI or draft value, matched by key. Any
        // question attached to that field is dropped.
        return (answers.Select(a => mine.TryGetValue(a.Control.Key, out var own)
            ? a with { Value = own.Value, Source = AnswerSource.User, Question = null }
            : a).ToList(), note);
    }

    /// <summary>
    /// Duplicate keys are dropped, keeping the first, and the rest are sorted by position in order.
    /// Keys not in order go last in their original order, because OrderBy is stable. order must not
    /// repeat a key, or ToDictionary throws. Example: order [a, b, c] with answers [c, x, a, a']
    /// (a' having key a) gives [a, c, x].
    /// </summary>
    private static List<ApplyAnswer> Ordered(IReadOnlyList<ApplyControl> order, IEnumerable<ApplyAnswer> answers)
    {
        var all = answers.GroupBy(a => a.Control.Key).Select(g => g.First()).ToList();
        var index = order.Select((c, i) => (c.Key, i)).ToDictionary(x => x.Key, x => x.i);
        return all.OrderBy(a => index.GetValueOrDefault(a.Control.Key, int.MaxValue)).ToList();
    }

    private ApplicationRecord Save(ApplicationRecord record)
    {
        var r = record with { UpdatedAt = DateTimeOffset.Now };
        _store.Save(r);
        return r;
    }

    private ApplicationRecord Fail(ApplicationRecord record, string error, IApplyPage? page = null)
    {
        page?.Show();
        Log.Warn($"application {record.ProjectKey}: {error}");
        return Save(record with { Status = ApplicationStatus.Failed, Error = error });
    }

    /// <summary>
    /// 철회하지 못하면 지원서를 철회 전 상태로 되돌리고 이유를 알립니다.
    /// </summary>
    private ApplicationRecord WithdrawFailed(ApplicationRecord before, string error, IApplyPage? page = null)
    {
        page?.Show();
        Notice?.Invoke(before, "지원 철회 실패", error, false);
        // The pre-withdraw status is kept, so the record stays Submitted or Successful and
        // withdrawal can be retried.
        return Save(before with { Error = error });
    }

    /// <summary>
    /// 결과를 확인하지 못한 제출은 실패가 아니라 미확인으로 둡니다. 실패로 두면 다시 눌러 두 번 보낼 수 있습니다.
    /// </summary>
    private ApplicationRecord Unconfirmed(ApplicationRecord record, string message, IApplyPage? page = null)
    {
        page?.Show();
        Log.Warn($"application {record.ProjectKey}: {message}");
        // SubmittedAt is set because the application may have reached the site.
        var submitted = Save(record with { Status = ApplicationStatus.Unconfirmed, SubmittedAt = DateTimeOffset.Now, Error = message });
        Notice?.Invoke(submitted, "제출 결과를 확인해 주세요", record.Title + ": " + message, false);
        return submitted;
    }

    private static string Said(string text, IReadOnlyList<string>? messages) =>
        messages is { Count: > 0 } ? text + "\n사이트 메시지: " + string.Join(" / ", messages) : text;

    /// <summary>
    /// Example: a 45-character label becomes its first 40 characters plus "…".
    /// </summary>
    private static string Short(string label) => label.Length <= 40 ? label : label[..40] + "…";

    private async Task<ApplicationRecord> ResultAsync(
        IApplyPage page, ApplySite site, ProjectRecord project, ApplicationRecord record, ApplicationRecord before,
        bool automatic, CancellationToken ct)
    {
        PageResult? last = null;
        // This makes up to five checks with a 2 s wait after each, about 10 s in total.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            last = ApplyScript.ParsePage(await page.RunAsync(ApplyScript.Check(site), TimeSpan.Zero, ct));
            if (last is not null && (last.Success || last.Applied))
                return Sent(project, record, automatic);
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        // If the form is still shown with site messages, the site refused the submission. Nothing
        // was sent, so the pre-submit record is marked Failed.
        if (last?.FormShown == true && last.Messages is { Count: > 0 })
            return Fail(before, Said("사이트가 제출을 받지 않았습니다.", last.Messages), page);
        // Any other outcome may have been sent, so it stays Unconfirmed.
        return Unconfirmed(record, Said(last?.FormShown == false
            ? "제출 버튼을 눌렀고 양식이 닫혔지만, 사이트의 완료 문구를 찾지 못했습니다. 사이트의 지원 내역에서 확인해 주세요."
            : "제출 버튼을 눌렀지만 결과를 확인하지 못했습니다. 사이트의 지원 내역에서 확인해 주세요.", last?.Messages), page);
    }

    private ApplicationRecord Sent(ProjectRecord project, ApplicationRecord record, bool automatic)
    {
        // SubmittedAt is always reset to now here. The already-applied branch in PrepareAsync
        // keeps an earlier time instead.
        var sent = Save(record with { Status = ApplicationStatus.Submitted, SubmittedAt = DateTimeOffset.Now, Automatic = automatic, Error = null });
        _bids.MarkSubmitted(project.Key);
        // 글로 쓴 답은 기억에 남깁니다. 기억은 1,500자까지입니다.
        for (var i = 0; i < record.Answers.Count; i++)
        {
            var a = record.Answers[i];
            // This reads as (Kind is one of the three) && !IsEmpty.
            if (a.Control.Kind is "textarea" or "text" or "number" && !a.IsEmpty)
            {
                var value = a.Value!;
                // The key uses the answer's index, so sending the same project again overwrites
                // the same entries. Example: a 2,000-character answer is stored as its first 1,500
                // characters plus "…".
                _memory.Upsert("history", $"{project.Key}|apply|{i}",
                    project.Title + " · " + Short(a.Control.Label),
                    value.Length > 1500 ? value[..1500] + "…" : value, "user");
            }
        }
        _memory.TrimHistory(200);
        Log.Info($"application {project.Key} submitted" + (automatic ? " (automatic)" : ""));
        Notice?.Invoke(sent, automatic ? "자동으로 지원했습니다" : "지원했습니다",
            PlatformInfo.DisplayName(project.PlatformId) + " · " + project.Title, true);
        return sent;
    }
}
