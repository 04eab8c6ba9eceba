using System.Text;
using System.Text.Json.Nodes;
using Solrenor.Contracts;
using Solrenor.Core.Ai;
using Solrenor.Core.Models;
using Solrenor.Core.Storage;
using Solrenor.Core.Sync;

namespace Solrenor.Core.Bidding;

/// <summary>
/// 프로젝트 상세를 읽고 입찰 초안(필드 세트)을 만든다.
///
/// 원칙 — 값은 꾸며 내지 않는다.
///   1) 메모리에 있는 값(프로필/작업 방식/직접 입력으로 학습된 규칙)은 재사용한다. source=memory
///   2) AI에게는 "근거가 있으면 쓰고, 없으면 쓰지 말고 질문을 만들라"고 지시한다.
///      근거가 없는 필드는 value가 비고 decided=false, question에 표시할 질문이 온다.
///      → source=empty. 사용자는 그 필드에만 손댄다.
///   3) 사용자가 질문에 답한 값은 memory(history + learned)에 기록해 다음 프로젝트에서 재사용한다.
/// </summary>
public sealed class BidDraftService
{
    private readonly ProjectRepository _projects;
    private readonly DraftStore _drafts;
    private readonly MemoryStore _memory;
    private readonly SettingsStore _settings;
    private readonly SyncService _sync;

    public BidDraftService(
        ProjectRepository projects, DraftStore drafts, MemoryStore memory, SettingsStore settings, SyncService sync)
    {
        _projects = projects; _drafts = drafts; _memory = memory; _settings = settings; _sync = sync;
    }

    public BidDraftDto? Get(string projectKey) => _drafts.Get(projectKey);

    /// <summary>초안을 생성(또는 보강)한다. AI가 없으면 결정론적 채움만 하고 종료한다.</summary>
    public async Task<BidDraftDto> GenerateAsync(string projectKey, bool regenerateAll = false, CancellationToken ct = default)
    {
        var project = _projects.Get(projectKey) ?? throw new KeyNotFoundException(projectKey);
        var description = await _sync.EnsureDescriptionAsync(project, ct);
        var existing = _drafts.Get(projectKey);
        var mem = _memory.All();
        var profile = mem.Where(m => m.Category == "profile").ToDictionary(m => m.Key, m => m.Value);
        var fields = new Dictionary<string, BidFieldDto>();
        var toAsk = new List<BidFieldDef>();

        foreach (var def in BidFieldCatalog.All)
        {
            var prior = existing?.Fields.FirstOrDefault(f => f.Key == def.Key);

            // 이미 손댄 필드는 다시 만들지 않는다.
            if (!regenerateAll && prior is not null && prior.Source == FieldSource.Manual && !prior.NeedsInput)
            {
                fields[def.Key] = prior;
                continue;
            }

            // 프로필(회신 시간, 연락처 등)처럼 항상 같은 값인 항목은 AI 호출 없이 메모리에서 채운다.
            if (def.Scope == FieldScope.Profile && profile.TryGetValue(def.Key, out var stored)
                && !string.IsNullOrWhiteSpace(stored))
            {
                fields[def.Key] = Field(def, stored, FieldSource.Memory);
                continue;
            }

            toAsk.Add(def);
            // Every field left for the AI first gets an empty placeholder with ManualHint. If
            // there is no provider, or the model omits a key, the field still exists. The lookup
            // when building the draft depends on every catalog key being present.
            fields[def.Key] = Field(def, null, FieldSource.Empty, ManualHint);
        }

        string? memo = null;
        if (toAsk.Count > 0)
        {
            var provider = AiProviderFactory.Create(_settings.Load());
            if (provider is null)
            {
                memo = "AI가 설정되지 않아 메모리에 있는 항목만 채웠습니다. 설정에서 AI를 연결하면 나머지도 자동 작성됩니다.";
            }
            else
            {
                var request = BuildRequest(project, description, mem, toAsk);
                var root = await provider.CompleteJsonAsync(request, ct);

                // A blank memo becomes null, so the draft's Note stays null rather than empty.
                memo = root["memo"]?.GetValue<string>();
                if (string.IsNullOrEmpty(memo)) memo = null;

                var items = root["fields"]?.AsArray() ?? new JsonArray();
                foreach (var n in items)
                {
                    if (n is not JsonObject o) continue;
                    var key = o["key"]?.GetValue<string>();
                    var def = key is null ? null : BidFieldCatalog.Find(key);
                    if (def is null || !toAsk.Contains(def)) continue;   // 모델이 범위 밖 필드를 건드린 경우 무시

                    var value = o["value"]?.GetValue<string>()?.Trim();
                    var decided = o["decided"]?.GetValue<bool>() ?? false;
                    var question = o["question"]?.GetValue<string>()?.Trim();

                    // A value counts as AI-written only when decided is true and the text is
                    // non-blank. Otherwise the field stays empty, showing the model's question or
                    // UndecidedHint.
                    fields[def.Key] = decided && !string.IsNullOrWhiteSpace(value)
                        ? Field(def, value, FieldSource.Ai)
                        : Field(def, null, FieldSource.Empty, string.IsNullOrWhiteSpace(question) ? UndecidedHint : question);
                }
            }
        }

        var draft = new BidDraftDto
        {
            ProjectKey = projectKey,
            Fields = BidFieldCatalog.All.Select(d => fields[d.Key]).ToList(),
            UpdatedAt = DateTimeOffset.Now,
            Status = "draft",
            Note = memo,
        };
        _drafts.Save(draft);
        return draft;
    }

    /// <summary>사용자가 손본 초안을 저장하고, 값을 채운(또는 고친) 필드를 메모리로 흡수한다.</summary>
    public async Task<(BidDraftDto Draft, int Learned)> SaveAsync(
        string projectKey, IReadOnlyList<BidFieldDto> edited, CancellationToken ct = default)
    {
        var project = _projects.Get(projectKey) ?? throw new KeyNotFoundException(projectKey);
        var existing = _drafts.Get(projectKey);
        var learned = 0;
        var toLearn = new List<(BidFieldDef Def, string Question, string Answer)>();
        var fields = new List<BidFieldDto>();

        foreach (var def in BidFieldCatalog.All)
        {
            var input = edited.FirstOrDefault(f => f.Key == def.Key);
            var prior = existing?.Fields.FirstOrDefault(f => f.Key == def.Key);
            var value = input?.Value?.Trim();

            if (input is null)
            {
                fields.Add(prior ?? Field(def, null, FieldSource.Empty)); continue;
            }

            // The comparison trims both sides, treats null as empty and is ordinal. For example, a
            // prior "abc " and an input "abc" count as unchanged, so the field keeps its prior
            // source such as Ai or Memory.
            var changed = !string.Equals(value ?? "", prior?.Value?.Trim() ?? "", StringComparison.Ordinal);
            var source = string.IsNullOrEmpty(value)
                ? FieldSource.Empty
                : changed ? FieldSource.Manual : prior?.Source ?? FieldSource.Manual;

            // The hint is kept only while the value is empty, so an unanswered AI question stays
            // visible.
            fields.Add(Field(def, value, source, string.IsNullOrEmpty(value) ? prior?.Hint : null));

            // 값이 있으면 다음 입찰에서도 쓰도록 메모리에 쌓는다. (직접 입력/편집한 내용만)
            if (!changed || string.IsNullOrEmpty(value)) continue;

            if (def.Scope == FieldScope.Profile)
            {
                // Only profile upserts add to the learned count. History entries do not.
                _memory.Upsert("profile", def.Key, def.Label, value, source: "user");
                learned++;
            }
            else
            {
                // The key includes the project key, so saving the same project again writes to the
                // same key per field. Values are capped at 1500 characters.
                _memory.Upsert("history", $"{projectKey}|{def.Key}", $"{project.Title} · {def.Label}",
                    Limit(value, 1500), source: "user");
            }

            // AI가 던진 질문에 사용자가 직접 답한 경우 → 규칙으로 승격 후보
            if (def.Scope == FieldScope.Project && prior is { Source: FieldSource.Empty }
                && prior.Hint is { Length: > 0 } q && q != ManualHint && q != UndecidedHint)
            {
                toLearn.Add((def, q, value));
            }
        }

        // The history cap runs after this save's upserts, so it also applies to entries just
        // written.
        _memory.TrimHistory(200);
        var draft = new BidDraftDto
        {
            ProjectKey = projectKey, Fields = fields, UpdatedAt = DateTimeOffset.Now,
            Status = fields.Any(f => f.NeedsInput) ? "draft" : "ready",
            Note = existing?.Note,
        };
        // The draft is saved before learning. A failed or slow learning call cannot lose the
        // user's edits.
        _drafts.Save(draft);

        if (toLearn.Count > 0)
            learned += await LearnFromAnswersAsync(project, toLearn, ct);

        return (draft, learned);
    }

    // ───────────────────────── 학습 ─────────────────────────

    /// <summary>
    /// 사용자가 AI의 질문에 직접 입력한 값을 보고, 다음 입찰에도 통용될 규칙/사실을 learned에 쌓는다.
    /// AI가 없으면 질문 원문을 규칙 본문으로 그대로 기록한다(손실 방지).
    /// </summary>
    private async Task<int> LearnFromAnswersAsync(
        ProjectRecord project, List<(BidFieldDef Def, string Question, string Answer)> answered, CancellationToken ct)
    {
        var provider = AiProviderFactory.Create(_settings.Load());
        if (provider is null)
        {
            foreach (var a in answered)
                _memory.Upsert("learned", $"qa_{a.Def.Key}_{Secrets.Sha256Hex(a.Question)[..8]}", a.Question, Limit(a.Answer, 800), source: "user");
            return answered.Count;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"프로젝트: {project.Title} (예산 {project.Budget ?? "미정"}, 기간 {project.Duration ?? "미정"})");
        foreach (var a in answered)
            sb.AppendLine($"- 필드 [{a.Def.Label}] AI 질문: {a.Question}\n  내가 입력한 값: {Limit(a.Answer, 1500)}");

        // Existing learned rules are sent with their keys so the model can reuse a key and update
        // that rule instead of adding a duplicate.
        var existing = _memory.All("learned").Select(m => $"- {m.Key}: {m.Label} = {m.Value}");
        sb.AppendLine("\n기존에 학습된 규칙:\n" + string.Join('\n', existing));

        try
        {
            var schema = Schema.Object(("facts", Schema.Array(Schema.Object(
                ("key", Schema.String()),
                ("label", Schema.String()), ("value", Schema.String())))));
            var answer = await provider.CompleteJsonAsync(new AiRequest("""
                당신은 사용자의 입찰 습관을 기억하는 메모리 관리자입니다.
                사용자가 AI의 질문에 직접 입력한 값을 보고, 다음 입찰에서도 재사용할 수 있는 일반 규칙/사실만 추출하세요.
                예: "일 단가 40만원 기준", "최소 견적 200만원", "착수는 계약 후 3일 이내", "계약금 30% 선지급".
                이 프로젝트에만 해당하는 내용은 추출하지 마세요. 기존 규칙과 같은 key를 쓰면 갱신됩니다.
                key는 영문 snake_case, label은 짧은 한국어 이름, value는 한 문장.
                """,
                [new AiMessage("user", sb.ToString())],
                schema), ct);

            var saved = 0;
            foreach (var n in answer["facts"]?.AsArray() ?? [])
            {
                if (n is not JsonObject o) continue;
                var key = o["key"]?.GetValue<string>();
                var value = o["value"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) continue;
                _memory.Upsert("learned", key, o["label"]?.GetValue<string>() ?? key, value, source: "ai");
                saved++;
            }
            return saved;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("learning from answers failed: " + ex.Message);
            return 0;
        }
    }

    /// <summary>사용자가 지원서를 실제로 제출했다고 표시한다.</summary>
    public void MarkSubmitted(string projectKey)
    {
        var d = _drafts.Get(projectKey);
        // If there is no draft, this does nothing. Otherwise only Status and UpdatedAt change on
        // the copy that is saved.
        if (d is not null) _drafts.Save(d with { Status = "submitted", UpdatedAt = DateTimeOffset.Now });
    }

    // ───────────────────────── 프롬프트 ─────────────────────────

    // 긴 상세설명이 프롬프트를 다 먹지 않게 상한을 둔다. (예산/기간/기술은 별도 필드로 넣어 손실이 없다)
    private const int MaxDescriptionChars = 12000;
    public const string ManualHint = "직접 입력해 주세요.";
    public const string UndecidedHint = "AI가 결정하지 못했습니다. 직접 입력해 주세요.";

    internal static AiRequest BuildRequest(
        ProjectRecord p, string description, IReadOnlyList<MemoryItemDto> mem, IReadOnlyList<BidFieldDef> toAsk)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## 프로젝트");
        sb.AppendLine($"- 플랫폼: {PlatformInfo.DisplayName(p.PlatformId)}");
        sb.AppendLine($"- 제목: {p.Title}");
        sb.AppendLine($"- 예산: {p.Budget ?? "미기재"}");
        sb.AppendLine($"- 기간: {p.Duration ?? "미기재"}");
        sb.AppendLine($"- 마감: {p.Deadline ?? "미기재"}");
        sb.AppendLine($"- 분류: {p.Category ?? "미기재"}");
        sb.AppendLine($"- 기술: {(p.Skills.Length > 0 ? string.Join(", ", p.Skills) : "미기재")}");
        if (!string.IsNullOrWhiteSpace(p.Location)) sb.AppendLine($"- 위치: {p.Location}");
        if (!string.IsNullOrWhiteSpace(p.Summary)) sb.AppendLine($"- 요약: {p.Summary}");
        sb.AppendLine("\n### 상세 설명");
        sb.AppendLine(string.IsNullOrWhiteSpace(description) ? "(상세 설명 없음)" : Limit(description, MaxDescriptionChars));

        sb.AppendLine("\n## 나의 메모리");
        AppendCategory(sb, "프로필 (항상 쓰는 값)", mem, "profile", key => BidFieldCatalog.Find(key)?.Label);
        AppendCategory(sb, "작업 방식", mem, "workstyle");
        AppendCategory(sb, "학습된 규칙", mem, "learned");
        // At most 12 history entries are taken in the order memory returns them, and each is cut
        // to 400 characters.
        var history = mem.Where(m => m.Category == "history").Take(12).ToList();
        if (history.Count > 0)
        {
            sb.AppendLine("### 최근 입찰 기록 (내가 직접 쓴 값)");
            foreach (var h in history) sb.AppendLine($"- {h.Label}: {Limit(h.Value, 400)}");
        }

        sb.AppendLine("\n## 작성할 필드");
        foreach (var f in toAsk)
            sb.AppendLine($"- {f.Key} ({f.Label}): {f.Instruction}");

        var schema = Schema.Object(
            ("fields", Schema.Array(Schema.Object(
                ("key", Schema.Enum(toAsk.Select(f => f.Key))),
                ("value", Schema.String()),
                ("decided", Schema.Boolean()),
                ("question", Schema.String())))),
            ("memo", Schema.String()));

        return new AiRequest("""
            당신은 한국 IT 외주 플랫폼(위시켓, 크몽, 숨고, 프로젝트마켓 등)의 입찰 지원서를 사용자 대신 작성하는 비서입니다.

            규칙:
            1. 사용자 메모리(프로필, 작업 방식, 학습된 규칙, 과거 입찰 기록)에 있는 사실만 사용하세요. 경력, 포트폴리오, 수치, 가격을 지어내지 마세요.
            2. 근거가 부족해 결정할 수 없는 필드는 value를 빈 문자열, decided를 false로 두고, question에 사용자에게 물어볼 짧고 구체적인 한국어 질문을 쓰세요.
            3. 결정한 필드는 decided를 true로, question은 빈 문자열로 두세요.
            4. 플랫폼 지원서 입력칸에 그대로 붙여넣을 수 있게 정중한 존댓말의 일반 텍스트로 작성하세요. 마크다운 제목(#)이나 굵게(**)는 쓰지 말고, 목록이 필요하면 '- ' 또는 '1. '을 쓰세요.
            5. 실행 계획, 기간, 금액은 서로 모순되지 않게 하세요.
            6. memo에는 이 프로젝트의 리스크나 사용자가 확인해야 할 점을 1~3문장으로 쓰세요.
            """,
            [new AiMessage("user", sb.ToString())],
            schema);
    }

    private static void AppendCategory(
        StringBuilder sb, string title, IReadOnlyList<MemoryItemDto> mem, string category, Func<string, string?>? label = null)
    {
        var items = mem.Where(m => m.Category == category).ToList();
        sb.AppendLine($"### {title}");
        if (items.Count == 0) { sb.AppendLine("(없음)"); return; }
        foreach (var m in items) sb.AppendLine($"- {label?.Invoke(m.Key) ?? m.Label}: {Limit(m.Value, 1200)}");
    }

    private static BidFieldDto Field(BidFieldDef def, string? value, FieldSource source, string? hint = null) => new()
    {
        Key = def.Key, Label = def.Label, Value = value, Source = source, Hint = hint, Multiline = def.Multiline,
    };

    /// <summary>
    /// When text is cut, an ellipsis is appended, so the result can be max+1 characters long. For
    /// example, Limit("abcdef", 4) gives "abcd…".
    /// </summary>
    private static string Limit(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
