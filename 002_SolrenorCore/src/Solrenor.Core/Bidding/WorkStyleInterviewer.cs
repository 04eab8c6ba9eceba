using System.Text;
using System.Text.Json.Nodes;
using Solrenor.Core.Ai;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Bidding;

/// <summary>
/// Chat-based interview that builds the user's working-method memory
/// (workstyle facts + reusable profile field drafts).
/// </summary>
public sealed class WorkStyleInterviewer
{
    public const string Greeting =
        "안녕하세요! 입찰서에 들어갈 '나의 일하는 방식'을 같이 정리해 볼게요. " +
        "대화한 내용은 메모리에 저장되어 다음 입찰부터 자동으로 들어갑니다.\n\n" +
        "먼저, 프로젝트를 맡으면 보통 어떤 순서로 진행하시나요? (예: 요구사항 정리 → 화면 설계 → 개발 → 테스트 → 배포)";

    private static readonly string[] ProfileKeys = { "intro", "work_method", "maintenance", "contact", "start_date" };

    private readonly ChatStore _chat;
    private readonly MemoryStore _memory;
    private readonly SettingsStore _settings;

    public WorkStyleInterviewer(ChatStore chat, MemoryStore memory, SettingsStore settings)
    {
        _chat = chat;
        _memory = memory;
        _settings = settings;
    }

    public List<ChatMessage> History()
    {
        var msgs = _chat.All();
        if (msgs.Count == 0)
            msgs.Add(_chat.Add("assistant", Greeting));
        return msgs;
    }

    public void Reset()
    {
        _chat.Clear();
    }

    /// <summary>Sends a user answer; returns the assistant reply and number of facts saved.</summary>
    public async Task<(ChatMessage, int factsSaved)> SendAsync(string text, CancellationToken ct = default)
    {
        var provider = AiProviderFactory.Create(_settings.Load())
            ?? throw new AiUnavailableException("AI가 설정되지 않았습니다. 설정 화면에서 Claude API 키 또는 Claude Code CLI를 연결하세요.");

        History(); // ensure greeting exists
        _chat.Add("user", text);

        var messages = _chat.All().TakeLast(40).Select(m => new AiMessage(m.Role, m.Content)).ToList();
        if (messages[0].Role != "user")
            messages.Insert(0, new AiMessage("user", "작업 방식 인터뷰를 시작해 주세요."));
        messages = MergeConsecutive(messages);

        var result = await provider.CompleteJsonAsync(
            new AiRequest(BuildSystem(), messages, BuildSchema()), ct);

        var saved = 0;
        foreach (var f in result["facts"]?.AsArray() ?? new JsonArray())
        {
            if (f is not JsonObject o) continue;
            var key = o["key"]?.GetValue<string>();
            var value = o["value"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) continue;
            _memory.Upsert("workstyle", key, o["label"]?.GetValue<string>() ?? key, value, "ai");
            saved++;
        }
        foreach (var p in result["profile"]?.AsArray() ?? new JsonArray())
        {
            if (p is not JsonObject o) continue;
            var field = o["field"]?.GetValue<string>();
            var value = o["value"]?.GetValue<string>();
            var def = field is null ? null : BidFieldCatalog.Find(field);
            if (def is null || string.IsNullOrWhiteSpace(value)) continue;
            _memory.Upsert("profile", def.Key, def.Label, value, "ai");
            saved++;
        }

        var reply = result["reply"]?.GetValue<string>() ?? "(응답 없음)";
        return (_chat.Add("assistant", reply), saved);
    }

    private string BuildSystem()
    {
        var sb = new StringBuilder(
            @"당신은 프리랜서 개발자의 '일하는 방식'을 인터뷰해서 입찰 지원서에 쓸 수 있게 정리하는 인터뷰어입니다.
- 한 번에 질문은 하나만, 짧고 친근한 존댓말로 하세요.
- 아래 주제 중 아직 메모리에 없는 것을 우선 물어보세요: 진행 단계와 각 단계 산출물, 요구사항 정리 방식, 보고 주기와 소통 채널,
  미팅 방식, 사용하는 도구(Git, Jira, Notion, Figma 등), 코드 리뷰와 테스트, 배포/인프라, 검수 방식, 하자보수·유지보수 정책,
  단가·견적 규칙(일 단가, 최소 금액, 계약금 비율), 착수 가능 시점, 연락 가능 시간, 선호/비선호 프로젝트, 대표 포트폴리오, 자기소개.
- 사용자가 답하면 facts에 재사용 가능한 사실로 정리하세요(key: 영문 snake_case, label: 짧은 한국어, value: 사용자가 말한 내용을 지원서에 쓸 수 있게 다듬은 문장).
  기존 key와 같은 주제면 같은 key를 써서 갱신하세요.
- 입찰서 공통 항목으로 바로 쓸 수 있는 내용이 충분히 모였으면 profile에 넣으세요:
  intro(자기소개), work_method(작업 방식/커뮤니케이션), maintenance(유지보수/하자보수), contact(연락 가능 시간), start_date(착수 가능일).
  기존 값이 있으면 새로 들은 내용을 합쳐 전체 문단으로 다시 쓰세요.
- reply에는 방금 정리한 내용을 한 줄로 확인하고, 다음 질문을 하세요. 사용자가 그만하자고 하면 정리된 내용을 요약하세요.
- 사용자가 말하지 않은 내용을 지어내지 마세요.

## 현재 메모리");
        sb.AppendLine();
        foreach (var m in _memory.All().Where(m => m.Category is "workstyle" or "profile" or "learned"))
            sb.AppendLine($"- [{m.Category}] {m.Key} ({m.Label}): {m.Value}");
        return sb.ToString();
    }

    private static JsonObject BuildSchema() => Schema.Object(
        ("reply", Schema.String()),
        ("facts", Schema.Array(Schema.Object(
            ("key", Schema.String()),
            ("label", Schema.String()),
            ("value", Schema.String())))),
        ("profile", Schema.Array(Schema.Object(
            ("field", Schema.Enum(ProfileKeys)),
            ("value", Schema.String())))));

    // Some providers reject consecutive same-role turns after trimming.
    private static List<AiMessage> MergeConsecutive(List<AiMessage> messages)
    {
        var result = new List<AiMessage>();
        foreach (var m in messages)
        {
            if (result.Count > 0 && result[^1].Role == m.Role)
                result[^1] = result[^1] with { Content = result[^1].Content + "\n\n" + m.Content };
            else
                result.Add(m);
        }
        return result;
    }
}
