using System.Text.Json;
using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Autofill;

/// <summary>What one step of the site-login attempt reports.</summary>
public enum LoginStepState
{
    /// <summary>Signed in (or assumed so once nothing of a login is left on the page).</summary>
    In,

    /// <summary>A login was sent; the site's answer shows up in the next check.</summary>
    Submitted,

    /// <summary>The ID is filled in and the form pressed on (an ID-then-password site).</summary>
    Step,

    /// <summary>A login button was pressed to open the login form.</summary>
    Opened,

    /// <summary>A 간편 로그인 button was pressed; whatever the provider asks for comes next.</summary>
    Social,

    /// <summary>The site refused the saved login.</summary>
    Rejected,

    /// <summary>It needs the user (a 보안문자/캡차, an extra verification, or a provider login).</summary>
    NeedsUser,

    /// <summary>Nothing to do on the current page (moved away, still answering, or not recognized).</summary>
    Waiting,
}

/// <summary>One check/step of the site-login attempt.</summary>
public sealed record LoginStep(LoginStepState State, string? Reason = null);

/// <summary>
/// The scripts that sign in to a job site inside its real login view.
/// </summary>
public static class LoginScript
{
    // Shared helpers, spliced into the step script.
    private const string Common =
  @"const vis = e => { if (!e) return false; const r = e.getBoundingClientRect(); const s = getComputedStyle(e); return r.width > 0 && r.height > 0 && s.visibility !== 'hidden' && s.display !== 'none'; };
  const label = e => { const img = e.querySelector && e.querySelector('img[alt]'); return String(e.innerText || e.value || e.getAttribute('aria-label') || e.title || (img ? img.alt : '') || '').replace(/\s+/g, ' ').trim(); };
  const clickables = () => [...document.querySelectorAll('a,button,[role=button],input[type=submit],input[type=button]')].filter(vis);
  const SIGNED_IN = /^(로그아웃|마이\s*페이지|내\s*프로필|마이\s*위시켓|알림\s*목록\s*열기|프로필\s*관리|my\s*page|log\s*out|sign\s*out)(\s|$)/i;
  const GUEST = /^(로그인|로그인\s*[\/|·]?\s*회원가입|회원가입\s*[\/|·]?\s*로그인|log\s*in|sign\s*in)$/i;
  const state = () => {
    const names = clickables().map(label).filter(s => s.length > 0 && s.length <= 24);
    if (names.some(s => SIGNED_IN.test(s))) return 'in';
    if (names.some(s => GUEST.test(s))) return 'out';
    return 'unknown';
  };";

    /// <summary>
    /// Each check runs this script again with fresh counts: cfg.submitted, cfg.opened and
    /// cfg.social are the sends, entry-button clicks and provider clicks made so far. The order of
    /// the checks matters. An off-site page is left alone before anything else runs. A 보안문자 stops
    /// the run before any field is touched. Rejection text is only looked for once a login has been
    /// sent. alert and confirm are replaced once per page so their messages are collected, with
    /// confirm always answering true, and every run drains what was collected. Fields are written
    /// through the input prototype's value setter, followed by input and change events, and the
    /// press comes 300 ms after the fill. The login is taken as signed in, with reason assumed,
    /// only after a send or provider click, and only when the page is fully loaded, has more than
    /// 200 characters of text, and shows no password field, ID field, entry button or sign-in/out
    /// words. Entry buttons are clicked at most three times.
    /// </summary>
    private const string StepTemplate =
  @"(() => {
  const cfg = __CFG__;
  __COMMON__
  const done = (s, m) => JSON.stringify({ s, m: m || '' });
  if (!window.__solrenorLoginHooked) {
    window.__solrenorLoginHooked = true;
    window.__solrenorAlerts = [];
    window.alert = m => { window.__solrenorAlerts.push(String(m)); };
    window.confirm = m => { window.__solrenorAlerts.push(String(m)); return true; };
  }
  const alerts = window.__solrenorAlerts.splice(0);
  const host = location.hostname;
  const within = list => list.some(d => host === d || host.endsWith('.' + d));
  const onProvider = cfg.providers.includes(host);
  // Some other site (an unexpected redirect): touch nothing there.
  if (!onProvider && !within(cfg.site)) return done('waiting', 'elsewhere');
  if (!onProvider && state() === 'in') return done('in');

  const text = (document.body && document.body.innerText) || '';
  const fields = [...document.querySelectorAll('input')].filter(vis);
  const pw = fields.find(e => e.type === 'password');
  if (/자동\s*입력\s*방지|보안\s*문자|로봇이\s*아닙니다|I'?m not a robot/i.test(text)) return done('needs-user', '보안문자 입력이 필요합니다');
  const WRONG = /(아이디|이메일|비밀번호|패스워드|계정|회원\s*정보).{0,40}(일치하지|잘못|올바르지|틀렸|틀립|확인해\s*주|다시\s*입력|존재하지|없습니다)/;
  if (cfg.submitted > 0) {
    const said = alerts.find(a => WRONG.test(a)) ||
      [...document.querySelectorAll('[role=alert],[aria-live],[class*=error],[class*=Error],[class*=invalid],[class*=warn],[class*=helper],p,span,div')]
        .filter(e => vis(e) && e.children.length <= 2).map(label).find(s => s.length < 120 && WRONG.test(s));
    if (said) return done('rejected', said);
    if (!pw && /인증\s*번호|2단계\s*인증|추가\s*인증|기기\s*인증|카카오톡으로\s*인증|보안\s*인증|본인\s*인증|OTP/i.test(text)) return done('needs-user', '추가 인증이 필요합니다');
  }

  const setValue = (e, v) => {
    const setter = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
    e.focus();
    setter.call(e, v);
    e.dispatchEvent(new Event('input', { bubbles: true }));
    e.dispatchEvent(new Event('change', { bubbles: true }));
  };
  const after = (a, b) => !!(a.compareDocumentPosition(b) & Node.DOCUMENT_POSITION_FOLLOWING);
  const GO = /^(로그인|로그인\s*하기|계속|계속하기|다음|확인|이메일로\s*(계속|로그인)(하기)?|log\s*in|sign\s*in|next|continue)$/i;
  const press = field => {
    const form = field.form;
    const own = form ? [...form.querySelectorAll('button,input[type=submit],[role=button],a')].filter(vis) : [];
    const button = own.find(e => e.type === 'submit' && GO.test(label(e))) || own.find(e => GO.test(label(e))) || own.find(e => e.type === 'submit')
      || clickables().find(e => GO.test(label(e)) && after(field, e));
    if (button) button.click();
    else if (form && form.requestSubmit) form.requestSubmit();
    else field.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', code: 'Enter', keyCode: 13, bubbles: true }));
  };
  const keepSignedIn = () => {
    const box = [...document.querySelectorAll('input[type=checkbox]')].find(c =>
      /로그인\s*상태\s*유지|자동\s*로그인|간편\s*로그인|remember|keep|stay|loginstate|savesignedin/i.test(
        [c.labels && c.labels[0] ? label(c.labels[0]) : '', c.name, c.id].join(' ')));
    if (box && !box.checked) box.click();
  };
  const isId = e => ['text', 'email', 'tel'].includes(e.type) &&
    !/search|검색|keyword/i.test([e.name, e.id, e.placeholder, e.getAttribute('aria-label')].join(' ')) &&
    (e.type === 'email' || /username|email/i.test(e.autocomplete || '') ||
      /e-?mail|이메일|아이디|user|login_?id|loginid|identifier|account|^id$/i.test([e.name, e.id, e.placeholder, e.getAttribute('aria-label')].join(' ')));

  // The site's own form, or the provider's sign-in page (with the provider ID the user saved, if any).
  const mine = onProvider ? cfg.method !== 'Password' : cfg.method === 'Password';
  const fill = mine && within(cfg.hosts) && cfg.password.length > 0;
  // The page changed since this script was made (the login is only put in for the page it is meant for).
  if (pw && mine && !fill && cfg.saved && within(cfg.hosts)) return done('waiting', 'moved');
  if (pw && fill) {
    // Already sent and still on the form: the site is answering (an error, if any, shows up on a later run).
    if (cfg.submitted > 0 && pw.value === cfg.password) return done('waiting', 'sent');
    const scope = pw.form ? [...pw.form.querySelectorAll('input')].filter(vis) : fields;
    const id = scope.filter(e => e !== pw && ['text', 'email', 'tel'].includes(e.type) && after(e, pw)).pop();
    if (id && cfg.user && id.value !== cfg.user) setValue(id, cfg.user);
    setValue(pw, cfg.password);
    keepSignedIn();
    setTimeout(() => press(pw), 300);
    return done('submitted');
  }
  const id = fields.find(isId);
  if (!pw && id && fill && cfg.user) {
    if (id.value !== cfg.user) setValue(id, cfg.user);
    setTimeout(() => press(id), 300);
    return done('step');
  }
  // The provider asks for its login (none saved), or is passing through / asking for consent.
  if (onProvider) return pw ? done('needs-user', '간편 로그인 계정에 다시 로그인해야 합니다') : done('waiting', 'provider');

  if (cfg.method !== 'Password') {
    const re = new RegExp(cfg.button, 'i');
    const elsewhere = /pf\.kakao|blog\.naver|post\.naver|cafe\.naver|play\.google|youtube|채널|블로그|포스트|카페|공유|share/i;
    const found = clickables().filter(e => {
      const s = [label(e), typeof e.className === 'string' ? e.className : '', e.id, e.getAttribute('href') || ''].join(' ');
      return re.test(s) && !elsewhere.test(s);
    });
    const button = found.find(e => /로그인|시작|계속|login|로고|sns/i.test(label(e) + ' ' + (typeof e.className === 'string' ? e.className : ''))) || found[0];
    if (button) { button.click(); return done('social'); }
  }
  const ENTRY = /^(로그인|로그인\s*[\/|·]?\s*회원가입|회원가입\s*[\/|·]?\s*로그인|이메일\s*로그인|이메일로\s*(계속|시작|로그인)(하기)?|log\s*in|sign\s*in)$/i;
  const entry = clickables().find(e => ENTRY.test(label(e)));
  // After sending the form (or a 간편 로그인), a site page with no login form or login button left: signed in (for sites whose
  // signed-in header has none of the usual words).
  if (cfg.submitted + cfg.social > 0 && !pw && !entry && !id && document.readyState === 'complete' && text.length > 200 && state() === 'unknown') return done('in', 'assumed');
  if (entry && cfg.opened < 3) { entry.click(); return done('opened'); }
  return done('waiting');
})()";

    /// <summary>Whether the current page looks signed in. Answers <c>in</c>, <c>out</c> or <c>unknown</c>.</summary>
    public static string Check()
        => @"(() => {
  const vis = e => { if (!e) return false; const r = e.getBoundingClientRect(); const s = getComputedStyle(e); return r.width > 0 && r.height > 0 && s.visibility !== 'hidden' && s.display !== 'none'; };
  const label = e => { const img = e.querySelector && e.querySelector('img[alt]'); return String(e.innerText || e.value || e.getAttribute('aria-label') || e.title || (img ? img.alt : '') || '').replace(/\s+/g, ' ').trim(); };
  const clickables = () => [...document.querySelectorAll('a,button,[role=button],input[type=submit],input[type=button]')].filter(vis);
  const SIGNED_IN = /^(로그아웃|마이\s*페이지|내\s*프로필|마이\s*위시켓|알림\s*목록\s*열기|프로필\s*관리|my\s*page|log\s*out|sign\s*out)(\s|$)/i;
  const GUEST = /^(로그인|로그인\s*[\/|·]?\s*회원가입|회원가입\s*[\/|·]?\s*로그인|log\s*in|sign\s*in)$/i;
  const state = () => {
    const names = clickables().map(label).filter(s => s.length > 0 && s.length <= 24);
    if (names.some(s => SIGNED_IN.test(s))) return 'in';
    if (names.some(s => GUEST.test(s))) return 'out';
    return 'unknown';
  };
  return state();
})()";

    /// <summary>The step of the attempt. Reports what it did, or what it found.</summary>
    public static string Step(SiteLogin login, PlatformId site, Uri page, int submitted, int opened, int social = 0)
    {
        // These are the provider hosts of every method. For a 간편 로그인 this is the list where
        // filling is allowed, while onProvider below narrows it to this method's own hosts.
        string[] hosts = LoginMethods.All.SelectMany(LoginMethods.ProviderHosts).ToArray();
        string[] siteDomains = SiteDomains(site);
        // A null page gives an empty host, which matches nothing, so mine is false and the user
        // and password go out empty.
        string host = page?.Host ?? "";
        bool onSite = siteDomains.Any(d => OnDomain(host, d));
        // Provider hosts must match exactly, ignoring case; site domains also match their
        // subdomains.
        bool onProvider = LoginMethods.ProviderHosts(login.Method).Contains(host, StringComparer.OrdinalIgnoreCase);
        // The user's saved login is only put in where it belongs (the site's form for a password login, the provider's for a 간편 로그인).
        bool mine = login.Method == LoginMethod.Password ? onSite : onProvider;
        // JsonSerializer escapes the user and password as JSON string literals inside the script.
        // saved is true whenever a password exists, even when it is blanked here, so the script
        // can report moved rather than find nothing to fill.
        var cfg = JsonSerializer.Serialize(new
        {
            method = login.Method.ToString(),
            user = mine ? login.User : "",
            password = mine ? login.Password : "",
            saved = login.Password.Length > 0,
            providers = LoginMethods.ProviderHosts(login.Method).ToArray(),
            site = siteDomains,
            hosts = login.Method == LoginMethod.Password ? siteDomains : hosts,
            button = LoginMethods.ButtonPattern(login.Method),
            submitted,
            opened,
            social,
        });
        // Replacement, not interpolation: the template has its own braces.
        return StepTemplate.Replace("__CFG__", cfg).Replace("__COMMON__", Common);
    }

    /// <summary>The domains of a job site.</summary>
    public static string[] SiteDomains(PlatformId site)
    {
        string host = new Uri(PlatformInfo.HomeUrl(site)).Host;
        string bare = host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
        return site == PlatformId.Wanted ? [bare, "wanted.jobs"] : [bare];
    }

    /// <summary>The domains of every job site.</summary>
    public static string[] AllSiteDomains()
        => PlatformInfo.All.SelectMany(SiteDomains).Distinct().ToArray();

    /// <summary>Whether a host is on one of the job sites.</summary>
    public static bool IsSiteHost(string? host)
        => host is { Length: > 0 } && AllSiteDomains().Any(d => OnDomain(host, d));

    /// <summary>
    /// The leading dot keeps notfoo.com from matching foo.com, while a.foo.com and foo.com both
    /// match.
    /// </summary>
    private static bool OnDomain(string host, string domain)
        => host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>The state a <see cref="Check"/> answer reports, or null for anything else.</summary>
    public static string? ParseCheck(string? raw)
        => raw?.Trim('"') is "in" or "out" or "unknown" ? raw.Trim('"') : null;

    /// <summary>The step from a <see cref="Step"/> answer. Never throws.</summary>
    public static LoginStep? ParseStep(string? raw)
    {
        // A null or empty answer gives null without parsing.
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // GetProperty throws KeyNotFoundException when s is missing, and
            // InvalidOperationException when the root is not an object. Both are caught below.
            string state = doc.RootElement.GetProperty("s").GetString()!;
            string reason = doc.RootElement.TryGetProperty("m", out var m) ? m.GetString() ?? "" : "";
            return state switch
            {
                "in" => new LoginStep(LoginStepState.In, reason),
                "submitted" => new LoginStep(LoginStepState.Submitted, reason),
                "step" => new LoginStep(LoginStepState.Step, reason),
                "opened" => new LoginStep(LoginStepState.Opened, reason),
                "social" => new LoginStep(LoginStepState.Social, reason),
                "rejected" => new LoginStep(LoginStepState.Rejected, reason),
                "needs-user" => new LoginStep(LoginStepState.NeedsUser, reason),
                "waiting" => new LoginStep(LoginStepState.Waiting, reason),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Anything that does not parse reads as no step. An unknown state also gives null,
            // through the switch default.
            return null;
        }
    }
}
