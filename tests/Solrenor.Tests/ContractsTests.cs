using System.Net;
using System.Security.Cryptography;
using Solrenor.Contracts;

namespace Solrenor.Tests;

public class ContractsTests
{
    [Fact]
    public async Task AppGate_BlockedOnce_ThenOfflineUsesCacheOfSameVersionOnly()
    {
        using var dir = new TempDir();
        var port = Net.FreePort();
        var queries = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop ends when Stop makes GetContextAsync throw.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var ok = ctx.Request.Url!.AbsolutePath == "/api/v1/app-status";
                lock (queries) queries.Add(ctx.Request.Url.Query);
                ctx.Response.StatusCode = ok ? 200 : 404;
                ctx.Response.ContentType = "application/json";
                // The server always reports blocked, with a newer latest version.
                if (ok) await ctx.Response.OutputStream.WriteAsync("""{"blocked":true,"latestVersion":"2.0.0"}"""u8.ToArray());
                ctx.Response.Close();
            }
        });

        using var http = new HttpClient();
        var cache = Path.Combine(dir.Path, "gate", "app-status.json");
        var gate = new AppGate(http, $"http://127.0.0.1:{port}/", "linux-x64", "1.0.0", cache);
        var blocked = 0;
        gate.Blocked += _ => blocked++;
        // Two checks but one Blocked event, so a gate instance raises it only once for a blocked
        // result.
        await gate.CheckAsync();
        var s = await gate.CheckAsync();
        Assert.Equal(new AppStatusDto(true, "2.0.0"), s);
        Assert.Equal(1, blocked);
        Assert.True(gate.HasUpdate(s));
        // Every query carries the running version.
        lock (queries) Assert.All(queries, q => Assert.Contains("version=1.0.0", q));
        listener.Stop();

        // Nothing listens on a fresh free port, so every request fails.
        var dead = $"http://127.0.0.1:{Net.FreePort()}";
        var offline = new AppGate(http, dead, "linux-x64", "1.0.0", cache);
        offline.Blocked += _ => blocked++;
        // Offline, the cached status from the first gate is returned and LastError is set. The new
        // instance raises Blocked again.
        Assert.Equal(new AppStatusDto(true, "2.0.0"), await offline.CheckAsync());
        Assert.NotNull(offline.LastError);
        Assert.Equal(2, blocked);
        // A cache written for 1.0.0 is ignored when running 1.1.0, which gives null.
        Assert.Null(await new AppGate(http, dead, "linux-x64", "1.1.0", cache).CheckAsync());
    }

    [Fact]
    public void CompareVersions_NumericParts_PadsShorter_NonNumericIsZero()
    {
        // Parts compare as numbers, so 10 is greater than 9.
        Assert.Equal(1, AppGate.CompareVersions("1.10.0", "1.9.9"));
        Assert.Equal(-1, AppGate.CompareVersions("1.9.9", "1.10.0"));
        // Missing parts count as 0, so "1.2" equals "1.2.0".
        Assert.Equal(0, AppGate.CompareVersions("1.2", "1.2.0"));
        Assert.Equal(-1, AppGate.CompareVersions("1.2", "1.2.1"));
        // "0-beta" is not a number and counts as 0, so both versions are equal.
        Assert.Equal(0, AppGate.CompareVersions("2.0.0-beta", "2.0.0"));
        Assert.Equal(-1, AppGate.CompareVersions("1.0.x", "1.0.1"));
        Assert.Equal(1, AppGate.CompareVersions("1.0.0+5", "1.0.0"));
    }

    [Fact]
    public void UpdateSignature_AcceptsOwnKeySignature_RefusesChangedDataAndBadSignatures()
    {
        // A fresh P-256 key each run. Its SPKI PEM is the key Verify is given.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var data = "installer bytes"u8.ToArray();
        var sig = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        bool Verify(byte[] d, string s) => UpdateSignature.Verify(new MemoryStream(d), s, pem);

        // Whitespace around the signature text is ignored.
        Assert.True(Verify(data, $" {sig}\n"));
        Assert.False(Verify("installer bytez"u8.ToArray(), sig));
        // Blank text, text that is not base64, and base64 that is not a signature all return false
        // rather than throw.
        Assert.False(Verify(data, "  "));
        Assert.False(Verify(data, "not base64!"));
        Assert.False(Verify(data, "AAAA"));
    }

    [Fact]
    public void E2e_SealsAndOpensRequestAndResponse_WrongKeyNonceOrBytesGiveNull()
    {
        var key = E2e.ParseKey(E2e.NewKey())!;
        var other = E2e.ParseKey(E2e.NewKey())!;
        var req = new E2eRequest("POST", "/api/sync", new() { ["Authorization"] = "Bearer t" }, [1, 2, 3], 1234, E2e.NewNonce());
        var sealedReq = E2e.SealRequest(key, req);
        var got = E2e.OpenRequest(key, sealedReq)!;
        Assert.Equal((req.Method, req.Path, req.Time, req.Nonce), (got.Method, got.Path, got.Time, got.Nonce));
        Assert.Equal(req.Headers, got.Headers);
        Assert.Equal(req.Body, got.Body);
        Assert.Null(E2e.OpenRequest(other, sealedReq));
        // Cut to the IV plus 3 bytes, the message must open as null.
        Assert.Null(E2e.OpenRequest(key, sealedReq.AsSpan(0, E2e.IvBytes + 3)));

        var res = new E2eResponse(201, new() { ["Content-Type"] = "application/json" }, "{}"u8.ToArray());
        var sealedRes = E2e.SealResponse(key, req.Nonce, res);
        var back = E2e.OpenResponse(key, req.Nonce, sealedRes)!;
        Assert.Equal((201, res.Headers["Content-Type"]), (back.Status, back.Headers["Content-Type"]));
        Assert.Equal(res.Body, back.Body);
        Assert.Null(E2e.OpenResponse(other, req.Nonce, sealedRes));
        // A response only opens with the nonce of its own request.
        Assert.Null(E2e.OpenResponse(key, E2e.NewNonce(), sealedRes));
        Assert.Null(E2e.OpenResponse(key, req.Nonce, sealedReq));
        // Flipping one bit just past the IV must make opening fail.
        sealedRes[E2e.IvBytes] ^= 1;
        Assert.Null(E2e.OpenResponse(key, req.Nonce, sealedRes));
    }

    [Fact]
    public void PairCodeV2_TypedCodeNormalizes_BothSidesDeriveSameKeyAndLookup()
    {
        // Normalize upper-cases the code, drops spaces and dashes, and needs exactly 8 characters.
        Assert.Equal("ABCD2345", PairCodeV2.Normalize(" abcd-2345 "));
        Assert.Equal("ABCD2345", PairCodeV2.Normalize("AB CD 23 45"));
        Assert.Null(PairCodeV2.Normalize("abcd-234"));
        Assert.Null(PairCodeV2.Normalize("abcd-23456"));
        Assert.Null(PairCodeV2.Normalize(null));

        var code = PairCodeV2.NewCode();
        var typed = PairCodeV2.Normalize($"{code[..4].ToLowerInvariant()} - {code[4..]}")!;
        // Differs from the real code only in its last character.
        var wrong = code[..7] + (code[7] == 'A' ? 'B' : 'A');
        Assert.Equal(PairCodeV2.Lookup(code), PairCodeV2.Lookup(typed));
        Assert.NotEqual(PairCodeV2.Lookup(code), PairCodeV2.Lookup(wrong));

        const string link = "solrenor-link-text";
        var (iv, ct) = PairCodeV2.Seal(code, link);
        Assert.Equal(link, PairCodeV2.Open(PairCodeV2.Key(typed), iv, ct));
        Assert.Null(PairCodeV2.Open(PairCodeV2.Key(wrong), iv, ct));
        // A shortened IV fails instead of throwing.
        Assert.Null(PairCodeV2.Open(PairCodeV2.Key(typed), iv[..4], ct));
    }

    [Fact]
    public void PairingTrust_RefusesEachUnsafePayload_AcceptsLanAndOwnHosts()
    {
        const string lan = "http://192.168.0.10:47821";
        string? P(PairingPayload p) => PairingTrust.Problem(p);

        // Accepted: a private LAN IPv4 address with a key, a unique-local IPv6 address, a
        // trycloudflare subdomain, and relay only with a device id.
        Assert.Null(P(new(lan, "tok", E2e.NewKey())));
        Assert.Null(P(new("http://[fd00::1]:47821", "tok")));
        Assert.Null(P(new("https://abc.trycloudflare.com", "tok")));
        Assert.Null(P(new(null, "tok", RelayUrl: "https://solrenor.example/r", DeviceId: "device_0001")));

        Assert.Contains("토큰", P(new(lan, " ")));
        Assert.Contains("암호 키", P(new(lan, "tok", "c2hvcnQ")));
        Assert.Contains("PC 주소가 없", P(new(" ", "tok")));
        Assert.Contains("8.8.8.8", P(new("http://8.8.8.8:47821", "tok")));
        Assert.Contains("172.32.0.1", P(new("http://172.32.0.1", "tok")));
        Assert.Contains("evil.com", P(new("https://evil.com", "tok")));
        // The bare domain is refused. Only its subdomains pass.
        Assert.Contains("trycloudflare.com", P(new("https://trycloudflare.com", "tok")));
        // A user part before the host is refused.
        Assert.Contains("PC 주소", P(new("https://me@abc.solrenor.example", "tok")));
        Assert.Contains("중계", P(new(lan, "tok", RelayUrl: "https://relay.evil.com")));
        // A relay URL must use https.
        Assert.Contains("중계", P(new(lan, "tok", RelayUrl: "http://solrenor.example")));
        Assert.Contains("기기 ID", P(new(lan, "tok", RelayUrl: "https://solrenor.example", DeviceId: "bad id!")));
    }
}
