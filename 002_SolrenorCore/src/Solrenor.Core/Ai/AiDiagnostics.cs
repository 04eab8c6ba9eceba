namespace Solrenor.Core.Ai;

/// <summary>Checks with one short question that the AI really answers.</summary>
public static class AiDiagnostics
{
    public static async Task<(bool Ok, string Result)> TestCallAsync(IAiProvider provider, CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        try
        {
            var answer = await provider.CompleteJsonAsync(new AiRequest(
                "연결 확인입니다. ok에 true를 넣어 답하세요.",
                [new AiMessage("user", "연결 확인")],
                Schema.Object(("ok", Schema.Boolean()))), ct);
            var seconds = (DateTimeOffset.UtcNow - started).TotalSeconds;
            return answer["ok"] is not null
                ? (true, $"성공: {seconds:0.#}초")
                : (false, "실패: 답에 ok가 없음");
        }
        catch (AiUnavailableException ex)
        {
            return (false, "실패: " + ex.Message);
        }
    }
}
