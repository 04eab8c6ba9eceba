using System.Text.Json;
using System.Text.RegularExpressions;
using Solrenor.Contracts;
using Solrenor.Core.Autofill;
using Solrenor.Core.Models;

namespace Solrenor.Tests;

public class LoginScriptTests
{
    /// <summary>The settings object a script was built with (its `const cfg = …;` line).</summary>
    internal static JsonElement Cfg(string script) =>
        JsonDocument.Parse(Regex.Match(script, @"const cfg = (.*);\r?$", RegexOptions.Multiline).Groups[1].Value).RootElement;

    [Fact]
    public void Step_carries_the_login_escaped_and_only_where_it_belongs()
    {
        // Quotes, a backslash, a closing script tag, HTML and '+' must all survive escaping and
        // read back unchanged from cfg.
        const string pw = "a\"b'c\\d</script><b>&+";
        var login = new SiteLogin(LoginMethod.Password, "me@x.kr", pw);
        var script = LoginScript.Step(login, PlatformId.Wishket, new Uri("https://auth.wishket.com/login"), 1, 0);
        // A literal closing script tag would end the script element early. The two placeholder
        // checks prove every template slot was filled.
        Assert.DoesNotContain("</script>", script);
        Assert.DoesNotContain("__CFG__", script);
        Assert.DoesNotContain("__COMMON__", script);
        var cfg = Cfg(script);
        Assert.Equal(pw, cfg.GetProperty("password").GetString());
        Assert.Equal("me@x.kr", cfg.GetProperty("user").GetString());
        Assert.Equal("wishket.com", cfg.GetProperty("site")[0].GetString());
        // The fourth argument of Step comes back as "submitted".
        Assert.Equal(1, cfg.GetProperty("submitted").GetInt32());
        // The script fills a password login on the site's own page: not taken for a provider's page, and within the hosts.
        var onKmong = Cfg(LoginScript.Step(login, PlatformId.Kmong, new Uri("https://kmong.com/?openLogin=true"), 0, 0));
        Assert.DoesNotContain(onKmong.GetProperty("providers").EnumerateArray(), p => p.GetString() == "kmong.com");
        Assert.Contains(onKmong.GetProperty("hosts").EnumerateArray(), h => h.GetString() == "kmong.com");

        // A password login is not typed into a provider's page; a Kakao login is, and only there.
        var elsewhere = Cfg(LoginScript.Step(login, PlatformId.Wishket, new Uri("https://accounts.kakao.com/"), 0, 0));
        // A password login sends no password to a provider's page, yet "saved" still reports true.
        Assert.Equal("", elsewhere.GetProperty("password").GetString());
        Assert.True(elsewhere.GetProperty("saved").GetBoolean());
        var kakao = login with { Method = LoginMethod.Kakao };
        var onKakao = Cfg(LoginScript.Step(kakao, PlatformId.Kmong, new Uri("https://accounts.kakao.com/login"), 0, 0));
        Assert.Equal(pw, onKakao.GetProperty("password").GetString());
        Assert.Contains(onKakao.GetProperty("providers").EnumerateArray(), p => p.GetString() == "kauth.kakao.com");
        Assert.Contains(onKakao.GetProperty("hosts").EnumerateArray(), h => h.GetString() == "accounts.kakao.com");
        // The button text is matched on either the Korean or the English label.
        Assert.Equal("카카오|kakao", onKakao.GetProperty("button").GetString());
        // A Kakao login on the site's own page carries no password.
        Assert.Equal("", Cfg(LoginScript.Step(kakao, PlatformId.Kmong, new Uri("https://kmong.com/"), 0, 0)).GetProperty("password").GetString());
    }

    [Fact]
    public void ParseStep_and_ParseCheck_read_each_state_and_refuse_garbage()
    {
        var states = new Dictionary<string, LoginStepState>
        {
            ["in"] = LoginStepState.In, ["submitted"] = LoginStepState.Submitted, ["step"] = LoginStepState.Step,
            ["opened"] = LoginStepState.Opened, ["social"] = LoginStepState.Social, ["rejected"] = LoginStepState.Rejected,
            ["needs-user"] = LoginStepState.NeedsUser, ["waiting"] = LoginStepState.Waiting,
        };
        foreach (var (s, state) in states)
            Assert.Equal(new LoginStep(state, "why"), LoginScript.ParseStep($$"""{"s":"{{s}}","m":"why"}"""));
        // A missing "m" gives an empty reason, not null.
        Assert.Equal("", LoginScript.ParseStep("""{"s":"in"}""")!.Reason);
        // This covers null, empty, non-JSON, an array, JSON null, a missing "s", a non-string "s"
        // and an unknown state. Each must give null rather than throw.
        foreach (var bad in new[] { null, "", "nope", "[1]", "null", """{"m":"x"}""", """{"s":5}""", """{"s":"bogus"}""" })
            Assert.Null(LoginScript.ParseStep(bad));

        Assert.Equal("in", LoginScript.ParseCheck("\"in\""));
        // A state is accepted both bare and as a JSON string.
        Assert.Equal("out", LoginScript.ParseCheck("out"));
        Assert.Null(LoginScript.ParseCheck("\"maybe\""));
        Assert.Null(LoginScript.ParseCheck(null));
    }

    [Fact]
    public void IsSiteHost_takes_a_site_and_its_subdomains_only()
    {
        Assert.True(LoginScript.IsSiteHost("kmong.com"));
        // Host comparison ignores case.
        Assert.True(LoginScript.IsSiteHost("AUTH.Wishket.com"));
        Assert.True(LoginScript.IsSiteHost("www.saramin.co.kr"));
        // Only the site itself or a subdomain on a dot boundary counts. A name ending in the site,
        // or the site used as a prefix of another domain, does not.
        Assert.False(LoginScript.IsSiteHost("notkmong.com"));
        Assert.False(LoginScript.IsSiteHost("kmong.com.evil.io"));
        Assert.False(LoginScript.IsSiteHost(""));
        Assert.False(LoginScript.IsSiteHost(null));
    }

    [Fact]
    public void Offers_limits_Carang_to_password_and_Google()
    {
        Assert.True(LoginMethods.Offers(PlatformId.Carang, LoginMethod.Password));
        Assert.True(LoginMethods.Offers(PlatformId.Carang, LoginMethod.Google));
        Assert.False(LoginMethods.Offers(PlatformId.Carang, LoginMethod.Kakao));
        Assert.False(LoginMethods.Offers(PlatformId.Carang, LoginMethod.Naver));
        Assert.True(LoginMethods.Offers(PlatformId.Wishket, LoginMethod.Naver));
    }
}
