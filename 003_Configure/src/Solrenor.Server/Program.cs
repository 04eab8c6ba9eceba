using Solrenor.Contracts;
using Solrenor.Core;
using Solrenor.Server;

// 원격 JSON API 호스트의 시작: 버전 확인 → 데이터 → 토큰 → API → 자동 동기화, Ctrl+C까지.
var app = new AppServices(AppPaths.DataDir);

// ToString(3) gives major.minor.build. A missing version is reported to the gate as "0.0.0".
var version = typeof(RemoteApiHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
// This short-lived client with a 10-second timeout serves only the version check and is disposed
// before the host starts.
using (var gateHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
{
    var gate = new AppGate(gateHttp, AppGate.DefaultServiceUrl, AppGate.CurrentPlatform(), version,
        Path.Combine(app.DataDir, "app-status.json"));
    if (await gate.CheckAsync() is { Blocked: true } status)
    {
        Console.Error.WriteLine($"이 버전({version})은 더 이상 쓸 수 없습니다. 새 버전({status.LatestVersion ?? "최신"})을 받아 주세요.");
        // A blocked version exits with code 1 before the API or sync ever start.
        return 1;
    }
}

var settings = app.Settings.Load();
// The token is generated once and saved, so it stays the same across restarts.
if (string.IsNullOrEmpty(settings.Remote.Token))
{
    settings.Remote.Token = Secrets.NewToken();
    app.Settings.Save(settings);
}

await using var host = new RemoteApiHost(app);
host.OpenOnDesktopRequested += key =>
    Log.Info($"open on desktop requested (no desktop here): {app.Projects.Get(key)?.Url ?? key}");
await host.StartAsync();

var info = new LocalInfo($"http://127.0.0.1:{host.Port}", settings.Remote.Token);
Console.WriteLine($"Solrenor API: {info.Url}");
Console.WriteLine($"토큰: {info.Token}");
Console.WriteLine($"데이터: {app.DataDir}");

app.Sync.StartAutoSync();

var stop = new TaskCompletionSource();
// Cancelling the default termination, for both Ctrl+C and SIGTERM, lets auto-sync stop before the
// process returns 0.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
app.Sync.StopAutoSync();
return 0;
