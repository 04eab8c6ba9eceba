using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>
/// Asks the signed-in Claude Code CLI with every tool turned off. The API key variable is removed so the CLI answers with its own session.
/// </summary>
public sealed class ClaudeCodeCliProvider(string executable, string? model) : IAiProvider
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(6);

    public string Name => $"Claude Code ({executable})";

    public async Task<JsonObject> CompleteJsonAsync(AiRequest request, CancellationToken ct)
    {
        var work = Directory.CreateTempSubdirectory("solrenor-ai-");
        try
        {
            var psi = AgentClis.Start(executable, work.FullName);
            foreach (var name in AgentClis.ClaudeBillingEnv) psi.Environment.Remove(name);
            foreach (var argument in (string[])["-p", "--output-format", "text", "--tools", "", "--strict-mcp-config"])
                psi.ArgumentList.Add(argument);
            if (!string.IsNullOrWhiteSpace(model))
            {
                psi.ArgumentList.Add("--model");
                psi.ArgumentList.Add(model);
            }

            Process process;
            try { process = Process.Start(psi) ?? throw new AiUnavailableException("Claude Code를 실행하지 못했습니다."); }
            catch (System.ComponentModel.Win32Exception ex) { throw new AiUnavailableException("Claude Code를 실행하지 못했습니다: " + ex.Message, ex); }
            using var _ = process;
            await process.StandardInput.WriteAsync(AgentCliAiProvider.Prompt(request, schemaInPrompt: true));
            process.StandardInput.Close();

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                if (ct.IsCancellationRequested) throw;
                throw new AiUnavailableException("Claude Code 응답 시간이 초과되었습니다.");
            }
            var text = await stdout;
            return JsonExtract.FirstObject(text) ?? throw new AiUnavailableException(
                $"Claude Code 응답을 해석하지 못했습니다 (exit {process.ExitCode}): {Short((await stderr).Trim() is { Length: > 0 } e ? e : text)}");
        }
        finally
        {
            try { work.Delete(recursive: true); } catch (IOException) { }
        }
    }

    private static string Short(string s) => s.Length <= 400 ? s : s[..400] + "…";
}
