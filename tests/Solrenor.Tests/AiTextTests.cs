using Solrenor.Core.Ai;
using Solrenor.Core.Bidding;

namespace Solrenor.Tests;

public class AiTextTests
{
    [Fact]
    public void Arguments_turn_each_cli_s_tools_off()
    {
        var work = Path.Combine(Path.GetTempPath(), "w");
        // The last eight arguments hold the schema file path, the answer file and the model,
        // ending with "-".
        var codex = AgentCliAiProvider.Arguments("codex", "gpt-5", work, "answer.json", "models.json");
        Assert.Equal("exec", codex[0]);
        Assert.Contains("model_catalog_json=\"models.json\"", codex);
        Assert.Equal(["--json", "--output-schema", Path.Combine(work, "schema.json"), "-o", "answer.json", "-m", "gpt-5", "-"],
            codex.TakeLast(8));
        Assert.Equal(["run", "--pure", "--agent", "solrenor", "-m", "big"], AgentCliAiProvider.Arguments("opencode", "big", work, "a"));
        Assert.Equal(["-p", "--no-tools", "--model", "small"], AgentCliAiProvider.Arguments("pi", "small", work, "a"));
        // gemini gets no argument list here, which agrees with the factory returning null for it.
        Assert.Throws<AiUnavailableException>(() => AgentCliAiProvider.Arguments("gemini", "", work, "a"));
    }

    [Fact]
    public void Prompt_writes_one_request_or_the_conversation_and_the_schema_when_asked()
    {
        var schema = Schema.Object(("ok", Schema.Boolean()));
        // The instruction is trimmed. A single user message goes under the request heading, and
        // passing true appends the schema section last.
        var one = AgentCliAiProvider.Prompt(new AiRequest("  지시문 ", [new AiMessage("user", "질문")], schema), true)
            .ReplaceLineEndings("\n");
        Assert.StartsWith("# 지시\n지시문\n\n# 요청\n질문\n", one);
        Assert.EndsWith("# 답 형식\n다음 JSON 스키마에 맞는 JSON 객체 하나만 출력하세요. 설명, 코드 블록, 다른 글은 쓰지 마세요.\n"
            + schema.ToJsonString() + "\n", one);

        // With several messages, the whole conversation is written with role labels. Passing false
        // leaves out the schema section.
        var talk = AgentCliAiProvider.Prompt(new AiRequest("지시문",
            [new AiMessage("user", "가"), new AiMessage("assistant", "나"), new AiMessage("user", "다")], schema), false)
            .ReplaceLineEndings("\n");
        Assert.EndsWith("# 지금까지의 대화 (마지막 사용자 메시지에 답하세요)\n[사용자]\n가\n\n[어시스턴트]\n나\n\n[사용자]\n다\n\n", talk);
        Assert.DoesNotContain("# 요청", talk);
        Assert.DoesNotContain("스키마", talk);
    }

    [Fact]
    public void Writing_skill_loads_the_default_until_saved_and_after_reset()
    {
        using var dir = new TempDir();
        Assert.StartsWith("# 입찰 지원서 작성 기준", WritingSkill.Load(dir.Path));
        Assert.False(WritingSkill.IsCustomized(dir.Path));

        WritingSkill.Save("# 나의 기준\n- 짧게 쓴다.", dir.Path);
        Assert.Equal(("# 나의 기준\n- 짧게 쓴다.", true), (WritingSkill.Load(dir.Path), WritingSkill.IsCustomized(dir.Path)));
        WritingSkill.Reset(dir.Path);
        Assert.Equal((WritingSkill.Default, false), (WritingSkill.Load(dir.Path), WritingSkill.IsCustomized(dir.Path)));

        WritingSkill.Save("# 나의 기준", dir.Path);
        // Text equal to the default except for a trailing newline counts as not customised.
        WritingSkill.Save(WritingSkill.Default + "\n", dir.Path); // the default again: nothing customised
        Assert.False(WritingSkill.IsCustomized(dir.Path));
    }
}
