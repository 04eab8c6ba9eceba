using System.Diagnostics;
using System.Text;

namespace Solrenor.Core.Ai;

/// <summary>
/// Coding agent CLIs someone may already have installed and be logged into. Each can put one model
/// answer in one JSON object on stdout, so it can stand in where the app asks an AI a question.
/// </summary>
public static class AgentClis
{
    public static IReadOnlyList<AgentCliDef> All { get; } =
    [
        new("claude", "Claude Code", "claude", true),
        new("codex", "Codex CLI", "codex", true),
        new("opencode", "OpenCode", "opencode", true),
        new("pi", "Pi", "pi", true),
        new("gemini", "Gemini CLI", "gemini", false, NoToolOff),
        new("kimi", "Kimi Code", "kimi", false, NoToolOff),
        new("cursor-agent", "Cursor Agent", "cursor-agent", false, NoToolOff),
        new("grok", "Grok CLI", "grok", false, NoToolOff),
    ];

    private const string NoToolOff = "모든 도구를 끈 채로 실행하는 방법이 없어 초안 작성에는 쓰지 않습니다.";

    /// <summary>
    /// Variables that would make Claude Code use an API key instead of its own session.
    /// </summary>
    internal static readonly string[] ClaudeBillingEnv =
        ["ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN", "ANTHROPIC_BASE_URL"];

    public static AgentCliDef? Find(string id) => All.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Where a CLI would already be found: the app may not have the login session's PATH, so the
    /// usual install spots are looked at directly.
    /// </summary>
    public static IReadOnlyList<string> SearchDirs()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        dirs.AddRange([
            Path.Combine(home, ".local", "bin"),
            Path.Combine(home, ".claude", "local"),
            "/opt/homebrew/bin",
            "/usr/local/bin",
            Path.Combine(home, ".npm-global", "bin"),
            Path.Combine(home, ".bun", "bin"),
            Path.Combine(home, ".opencode", "bin"),
            Path.Combine(home, ".kimi-code", "bin"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"),
        ]);
        // volta, nvm: global npm packages live under a per-node directory.
        foreach (var root in new[]
        {
            Path.Combine(home, ".volta", "tools", "image", "node"),
            Path.Combine(home, ".nvm", "versions", "node"),
        })
        {
            if (!Directory.Exists(root)) continue;
            dirs.AddRange(Directory.GetDirectories(root).OrderByDescending(d => d, StringComparer.Ordinal)
                .Select(d => Path.Combine(d, "bin")));
        }
        dirs.Add(Path.Combine(home, ".volta", "bin"));
        return dirs.Distinct().ToList();
    }

    public static string? Locate(AgentCliDef cli, string? configured = null,
        IReadOnlyList<string>? dirs = null)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        string[] names = OperatingSystem.IsWindows()
            ? [cli.Command + ".exe", cli.Command + ".cmd"]
            : [cli.Command];
        foreach (var dir in dirs ?? SearchDirs())
            foreach (var name in names)
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) return path;
            }
        return null;
    }

    /// <summary>Installed or not, and which version. Used on the settings screen.</summary>
    public static async Task<IReadOnlyList<AgentCliInfo>> DetectAsync(
        IReadOnlyDictionary<string, string>? configured = null, CancellationToken ct = default)
    {
        var dirs = SearchDirs();
        return await Task.WhenAll(All.Select(async cli =>
        {
            var path = Locate(cli, configured?.GetValueOrDefault(cli.Id), dirs);
            return new AgentCliInfo(cli, path, path == null ? null : await VersionAsync(path, ct));
        }));
    }

    private static async Task<string?> VersionAsync(string exe, CancellationToken ct)
    {
        Process? process = null;
        try
        {
            var psi = Start(exe, Path.GetTempPath());
            psi.ArgumentList.Add("--version");
            process = Process.Start(psi);
            if (process == null) return null;
            process.StandardInput.Close();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            var line = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            return line == null ? null : line.Length > 60 ? line[..60] : line;
        }
        catch (Exception ex)
        {
            try { if (process != null && !process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { } // exited before the kill reached it
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            return null;
        }
        finally { process?.Dispose(); }
    }

    /// <summary>
    /// Child-process wiring shared by the version check and the answer calls. GUI apps on macOS
    /// do not inherit the login shell's PATH, and some CLIs are #!/usr/bin/env node wrappers
    /// that would not find their own interpreter, so the directory the specific executable
    /// lives in is put in front. Stdin is written as UTF-8 without a byte-order mark.
    /// </summary>
    internal static ProcessStartInfo Start(string exe, string workDir)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workDir,
        };
        // A version manager's shim is a symlink to the real executable, so that binary's own
        // directory is added too.
        List<string?> dirs = [Path.GetDirectoryName(exe)];
        try
        {
            var real = new FileInfo(exe).ResolveLinkTarget(returnFinalTarget: true);
            if (real != null) dirs.Add(Path.GetDirectoryName(real.FullName));
        }
        catch (IOException) { }
        psi.Environment["PATH"] = string.Join(Path.PathSeparator, dirs.Concat(SearchDirs()).Distinct());
        psi.Environment["NO_COLOR"] = "1"; // no ANSI colour codes in the output
        return psi;
    }
}
