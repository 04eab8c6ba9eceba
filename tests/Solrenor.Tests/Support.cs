using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Solrenor.Tests;

/// <summary>테스트마다 새로 만들고 지우는 데이터 폴더.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// A separate folder for each test, so tests never share database files.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("solrenor-test-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the files open and block the delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed delete must not fail the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// 사이트 대신 답하는 핸들러: 주소에 들어 있는 글로 고른 답을 준다. 맞는 것이 없으면 닿지 않는 사이트처럼 실패한다.
/// </summary>
public sealed class SiteHandler : HttpMessageHandler
{
    private readonly List<(string UrlPart, Func<HttpRequestMessage, HttpResponseMessage> Respond)> _routes = [];

    public List<string> Requests { get; } = [];

    public SiteHandler On(string urlPart, string body, string contentType = "application/json", HttpStatusCode status = HttpStatusCode.OK) =>
        On(urlPart, _ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, contentType) });

    public SiteHandler On(string urlPart, Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        // Later routes are tried first, so a specific route added after a general one wins.
        _routes.Insert(0, (urlPart, respond));
        return this;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var url = request.RequestUri!.ToString();
        // Sources may send requests from several threads at once.
        lock (Requests) Requests.Add(url);
        foreach (var (part, respond) in _routes)
            if (url.Contains(part, StringComparison.Ordinal)) return Task.FromResult(respond(request));
        // Tests depend on this failure to act as an unreachable site.
        throw new HttpRequestException("unreachable in tests: " + url);
    }
}

public static class Net
{
    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
