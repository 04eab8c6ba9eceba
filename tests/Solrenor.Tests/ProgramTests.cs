using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Solrenor.Contracts;
using Solrenor.Core;
using Solrenor.Server;

namespace Solrenor.Tests;

/// <summary>The program as a user starts it, on a fresh data folder (the version service is unreachable here).</summary>
public class ProgramTests
{
    private static Process Start(string dataDir)
    {
        // Both streams are redirected so the test can read the printed lines and the error text.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(typeof(RemoteApiHost).Assembly.Location);
        // This points the program at the temporary folder instead of the user's data.
        psi.Environment["SOLRENOR_DATA_DIR"] = dataDir;
        return Process.Start(psi)!;
    }

    [Fact]
    public async Task StartMakesAndSavesATokenListensAndPrintsBoth()
    {
        using var dir = new TempDir();
        var port = Net.FreePort();
        var settings = new AppServices(dir.Path).Settings;
        var s = settings.Load();
        // The port is saved before the start so the test knows where to connect. No token is set,
        // so the program must make one.
        s.Remote.Port = port;
        settings.Save(s);

        using var program = Start(dir.Path);
        try
        {
            var lines = new List<string>();
            string? line;
            // Each line gets at most 30 seconds, so a hung start fails the test instead of
            // blocking it. If output ends first, line is null and the token assertion fails.
            while ((line = await program.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))) is not null && !line.StartsWith("토큰:"))
                lines.Add(line);
            // Reading the token back from the settings file proves the program saved it.
            var token = settings.Load().Remote.Token;
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            Assert.Contains($"Solrenor API: http://127.0.0.1:{port}", lines);
            Assert.NotEmpty(token);
            Assert.Equal($"토큰: {token}", line);
            var status = await client.GetAsync($"http://127.0.0.1:{port}/api/status");
            Assert.Equal(System.Net.HttpStatusCode.OK, status.StatusCode);
        }
        finally { program.Kill(entireProcessTree: true); }
    }

    [Fact]
    public async Task ACachedBlockedPolicyStopsTheStart()
    {
        using var dir = new TempDir();
        // The cache entry is written for the running version, in three parts, which is what makes
        // the cached block apply.
        var version = typeof(RemoteApiHost).Assembly.GetName().Version!.ToString(3);
        File.WriteAllText(Path.Combine(dir.Path, "app-status.json"), JsonSerializer.Serialize(
            new CachedAppStatus(version, new AppStatusDto(true, "9.9.9")), ContractsJson.Default.CachedAppStatus));

        using var program = Start(dir.Path);
        // Reading stderr to the end before waiting keeps a full pipe from stalling the exit.
        var error = await program.StandardError.ReadToEndAsync();
        await program.WaitForExitAsync();

        Assert.Equal(1, program.ExitCode);
        Assert.Contains("9.9.9", error);
    }
}
