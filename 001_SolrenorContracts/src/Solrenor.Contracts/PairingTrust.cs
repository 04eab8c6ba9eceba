using System.Net;
using System.Text.RegularExpressions;

namespace Solrenor.Contracts;

/// <summary>
/// What a scanned pairing code is allowed to ask this device to do.
///
/// A code is handed to strangers and gets photographed, so it is untrusted input
/// that steers this device's requests: without a check, "BaseUrl" could point at
/// anywhere a phone can reach, which makes the phone an attack proxy.
/// HTTP is only allowed on private network addresses.
/// </summary>
public static partial class PairingTrust
{
    /// <summary>
    /// Each suffix starts with a dot, so "evilsolrenor.example" does not match. At least one label
    /// must come before the suffix.
    /// </summary>
    private static readonly string[] TunnelSuffixes =
    [
        ".solrenor.example",
        ".caltevia.example",
        ".trycloudflare.com",
    ];

    /// <summary>
    /// Exact host matches only. Subdomains of these hosts are not accepted as relays.
    /// </summary>
    private static readonly string[] RelayHosts =
    [
        "solrenor.example",
        "solrenor.caltevia.example",
    ];

    /// <summary>A user-facing reason when a payload must not be used, else null.</summary>
    public static string? Problem(PairingPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Token))
            return "연결 정보에 접속 토큰이 없습니다.";

        // A key is optional, but when one is present it must parse to 32 bytes.
        if (payload.Key is not null && E2e.ParseKey(payload.Key) is null)
            return "연결 정보의 암호 키가 올바르지 않습니다.";

        var relay = !string.IsNullOrWhiteSpace(payload.RelayUrl);
        if (string.IsNullOrWhiteSpace(payload.BaseUrl) && !relay)
            return "연결 정보에 PC 주소가 없습니다.";

        if (!string.IsNullOrWhiteSpace(payload.BaseUrl) && !IsAllowedBaseUrl(payload.BaseUrl))
            return $"Solrenor PC 주소가 아닙니다 ({Describe(payload.BaseUrl)}). " +
                   "PC Oijoo의 '모바일 원격 접속' 화면에 나오는 QR이나 코드로만 연결하세요.";

        if (relay && !IsAllowedRelayUrl(payload.RelayUrl))
            return $"Solrenor 중계 서버 주소가 아닙니다 ({Describe(payload.RelayUrl)}).";

        // The device ID is only checked when a relay is named.
        if (relay && !string.IsNullOrWhiteSpace(payload.DeviceId) &&
            !DeviceIdRegex().IsMatch(payload.DeviceId))
            return "연결 정보의 기기 ID가 올바르지 않습니다.";

        return null;
    }

    /// <summary>
    /// Solrenor's own tunnel/local-network endpoints only — never a shared relay or
    /// an arbitrary host a QR code might name.
    /// </summary>
    public static bool IsAllowedBaseUrl(string? url)
    {
        if (!TryParse(url, out var uri))
            return false;

        // Plain http is only ever an Solrenor helper already on the local network.
        if (uri.Scheme == Uri.UriSchemeHttp)
            return IsPrivateAddress(uri);
        if (uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // IdnHost yields the ASCII (punycode) form, so Unicode look-alikes are compared as what
        // they really resolve to.
        var host = uri.IdnHost.ToLowerInvariant();
        return host == "solrenor.example" || TunnelSuffixes.Any(s => host.EndsWith(s, StringComparison.Ordinal) && host.Length > s.Length);
    }

    /// <summary>Only this project's own relay, never a shared worker under some other host.</summary>
    public static bool IsAllowedRelayUrl(string? url) =>
        TryParse(url, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        RelayHosts.Contains(uri.IdnHost.ToLowerInvariant());

    /// <summary>
    /// This accepts any https host, unlike IsAllowedBaseUrl. It does not check the tunnel or relay
    /// lists.
    /// </summary>
    public static bool IsAllowedTransport(Uri uri) =>
        uri.IsAbsoluteUri &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        ((uri.Scheme == Uri.UriSchemeHttps) ||
         (uri.Scheme == Uri.UriSchemeHttp && IsPrivateAddress(uri)));

    /// <summary>
    /// LAN only, never "any literal IP": over plain http a public address gives no
    /// privacy, so a QR that embeds a public address would expose the pairing token.
    /// </summary>
    public static bool IsPrivateAddress(Uri uri)
    {
        // Host names are refused even when they resolve to a LAN address. Only a literal address
        // can be judged without DNS.
        if (uri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6))
            return false;
        if (!IPAddress.TryParse(uri.DnsSafeHost, out var ip))
            return false;

        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // Covers 10/8, 127/8, 172.16/12 and 192.168/16.
            return b[0] == 10
                   || b[0] == 127
                   || b[0] == 172 && b[1] >= 16 && b[1] <= 31
                   || b[0] == 192 && b[1] == 168;
        }

        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            return false;

        var v6 = ip.GetAddressBytes();
        return IPAddress.IPv6Loopback.Equals(ip)
               || (v6[0] & 0xfe) == 0xfc       // fc00::/7 ULA
               || v6[0] == 0xfe && (v6[1] & 0xc0) == 0x80; // fe80::/10 link-local
    }

    public static string? Describe(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : url;

    private static bool TryParse(string? url, out Uri uri)
    {
        uri = null!;
        return !string.IsNullOrWhiteSpace(url) &&
               Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri!) &&
               string.IsNullOrEmpty(uri.UserInfo) &&
               !string.IsNullOrEmpty(uri.Host);
    }

    /// <summary>
    /// 8 to 64 characters, using only letters, digits, underscore and hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,64}$")]
    private static partial Regex DeviceIdRegex();
}
