using Solrenor.Core.Storage;
using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>
/// Hands out AI providers that count each call against the daily limit in the settings.
/// </summary>
public sealed class AiAccess(SettingsStore settings, AiUsageStore usage)
{
    public SemaphoreSlim Drafting { get; } = new(1, 1);

    public AiUsageStore Usage => usage;

    public IAiProvider? Create()
    {
        var provider = AiProviderFactory.Create(settings.Load());
        if (provider == null) return null;
        return new Metered(provider, this);
    }

    public int UsedToday() => usage.Today(AiUsageStore.Calls);

    /// <summary>
    /// A zero or negative auto-prepare limit turns auto prepare off.
    /// </summary>
    public bool TryAutoPrepare() =>
        usage.TryUse(AiUsageStore.AutoPrepare, Math.Max(0, settings.Load().AutoPrepareDailyLimit));

    private void Spend()
    {
        // A zero or negative limit still allows one call a day.
        int limit = Math.Max(1, settings.Load().AiDailyCallLimit);
        if (!usage.TryUse(AiUsageStore.Calls, limit))
            throw new AiUnavailableException(
                $"오늘 AI 사용 한도({limit}회)를 다 썼습니다. 내일 다시 쓰거나 설정 → 에이전트에서 하루 한도를 늘리세요.");
    }

    private sealed class Metered(IAiProvider inner, AiAccess access) : IAiProvider
    {
        public string Name => inner.Name;

        public Task<JsonObject> CompleteJsonAsync(AiRequest request, CancellationToken ct)
        {
            // Counted before the call, so a call that fails or is cancelled still uses up a slot.
            access.Spend();
            return inner.CompleteJsonAsync(request, ct);
        }
    }
}
