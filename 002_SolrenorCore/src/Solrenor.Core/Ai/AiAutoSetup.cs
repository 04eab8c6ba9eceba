using Solrenor.Core.Models;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Ai;

/// <summary>
/// On first run, tries each installed usable agent CLI with a test call and keeps the first one
/// that answers. Returns the chosen CLI's name, or null when nothing was changed.
/// </summary>
public static class AiAutoSetup
{
    public static async Task<string?> RunAsync(SettingsStore settings, CancellationToken ct = default)
    {
        var current = settings.Load();
        if (current.AiAutoSetupDone) return null;
        // A provider the user already set up, and that builds, is kept, and no CLI is probed.
        if (current.AiProvider != default && AiProviderFactory.Create(current) != null)
        {
            current.AiAutoSetupDone = true;
            settings.Save(current);
            return null;
        }

        var clis = await AgentClis.DetectAsync(current.AgentCliPaths, ct);
        var candidates = new List<(string Name, Action<AppSettings> Apply)>();
        foreach (var cli in clis.Where(c => c.Installed && c.Def.Usable))
            candidates.Add((cli.Def.Name, x =>
            {
                x.AiProvider = AiProviderKind.AgentCli;
                x.AgentCli = cli.Def.Id;
            }));

        foreach (var (name, apply) in candidates)
        {
            var saved = settings.Load();
            // Only paths and models are carried over. These trial settings are never saved unless
            // the test call passes.
            var trial = new AppSettings
            {
                AiModel = saved.AiModel,
                ClaudeCliPath = saved.ClaudeCliPath,
                AgentCliPaths = new Dictionary<string, string>(saved.AgentCliPaths),
                AgentCliModel = saved.AgentCliModel,
            };
            apply(trial);
            var provider = AiProviderFactory.Create(trial);
            if (provider == null) continue;

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(90));
            bool ok;
            string result;
            try
            {
                (ok, result) = await AiDiagnostics.TestCallAsync(provider, limit.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                ok = false;
                result = "실패: 90초 안에 답이 없음";
            }
            Log.Info("AI auto setup: " + name + " " + result);
            if (!ok) continue;

            // Reloaded because the test can take up to 90 seconds. A provider chosen meanwhile
            // wins and nothing is overwritten.
            var latest = settings.Load();
            if (latest.AiAutoSetupDone || latest.AiProvider != default && AiProviderFactory.Create(latest) != null)
                return null;
            apply(latest);
            latest.AiAutoSetupDone = true;
            settings.Save(latest);
            return name;
        }

        // An API key from the environment is never picked automatically.
        Log.Info($"AI auto setup: nothing usable ({candidates.Count} tried)"
            + (AiProviderFactory.EnvApiKey() != null
                ? "; ANTHROPIC_API_KEY is in the environment, left for the user to choose in settings"
                : ""));
        return null;
    }
}
