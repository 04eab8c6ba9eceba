using System.Net.Http.Json;
using System.Text.Json;

namespace Solrenor.Contracts;

/// <summary>
/// 클라이언트가 뜨기 전에 서비스의 최소 버전 정책을 확인한다.
/// 서비스가 닿지 않아도 직전에 받아 둔 정책으로 닫는다 — 사무실 밖에서 앱을 켤 때 이게 없으면
/// 막아야 할 바로 그 상황에서 문을 넘는다.
///
/// 애플리케이션 버전이 정하는 값이라 인스턴스마다 다를 수 있다 — 그래서 프로세스 전역 상태가 아니라,
/// 각 머리(MAUI Essentials·Avalonia AppInfo)가 자기 버전으로 하나씩 만들어 앱 수명 동안 보관한다.
/// </summary>
public sealed class AppGate
{
    private readonly HttpClient _http;
    private readonly string _platform, _cachePath;

    public const string DefaultServiceUrl = "https://solrenor.example";

    public AppGate(HttpClient http, string serviceUrl, string platform, string version, string cachePath)
    {
        _http = http; _platform = platform; _cachePath = cachePath;
        Version = version;
        ServiceUrl = serviceUrl;
    }

    public string Version { get; }

    public string ServiceUrl { get; set; }

    /// <summary>막힘이 되살아나지 않도록 <see cref="Blocked"/>은 막힌 상태로 처음 바뀐 순간에만 알린다.</summary>
    public event Action<AppStatusDto>? Blocked;

    /// <summary>닿은 판정만 알린다 — 이게 없으면 실패만 화면에 남아 정책이 도착한 줄을 머리가 알 방법이 없다.</summary>
    public event Action<AppStatusDto>? Checked;

    /// <summary>마지막으로 알려진 정책 — 서비스에 닿지 못해 캐시로 대신한 경우에도 채워진다.</summary>
    public AppStatusDto? Last { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>서비스에 못 닿았을 때 이 정책으로 문을 잠근다 — 같은 버전으로 받아 둔 것만 돌려준다.</summary>
    public AppStatusDto? Cached()
    {
        try
        {
            if (!File.Exists(_cachePath)) return null;
            var c = JsonSerializer.Deserialize<CachedAppStatus>(File.ReadAllText(_cachePath), ContractsJson.Default.CachedAppStatus);
            return c?.Version == Version ? c.Status : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public async Task<AppStatusDto?> CheckAsync(CancellationToken ct = default)
    {
        AppStatusDto? s;
        try
        {
            // Platform and version are escaped so a version such as "1.0+abc" survives the query
            // string.
            var url = $"{ServiceUrl.TrimEnd('/')}/api/v1/app-status?platform={Uri.EscapeDataString(_platform)}&version={Uri.EscapeDataString(Version)}";
            s = await _http.GetFromJsonAsync(url, ContractsJson.Default.AppStatusDto, ct);
            if (s is not null) Save(s);
            LastError = null;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException) && !ct.IsCancellationRequested)
        {
            LastError = ex.Message;
            s = Cached();
        }
        // 실패했다고 이미 알고 있던 정책을 지우면 다음 화면이 아무 정책도 없는 상태가 된다.
        var wasBlocked = s is { Blocked: true } && Last is not { Blocked: true };
        Last = s ?? Last;
        if (wasBlocked) Blocked?.Invoke(s!);
        // A cache fallback leaves LastError set, so Checked never reports a cached policy.
        if (LastError is null && s is not null) Checked?.Invoke(s);
        return s;
    }

    /// <summary>주기 확인 — 서비스가 최근 클라이언트를 내리면 켜 둔 채 다음에 쓰려는 순간이 아니라 그 주기 안에 들통난다.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromHours(1);

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await CheckAsync(ct);
            // Cancellation during the wait ends the loop without throwing.
            try { await Task.Delay(PollInterval, ct); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>받은 정책이 지금 버전보다 앞서는가 — 막힘은 아니지만 다음에 내려받을 게 있다는 안내에 쓴다.</summary>
    public bool HasUpdate(AppStatusDto? status)
        => status?.LatestVersion is { } latest && CompareVersions(latest, Version) > 0;

    /// <summary>
    /// 점·+·-로 나눈 조각을 차례로 숫자로 비교한다 — 숫자가 아닌 조각은 0으로 본다.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        static int[] Parts(string v) => v.Split('.', '+', '-').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var (pa, pb) = (Parts(a), Parts(b));
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Parts are never negative because '-' is a separator, so this subtraction cannot
            // overflow. Missing parts count as 0: "1.2.0-beta" against "1.2" compares [1,2,0,0]
            // with [1,2] and gives 0, and "1.10" against "1.9" gives 1.
            var d = (i < pa.Length ? pa[i] : 0) - (i < pb.Length ? pb[i] : 0);
            if (d != 0) return Math.Sign(d);
        }
        return 0;
    }

    private void Save(AppStatusDto status)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // A failed write is swallowed, so the fetched policy is still returned. A later
            // fallback then finds the older file or none.
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(new CachedAppStatus(Version, status), ContractsJson.Default.CachedAppStatus));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>운영체제·CPU로 플랫폼 좌표를 낸다.</summary>
    public static string CurrentPlatform()
    {
        // Catalyst는 같은 프로세스가 iOS로 보고한다.
        if (OperatingSystem.IsAndroid()) return "android";
        if (OperatingSystem.IsIOS()) return "ios";
        // Any architecture other than Arm64 is reported as x64.
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";
        if (OperatingSystem.IsMacOS()) return $"macos-{arch}";
        if (OperatingSystem.IsWindows()) return $"windows-{arch}";
        return $"linux-{arch}";
    }
}
