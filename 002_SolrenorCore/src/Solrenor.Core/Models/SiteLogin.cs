using System.Text.Json;

namespace Solrenor.Core.Models;

/// <summary>
/// One app's stored sign-in: which provider to tap, and (for Password) the
/// credentials. Password is kept client-side in plain text by design — it is
/// typed into known provider domains by this app itself (see
/// <see cref="Services.SiteAuthenticator"/>) and sent nowhere else, mirroring how
/// <see cref="Models.IntegrationSettings"/> stores API keys outside the secret
/// store. Kakao / Naver / Google are OAuth: the app only navigates to the
/// provider page and (on Android) lets the user sign in over whatever SSO is
/// already on the device.
/// </summary>
public sealed record SiteLogin(LoginMethod Method, string User, string Password)
{
    /// <summary>
    /// Method is stored as the enum's name, so renaming a LoginMethod member makes older payloads
    /// parse to null rather than map to another provider.
    /// </summary>
    private sealed record Stored(string Method, string User, string Password);

    /// <summary>Compact, persistable form — safe to hand to
    /// <see cref="Data.SiteLoginStore.Set"/> verbatim.</summary>
    public string ToJson() => JsonSerializer.Serialize(
        new Stored(Method.ToString(), User, Password));

    /// <summary>Parses <see cref="ToJson"/>'s output, or null when the payload
    /// doesn't round-trip (empty string, or garbled by an older save format).</summary>
    public static SiteLogin? FromJson(string json)
    {
        // Deserialize throws ArgumentNullException on null, and only JsonException is caught
        // below, so null and empty must stop here.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            // A JSON literal null gives a null record here, not an exception.
            var s = JsonSerializer.Deserialize<Stored>(json);
            // Missing User or Password properties deserialize to null despite the non-nullable
            // types, hence the empty-string fallbacks; an unrecognised method name yields null,
            // not a default provider.
            return s is not null && Enum.TryParse<LoginMethod>(s.Method, out var method)
                ? new SiteLogin(method, s.User ?? "", s.Password ?? "")
                : null;
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null; any other exception still reaches the caller.
            return null;
        }
    }

    /// <summary>Explicit, redacted — the generated record ToString would splat a
    /// real password into plain MAUI log output (SiteLoginStore is documented as a
    /// secret, kept OUT of SecureStorage only to dodge that platform's Keystore
    /// bug).</summary>
    public override string? ToString() => $"SiteLogin {{ Method = {Method}, User = {User}, Password = *** }}";
}

/// <summary>
/// Display + provider-host facts for <see cref="LoginMethod"/>. Kept out of
/// Solrenor.Contracts for the same reason as <see cref="TreemapGroup"/>: this has no
/// business in a transport client a third-party consumer could reference.
/// </summary>
public static class LoginMethods
{
    /// <summary>Stable order for the settings screen's provider list.</summary>
    public static IReadOnlyList<LoginMethod> All { get; } =
        [LoginMethod.Password, LoginMethod.Kakao, LoginMethod.Naver, LoginMethod.Google];

    /// <summary>
    /// Values outside the listed members fall back to the enum's own ToString, so a cast number
    /// shows as that number.
    /// </summary>
    public static string DisplayName(LoginMethod m) => m switch
    {
        LoginMethod.Password => "아이디 · 비밀번호",
        LoginMethod.Kakao    => "카카오 로그인",
        LoginMethod.Naver    => "네이버 로그인",
        LoginMethod.Google   => "구글 로그인",
        _ => m.ToString(),
    };

    /// <summary>
    /// Hosts visited while this provider is chosen — guest-mode indicators for
    /// this provider also fire on these, so a one-tap first-party route through
    /// the provider's real auth page isn't mistaken for a wrong-password bounce
    /// (see Services.SiteAuthenticator, design.md §13). Empty for Password: no
    /// third party involved.
    /// </summary>
    public static IReadOnlyList<string> ProviderHosts(LoginMethod m) => m switch
    {
        LoginMethod.Kakao  => ["kauth.kakao.com", "accounts.kakao.com"],
        LoginMethod.Naver  => ["nid.naver.com"],
        LoginMethod.Google => ["accounts.google.com"],
        _ => [],
    };

    /// <summary>
    /// Whether this provider exists for this app. On Carang only Password and
    /// Google are offered; every other site offers all providers.
    /// LoginMethod.Password passes for every site.
    /// </summary>
    public static bool Offers(Solrenor.Contracts.PlatformId site, LoginMethod m)
        => m == LoginMethod.Password
        || site != Solrenor.Contracts.PlatformId.Carang
        || m == LoginMethod.Google;

    /// <summary>
    /// Case-insensitive alternation of acceptable "social login" button labels
    /// for a provider — fed to Core.WebSession.ButtonTap / Core.WebNav.ClickByText.
    /// Empty for Password (that flow fills typed fields instead of tapping anything).
    /// </summary>
    public static string ButtonPattern(LoginMethod m) => m switch
    {
        LoginMethod.Kakao  => "카카오|kakao",
        LoginMethod.Naver  => "네이버|naver",
        LoginMethod.Google => "구글|google",
        _ => "$^", // never matches
    };
}
