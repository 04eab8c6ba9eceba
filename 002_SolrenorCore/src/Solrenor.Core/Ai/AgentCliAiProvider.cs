using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solrenor.Core.Ai;

/// <summary>
/// Asks one of the locally installed agent CLIs a question with its tools turned off, and reads
/// one JSON object from its answer.
/// </summary>
public sealed partial class AgentCliAiProvider(AgentCliDef cli, string executable, string model) : IAiProvider
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(6);

    public string Name => $"{cli.Name} ({executable})";

    /// <summary>
    /// opencode configuration that denies every permission and turns off every tool, also for the
    /// agent the call runs as.
    /// </summary>
    internal const string OpenCodeConfig =
        "{\"permission\":{\"*\":\"deny\"},\"tools\":{\"*\":false}," +
        "\"agent\":{\"solrenor\":{\"mode\":\"primary\",\"tools\":{\"*\":false},\"permission\":{\"*\":\"deny\"}}}}";

    /// <summary>Codex features switched off for every call.</summary>
    internal static readonly string[] CodexDisabled =
    [
        "shell_tool", "unified_exec", "unified_exec_tty", "shell_snapshot", "code_mode", "code_mode_host",
        "apps", "plugins", "remote_plugin", "hooks", "skill_mcp_dependency_install", "skill_search",
        "tool_suggest", "memories", "view_image", "image_generation", "browser_use", "browser_use_external",
        "computer_use", "in_app_browser", "in_app_local_automation", "multi_agent", "multi_agent_v2",
        "sleep_tool", "goals", "workspace_dependencies", "worktrees",
    ];

    public async Task<JsonObject> CompleteJsonAsync(AiRequest request, CancellationToken ct)
    {
        var work = Directory.CreateTempSubdirectory("solrenor-ai-");
        try
        {
            var psi = AgentClis.Start(executable, work.FullName);

            var output = Path.Combine(work.FullName, "answer.json");
            var catalog = cli.Id == "codex" ? WriteCodexCatalog(work.FullName) : null;
            foreach (var argument in Arguments(cli.Id, model, work.FullName, output, catalog))
                psi.ArgumentList.Add(argument);
            if (cli.Id == "codex")
                await File.WriteAllTextAsync(Path.Combine(work.FullName, "schema.json"),
                    request.Schema.ToJsonString(), ct);
            if (cli.Id == "opencode")
                psi.Environment["OPENCODE_CONFIG_CONTENT"] = OpenCodeConfig;

            using var process = Process.Start(psi)
                ?? throw new AiUnavailableException(cli.Name + "를 실행하지 못했습니다.");
            await process.StandardInput.WriteAsync(Prompt(request, schemaInPrompt: cli.Id != "codex"));
            process.StandardInput.Close();

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            string? blockedTool = null;
            var lines = new StringBuilder();
            var stdoutTask = Task.Run(async () =>
            {
                while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                {
                    lines.AppendLine(line);
                    if (cli.Id != "codex") continue;
                    // Kill the instant a tool starts.
                    if (blockedTool == null && CodexToolUse(line) is { } tool)
                    {
                        blockedTool = tool;
                        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    }
                }
            }, CancellationToken.None);
            var stderrTask = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                await stdoutTask;
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                if (ct.IsCancellationRequested) throw;
                throw new AiUnavailableException(cli.Name + " 응답 시간이 초과되었습니다.");
            }
            if (blockedTool != null)
                throw new AiUnavailableException(cli.Name + "가 도구(" + blockedTool + ")를 쓰려 해서 중단했습니다.");
            var stdoutText = lines.ToString();
            var stderr = await stderrTask;
            // Codex answers in the output file only: its stdout is the event stream.
            var raw = cli.Id != "codex" ? stdoutText
                : File.Exists(output) ? await File.ReadAllTextAsync(output, ct) : "";
            var json = JsonExtract.FirstObject(raw);
            if (json == null)
                throw new AiUnavailableException(
                    $"{cli.Name} 응답을 해석하지 못했습니다 (exit {process.ExitCode}): {Short(stderr.Trim().Length > 0 ? stderr : stdoutText)}");
            return json;
        }
        finally
        {
            try { work.Delete(recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A copy of Codex's cached model catalog with every model's tools and agent spawning turned
    /// off, written into the working directory for <c>model_catalog_json</c>. Null when there is
    /// no usable cache.
    /// </summary>
    internal static string? WriteCodexCatalog(string workDir, string? codexHome = null)
    {
        if (codexHome == null)
        {
            var env = Environment.GetEnvironmentVariable("CODEX_HOME");
            codexHome = env != null && env.Length > 0
                ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        }
        try
        {
            var text = File.ReadAllText(Path.Combine(codexHome, "models_cache.json"));
            if (JsonNode.Parse(text) is not JsonObject cache
                || cache["models"] is not JsonArray models || models.Count == 0)
                return null;
            cache.Remove("models");
            foreach (var entry in models.OfType<JsonObject>())
            {
                entry["tool_mode"] = "direct";
                entry["multi_agent_version"] = "disabled";
                entry["experimental_supported_tools"] = new JsonArray();
                entry["apply_patch_tool_type"] = null;
            }
            var path = Path.Combine(workDir, "models.json");
            File.WriteAllText(path, new JsonObject { ["models"] = models }.ToJsonString());
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null; // an unusable cache is no different from none
        }
    }

    internal static IReadOnlyList<string> Arguments(string id, string model, string workDir, string outputFile,
        string? codexCatalog = null)
    {
        List<string> args = id switch
        {
            "codex" =>
            [
                "exec", "--skip-git-repo-check", "--ephemeral", "--ignore-user-config", "--ignore-rules",
                "--sandbox", "read-only",
                .. CodexDisabled.SelectMany(feature => new[] { "--disable", feature }),
                "-c", "mcp_servers={}",
                "-c", "web_search=\"disabled\"",
                "-c", "agents.enabled=false",
                "-c", "tools.experimental_request_user_input={enabled=false}",
                .. codexCatalog == null
                    ? Array.Empty<string>()
                    : ["-c", "model_catalog_json=" + JsonSerializer.Serialize(codexCatalog)],
                "--json",
                "--output-schema", Path.Combine(workDir, "schema.json"),
                "-o", outputFile,
            ],
            "opencode" => ["run", "--pure", "--agent", "solrenor"],
            "pi" => ["-p", "--no-tools"],
            _ => throw new AiUnavailableException(id + "는 초안 작성에 쓰지 않습니다."),
        };
        if (!string.IsNullOrWhiteSpace(model))
            args.AddRange([id == "codex" || id == "opencode" ? "-m" : "--model", model]);
        if (id == "codex")
            args.Add("-");
        return args;
    }

    internal static string Prompt(AiRequest request, bool schemaInPrompt)
    {
        var text = new StringBuilder();
        text.AppendLine("# 지시").AppendLine(request.System.Trim()).AppendLine();
        if (request.Messages.Count == 1)
        {
            text.AppendLine("# 요청").AppendLine(request.Messages[0].Content);
        }
        else
        {
            text.AppendLine("# 지금까지의 대화 (마지막 사용자 메시지에 답하세요)");
            foreach (var message in request.Messages)
                text.AppendLine(message.Role == "assistant" ? "[어시스턴트]" : "[사용자]")
                    .AppendLine(message.Content).AppendLine();
        }
        if (schemaInPrompt)
            text.AppendLine().AppendLine("# 답 형식")
                .AppendLine("다음 JSON 스키마에 맞는 JSON 객체 하나만 출력하세요. 설명, 코드 블록, 다른 글은 쓰지 마세요.")
                .AppendLine(request.Schema.ToJsonString());
        return text.ToString();
    }

    private static string Short(string s) => s.Length <= 400 ? s : s[..400] + "…";
}
