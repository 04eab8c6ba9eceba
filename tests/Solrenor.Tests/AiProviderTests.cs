using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Solrenor.Core;
using Solrenor.Core.Ai;
using Solrenor.Core.Bidding;
using Solrenor.Core.Models;
using Solrenor.Core.Storage;

namespace Solrenor.Tests;

/// <summary>Providers, setup and limits that run the agent CLI stand-in.</summary>
[Collection("agent-cli")]
public class AiProviderTests
{
    /// <summary>
    /// Every request asks for a string "reply" and a boolean "ok". The stub echoes the user's text
    /// as the reply.
    /// </summary>
    private static AiRequest Ask(string said) =>
        new("지시", [new AiMessage("user", said)], Schema.Object(("reply", Schema.String()), ("ok", Schema.Boolean())));

    [Fact]
    public async Task Factory_makes_the_provider_of_each_kind()
    {
        // Default settings with only ClaudeCliPath set give the Claude Code CLI provider.
        var claude = AiProviderFactory.Create(new AppSettings { ClaudeCliPath = AgentCliStub.Path });
        Assert.IsType<ClaudeCodeCliProvider>(claude);
        var answer = await claude.CompleteJsonAsync(Ask("보고는 매주 합니다."), default);
        Assert.Equal(("보고는 매주 합니다.", true), ((string?)answer["reply"], (bool?)answer["ok"]));

        Assert.IsType<ClaudeApiProvider>(AiProviderFactory.Create(
            new AppSettings { AiProvider = AiProviderKind.ClaudeApiKey, AnthropicApiKey = "sk-test" }));
        var pi = new AppSettings();
        AgentCliStub.Use(pi);
        Assert.IsType<AgentCliAiProvider>(AiProviderFactory.Create(pi));
        // Picking "claude" as the agent CLI still yields ClaudeCodeCliProvider, not the generic
        // agent provider.
        pi.AgentCli = "claude";
        pi.AgentCliPaths["claude"] = AgentCliStub.Path;
        Assert.IsType<ClaudeCodeCliProvider>(AiProviderFactory.Create(pi));
        pi.AgentCli = "gemini"; // installed, but it cannot run with its tools off
        pi.AgentCliPaths["gemini"] = AgentCliStub.Path;
        Assert.Null(AiProviderFactory.Create(pi));
        var none = new AppSettings();
        AgentCliStub.None(none);
        // With no CLI picked, the factory returns null rather than throwing.
        Assert.Null(AiProviderFactory.Create(none));
    }

    [Fact]
    public async Task Auto_setup_keeps_the_first_cli_that_answers_once()
    {
        using var dir = new TempDir();
        var settings = new SettingsStore(new Database(Path.Combine(dir.Path, "solrenor.db")));
        // A plain text file under the "claude" slot must be skipped, so detection moves on to
        // "pi".
        var notAProgram = Path.Combine(dir.Path, "claude");
        File.WriteAllText(notAProgram, "not a program");
        settings.Save(new AppSettings { AgentCliPaths = { ["claude"] = notAProgram, ["pi"] = AgentCliStub.Path } });

        var pi = (await AgentClis.DetectAsync(settings.Load().AgentCliPaths)).Single(c => c.Def.Id == "pi");
        Assert.Equal((AgentCliStub.Path, "agent-cli stand-in 1.0.0"), (pi.Path, pi.Version));
        // Returns the chosen CLI's display name and stores the provider, the CLI and
        // AiAutoSetupDone.
        Assert.Equal("Pi", await AiAutoSetup.RunAsync(settings));
        var saved = settings.Load();
        Assert.Equal((AiProviderKind.AgentCli, "pi", true), (saved.AiProvider, saved.AgentCli, saved.AiAutoSetupDone));

        // After setup is done, a second run returns null and leaves the user's later choice alone.
        saved.AiProvider = AiProviderKind.ClaudeCodeCli;
        settings.Save(saved);
        Assert.Null(await AiAutoSetup.RunAsync(settings));
        Assert.Equal(AiProviderKind.ClaudeCodeCli, settings.Load().AiProvider);
    }

    [Fact]
    public async Task Codex_that_writes_no_answer_file_is_unavailable()
    {
        using var dir = new TempDir();
        var codex = Path.Combine(dir.Path, "codex");
        // The script prints one event and exits without writing the -o answer file. That must
        // surface as AiUnavailableException, not as an empty answer.
        File.WriteAllText(codex, "#!/bin/sh\ncat >/dev/null\necho '{\"type\":\"thread.started\",\"thread_id\":\"t1\"}'\n");
        // The execute bit is needed to launch it. SetUnixFileMode throws on Windows, so this test
        // needs a Unix host.
        File.SetUnixFileMode(codex, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var provider = new AgentCliAiProvider(AgentClis.Find("codex")!, codex, "");
        await Assert.ThrowsAsync<AiUnavailableException>(() => provider.CompleteJsonAsync(Ask("안녕"), default));
    }

    [Fact]
    public async Task Access_refuses_past_the_daily_limit()
    {
        using var dir = new TempDir();
        var db = new Database(Path.Combine(dir.Path, "solrenor.db"));
        var settings = new SettingsStore(db);
        // With a limit of 1, the first call passes and the second is refused.
        var s = new AppSettings { AiDailyCallLimit = 1 };
        AgentCliStub.Use(s);
        settings.Save(s);
        var ai = new AiAccess(settings, new AiUsageStore(db)).Create()!;

        Assert.Equal("안녕", (string?)(await ai.CompleteJsonAsync(Ask("안녕"), default))["reply"]);
        await Assert.ThrowsAsync<AiUnavailableException>(() => ai.CompleteJsonAsync(Ask("또"), default));
    }

    [Fact]
    public async Task Interview_saves_facts_profile_fields_and_the_reply()
    {
        using var dir = new TempDir();
        var app = new AppServices(dir.Path, new SiteHandler());
        var s = app.Settings.Load();
        AgentCliStub.Use(s);
        app.Settings.Save(s);
        var interviewer = new WorkStyleInterviewer(app.Chat, app.Memory, app.Settings);
        const string said = "매주 월요일에 노션으로 진행 상황을 보고합니다.";

        var (reply, saved) = await interviewer.SendAsync(said);

        // 6 is one workstyle fact plus five profile fields, all holding the spoken text.
        Assert.Equal((said, 6), (reply.Content, saved));
        var fact = Assert.Single(app.Memory.All("workstyle"));
        Assert.Equal((said, "ai"), (fact.Value, fact.Source));
        Assert.Equal(["contact", "intro", "maintenance", "start_date", "work_method"],
            app.Memory.All("profile").Select(m => m.Key).Order());
        Assert.All(app.Memory.All("profile"),
            m => Assert.Equal((BidFieldCatalog.Find(m.Key)!.Label, said), (m.Label, m.Value)));
        // An assistant turn comes before the user's line and another follows it.
        Assert.Equal(["assistant", "user", "assistant"], interviewer.History().Select(m => m.Role));
    }
}

public class ClaudeApiTests
{
    [Fact]
    public async Task Sends_the_schema_as_a_forced_tool_and_reads_its_input()
    {
        var port = Net.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<(string? Key, string? Version, string Path, JsonNode? Body)>();
        var server = Task.Run(async () =>
        {
            // Replies in order. The first has a text block before the tool_use block, and the
            // provider must read the tool input. The second is a 400 error.
            foreach (var (status, answer) in new[]
            {
                (200, """{"content":[{"type":"text","text":"생각"},{"type":"tool_use","name":"answer","input":{"ok":true}}]}"""),
                (400, """{"type":"error","error":{"type":"invalid_request_error","message":"max_tokens 값이 너무 큽니다"}}"""),
            })
            {
                var ctx = await listener.GetContextAsync();
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    seen.Add((ctx.Request.Headers["x-api-key"], ctx.Request.Headers["anthropic-version"],
                        ctx.Request.Url!.AbsolutePath, JsonNode.Parse(await reader.ReadToEndAsync())));
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(answer);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        var api = new ClaudeApiProvider("sk-test", "claude-x", $"http://127.0.0.1:{port}");
        var schema = Schema.Object(("ok", Schema.Boolean()));
        var request = new AiRequest("지시", [new AiMessage("user", "확인")], schema);

        var answer = await api.CompleteJsonAsync(request, default);
        var ex = await Assert.ThrowsAsync<AiUnavailableException>(() => api.CompleteJsonAsync(request, default));
        // Awaiting the server also surfaces any exception thrown inside the listener loop.
        await server;

        Assert.True((bool?)answer["ok"]);
        // The exception message carries the status code and the API's own error message.
        Assert.Contains("(400): max_tokens 값이 너무 큽니다", ex.Message);
        var (key, version, path, body) = seen[0];
        Assert.Equal(("sk-test", "2023-06-01", "/v1/messages"), (key, version, path));
        Assert.Equal("claude-x", (string?)body!["model"]);
        // The schema goes out unchanged as the input_schema of a tool named "answer", and
        // tool_choice forces that tool.
        Assert.True(JsonNode.DeepEquals(schema, body["tools"]![0]!["input_schema"]));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"type":"tool","name":"answer"}"""), body["tool_choice"]));
        Assert.Equal("answer", (string?)body["tools"]![0]!["name"]);
    }
}
