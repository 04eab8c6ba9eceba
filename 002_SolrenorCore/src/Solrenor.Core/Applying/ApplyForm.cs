using System.Text.Json;
using System.Text.Json.Nodes;
using Solrenor.Core.Models;

namespace Solrenor.Core.Applying;

/// <summary>What reading (and filling) left on the page.</summary>
public sealed record PageResult(
    string State,           // form | opened | login | none | filled | clicked | check | listed
    string? Button,         // the button press or withdraw clicked (or, when listed, found)
    bool Success,           // the site's confirmation text showed
    bool Applied,           // the site's sign that this was already applied showed
    bool FormShown,         // a form is on the page
    IReadOnlyList<string> Messages,        // the site's alert/confirm boxes and error texts (rejections, remaining quota)
    IReadOnlyList<string> Filled,          // keys typed, on fill
    IReadOnlyList<string> NotFound);       // keys not on the page, on fill

/// <summary>
/// Builds the JavaScript that reads a site's application form and what parses what it sends back.
/// Everything the code does on a site — the form's anchor, opening it, the submit buttons, the
/// confirmation texts, the already-applied sign, the withdraw button — comes from the site's ApplySite.
/// </summary>
public static class ApplyScript
{
    // State, on read: form — the site's form; opened — a dialog held the form and was opened, one more read follows;
    // login — no form, but a password box; none — nothing to apply here (the page's text comes along).
    // On fill: every box the answers named was typed into — filled and notFound list the keys.
    // On press: step is the button's place in the site's steps (0 the first button, 1 the next, …) — the button clicked,
    // else the page as it is.
    // On check: the page as it is — success (the confirmation text), applied (already applied), form (the site's form); a status check.
    private const string Template = """
(() => {
  const cfg = __CFG__;
  const args = cfg.args || {};
  const clean = s => (s || '').replace(/\s+/g, ' ').trim();
  const vis = el => {
    if (!el || !(el.offsetWidth || el.offsetHeight || el.getClientRects().length)) return false;
    const st = getComputedStyle(el);
    return st.visibility !== 'hidden' && st.display !== 'none';
  };
  const FIELDS = 'input:not([type=hidden]):not([type=submit]):not([type=button]):not([type=reset]):not([type=image]):not([type=file]):not([type=search]):not([type=password]), textarea, select, [contenteditable=""], [contenteditable="true"]';
  const CLICKABLE = 'button, a, [role=button], input[type=submit], input[type=button]';
  const textOf = el => clean(el.innerText || el.value || el.getAttribute('aria-label') || '');
  const body = () => clean(document.body ? document.body.innerText : '');
  const test = (pattern, text) => !!pattern && new RegExp(pattern).test(text);
  const labelEl = el => (el.id && document.querySelector('label[for="' + CSS.escape(el.id) + '"]')) || el.closest('label');
  const choice = el => el.type === 'radio' || el.type === 'checkbox';
  const shown = el => vis(el) || (choice(el) && labelEl(el) && vis(labelEl(el)));
  // An option's own text: its label, else the box it sits alone in (sites draw cards next to an empty label).
  const optLabel = m => {
    const l = labelEl(m);
    let t = l ? clean(l.innerText) : '';
    if (!t && m.parentElement && m.parentElement.querySelectorAll('input').length === 1) t = clean(m.parentElement.innerText);
    return t || m.value;
  };
  const DIALOGS = '[role=dialog], [aria-modal=true], dialog[open], .modal, [class*=modal], [class*=Modal], [class*=popup], [class*=Popup], [class*=layer]';
  const openDialogs = () => [...document.querySelectorAll(DIALOGS)].filter(vis);

  function buttons(pattern, scope) {
    const re = new RegExp(pattern);
    return [...(scope || document).querySelectorAll(CLICKABLE)]
      .filter(b => vis(b) && !b.disabled && b.getAttribute('aria-disabled') !== 'true' && re.test(textOf(b)));
  }

  // The site's alerts and confirms while Solrenor works on the page (kept across a page change).
  function keepDialogs() {
    if (window.__solrenorDialogs) return;
    window.__solrenorDialogs = [];
    const keep = m => {
      window.__solrenorDialogs.push(clean(String(m)));
      try { sessionStorage.setItem('solrenor.dialogs', JSON.stringify(window.__solrenorDialogs)); } catch (e) {}
    };
    window.alert = m => { keep(m); };
    window.confirm = m => { keep(m); return true; };
  }
  function messages() {
    let kept = window.__solrenorDialogs || [];
    if (!kept.length) { try { kept = JSON.parse(sessionStorage.getItem('solrenor.dialogs') || '[]'); } catch (e) {} }
    const shownErrors = [...document.querySelectorAll('[class*=error], [class*=Error], [class*=invalid], [class*=warn], [role=alert], .help-block')]
      .filter(e => vis(e) && !e.querySelector(FIELDS)).map(e => clean(e.innerText)).filter(t => t.length > 1 && t.length < 200);
    const invalid = [...document.querySelectorAll(FIELDS)].filter(e => vis(e) && e.validationMessage).map(e => clean(e.validationMessage));
    return [...new Set([...kept, ...shownErrors, ...invalid])].slice(0, 8);
  }

  // The form: the box around the site's anchor control (and its submit button), else the visible form with the most boxes.
  function rootOf() {
    if (cfg.anchor) {
      const anchor = [...document.querySelectorAll(cfg.anchor)].find(vis);
      if (!anchor) return null;
      const form = anchor.closest('form');
      if (form) return form;
      const submit = cfg.submit && cfg.submit.length ? buttons(cfg.submit[0])[0] : null;
      let p = anchor.parentElement;
      if (submit) { while (p && !p.contains(submit)) p = p.parentElement; if (p) return p; }
      p = anchor;
      for (let i = 0; i < 6 && p.parentElement; i++) p = p.parentElement;
      return p;
    }
    const boxes = [...document.querySelectorAll('form, [role=dialog], [aria-modal=true], dialog[open]')]
      .filter(f => vis(f) && !f.querySelector('input[type=password]') && !f.closest('header, nav, footer, [role=search]'))
      .map(f => ({ f, n: [...f.querySelectorAll(FIELDS)].filter(shown).length }))
      .filter(x => x.n > 0)
      .sort((a, b) => b.n - a.n);
    return boxes.length ? boxes[0].f : null;
  }

  function kindOf(el) {
    if (el.isContentEditable || el.tagName === 'TEXTAREA') return 'textarea';
    if (el.tagName === 'SELECT') return 'select';
    const t = (el.type || 'text').toLowerCase();
    if (t === 'number') return 'number';
    if (t === 'date' || t === 'datetime-local' || t === 'month') return 'date';
    if (t === 'radio' || t === 'checkbox') return t;
    return 'text';
  }

  // Every box of the form, radio and same-name checkbox groups as one, with the text of the largest block around
  // it that holds no other box (its title, the site's hints, a client's question).
  function collect(root) {
    const els = [...root.querySelectorAll(FIELDS)].filter(el => shown(el) && !el.disabled && !el.readOnly && !el.closest('header, nav, footer, [role=search]'));
    const groups = [];
    const byName = {};
    for (const el of els) {
      if (choice(el) && el.name) {
        const k = el.type + ':' + el.name;
        if (byName[k]) { byName[k].els.push(el); continue; }
        byName[k] = { els: [el] };
        groups.push(byName[k]);
      } else groups.push({ els: [el] });
    }
    const all = els;
    const seen = {};
    return groups.map(g => {
      const el = g.els[0];
      let kind = kindOf(el);
      if (kind === 'checkbox' && g.els.length > 1) kind = 'checkboxes';
      let best = null, p = el;
      while ((p = p.parentElement) && p !== root.parentElement) {
        if (!g.els.every(m => p.contains(m))) continue;
        if (all.some(o => !g.els.includes(o) && p.contains(o))) break;
        best = p;
      }
      const own = [el.getAttribute('aria-label'), el.id && labelEl(el) && !choice(el) ? labelEl(el).innerText : null].filter(Boolean).map(clean);
      // Text just before the block (a client's question sits above its box, outside it).
      const lead = [];
      for (let s = (best || el).previousElementSibling; s && !s.matches(FIELDS) && !s.querySelector(FIELDS); s = s.previousElementSibling) {
        const t = clean(s.innerText);
        if (t) lead.unshift(t);
      }
      const leadText = lead.join(' ').slice(-300);
      let text = best ? clean(best.innerText) : '';
      const value = el.isContentEditable ? el.innerText : el.value;
      if (text && value && value.length > 20) text = clean(text.replace(clean(value), ''));
      for (const o of own) if (!text.includes(o)) text = o + ' ' + text;
      if (leadText && !text.includes(leadText)) text = clean(leadText + ' ' + text);
      if (!text) {
        const prev = el.previousElementSibling;
        text = clean((prev && prev.innerText) || el.getAttribute('placeholder') || el.name || '');
      }
      text = text.slice(0, 600);
      const options = kind === 'select'
        ? [...el.options].filter(o => o.value !== '' && !o.disabled).map(o => ({ value: o.value, label: clean(o.text) }))
        : choice(el)
          ? g.els.map(m => ({ value: m.value, label: optLabel(m) }))
          : null;
      if (options && choice(el) && new Set(options.map(o => o.value)).size < options.length) options.forEach(o => { o.value = o.label; });
      const limit = (text.match(/(\d{2,5})\s*자\s*(이내|이하|까지)/) || [])[1];
      const required = !!(el.required || el.getAttribute('aria-required') === 'true' || /\*|필수/.test(text.slice(0, 60)) || /\*\s*$|필수/.test(leadText));
      // Digits left out: counters like "0/500자" change as the box is filled.
      const base = (el.name || el.id || '') + '|' + text.replace(/\d+/g, '').slice(0, 60);
      seen[base] = (seen[base] || 0) + 1;
      const hint = choice(el) || kind === 'select' ? null : clean(el.getAttribute('placeholder') || value || '').slice(0, 600) || null;
      return {
        key: base + '#' + seen[base], kind, label: text, required,
        max: el.maxLength > 0 ? el.maxLength : limit ? +limit : null,
        options, hint, els: g.els,
      };
    });
  }

  function setText(el, v) {
    el.focus();
    if (el.isContentEditable) {
      el.innerText = v;
    } else {
      const proto = el.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
      Object.getOwnPropertyDescriptor(proto, 'value').set.call(el, v);
    }
    el.dispatchEvent(new Event('input', { bubbles: true }));
    // Some sites work out totals (수수료, 예상 수령 금액) on key events.
    el.dispatchEvent(new KeyboardEvent('keyup', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
    el.blur();
  }
  const press = el => { (vis(el) ? el : labelEl(el) || el).click(); };
  const mark = el => { const t = vis(el) ? el : labelEl(el); if (t) { t.style.outline = '2px solid #22c55e'; t.style.outlineOffset = '1px'; } };

  function fill(c, v) {
    const el = c.els[0];
    const pick = m => m.value === v || optLabel(m) === v;
    switch (c.kind) {
      case 'radio': {
        const m = c.els.find(pick);
        if (!m) return false;
        if (!m.checked) press(m);
        mark(m);
        return true;
      }
      case 'checkbox': {
        const want = v === 'true';
        if (el.checked !== want) press(el);
        mark(el);
        return true;
      }
      case 'checkboxes': {
        const wanted = v.split('\n').map(clean);
        for (const m of c.els) {
          const want = wanted.includes(m.value) || wanted.includes(optLabel(m));
          if (m.checked !== want) press(m);
          if (want) mark(m);
        }
        return true;
      }
      case 'select': {
        const o = [...el.options].find(o => o.value === v || clean(o.text) === v);
        if (!o) return false;
        Object.getOwnPropertyDescriptor(HTMLSelectElement.prototype, 'value').set.call(el, o.value);
        el.dispatchEvent(new Event('input', { bubbles: true }));
        el.dispatchEvent(new Event('change', { bubbles: true }));
        mark(el);
        return true;
      }
      default: {
        let text = c.kind === 'number' ? v.replace(/[^\d.]/g, '') : v;
        if (c.max && text.length > c.max) text = text.slice(0, c.max);
        setText(el, text);
        mark(el);
        return true;
      }
    }
  }

  const out = o => JSON.stringify(o);
  const root = rootOf();
  const page = () => ({ success: test(cfg.success, body()), applied: test(cfg.applied, body()), form: !!rootOf(), messages: messages() });

  switch (cfg.action) {
    case 'read': {
      const applied = test(cfg.applied, body());
      if (!root) {
        if ([...document.querySelectorAll('input[type=password]')].some(vis)) return out({ s: 'login' });
        if (cfg.open && args.opened < 2) {
          const b = buttons(cfg.open)[0];
          if (b) { b.click(); return out({ s: 'opened' }); }
        }
        return out({ s: 'none', applied, text: body().slice(0, 300) });
      }
      const controls = collect(root).map(c => { const { els, ...rest } = c; return rest; });
      return out({ s: 'form', applied, controls });
    }
    case 'fill': {
      // A new attempt: messages from an earlier one no longer count.
      if (window.__solrenorDialogs) window.__solrenorDialogs.length = 0;
      try { sessionStorage.removeItem('solrenor.dialogs'); } catch (e) {}
      if (!root) return out({ s: 'none', ...page() });
      let list = collect(root);
      const filled = [], notFound = [];
      for (const a of args.answers) {
        let c = list.find(x => x.key === a.key);
        // A box that shows up once an earlier choice is made (e.g. 포트폴리오 없음 → 설명 칸).
        if (!c) { list = collect(rootOf() || root); c = list.find(x => x.key === a.key); }
        if (c && fill(c, a.value)) filled.push(a.key); else notFound.push(a.key);
      }
      return out({ s: 'filled', filled, notFound });
    }
    case 'press': {
      keepDialogs();
      const pattern = cfg.submit[args.step];
      // A dialog the site just opened first, then the form, then anywhere on the page.
      const scopes = [...openDialogs(), root, document].filter(Boolean);
      for (const scope of scopes) {
        const b = buttons(pattern, scope)[0];
        if (b) { b.click(); return out({ s: 'clicked', button: textOf(b) }); }
      }
      return out({ s: 'none', ...page() });
    }
    case 'check':
      return out({ s: 'check', ...page() });
    case 'withdraw': {
      keepDialogs();
      const id = String(args.id);
      const title = clean(args.title).slice(0, 20);
      const links = [...document.querySelectorAll('a')].filter(a => {
        const href = a.getAttribute('href') || '';
        return new RegExp('[/=]' + id + '(\\b|/|$)').test(href) || (title.length > 5 && clean(a.innerText).includes(title));
      });
      // The row ends below the box that holds another project's link (the same address but for its numbers): that box is the list.
      const shape = a => (a.getAttribute('href') || '').replace(/\d+/g, '0');
      const others = [...document.querySelectorAll('a')].filter(a => !links.includes(a) && /\d/.test(a.getAttribute('href') || '') && links.some(l => shape(l) === shape(a)));
      for (const link of links) {
        let p = link;
        for (let i = 0; i < 10 && p && !others.some(o => p.contains(o)); i++, p = p.parentElement) {
          const b = buttons(cfg.withdraw, p)[0];
          if (b && !args.press) return out({ s: 'listed', button: textOf(b) });
          if (b) { b.click(); return out({ s: 'clicked', button: textOf(b) }); }
        }
      }
      // applied: the project is still on the list (without a withdraw button next to it).
      return out({ s: 'none', applied: links.length > 0, messages: messages() });
    }
    case 'withdraw-confirm': {
      keepDialogs();
      for (const d of openDialogs()) {
        const b = buttons('^(확인|예|네|취소하기|지원 ?(취소|철회)(하기)?|철회(하기)?)$', d)[0];
        if (b) { b.click(); return out({ s: 'clicked', button: textOf(b) }); }
      }
      return out({ s: 'none', messages: messages() });
    }
  }
  return out({ s: 'none' });
})()
""";

    /// <summary>The script that reads the site's form and, if a dialog holds it, opens the dialog.</summary>
    public static string Read(ApplySite site, int opened) =>
        Build(site, "read", new { opened });

    /// <summary>The script that types the site's answers into the form they were read from.</summary>
    public static string Fill(ApplySite site, IEnumerable<ApplyAnswer> answers) =>
        Build(site, "fill", new
        {
            answers = answers
                .Where(a => !a.IsEmpty)
                .Select(a => new { key = a.Control.Key, kind = a.Control.Kind, value = a.Value.Trim() })
        });

    /// <summary>The script that clicks the site's button number Step (0 the first, 1 the next, …).</summary>
    public static string Press(ApplySite site, int step) =>
        Build(site, "press", new { step });

    /// <summary>The script that reads a page as it is — the site's confirmation text, already-applied sign, and forms.</summary>
    public static string Check(ApplySite site) => Build(site, "check", new { });

    /// <summary>
    /// The script that clicks the site's withdraw button next to the project (a confirmation box it opens is clicked by ConfirmWithdraw).
    /// press = false and nothing is clicked: the button found is only reported (listed).
    /// </summary>
    public static string Withdraw(ApplySite site, ProjectRecord project, bool press) =>
        Build(site, "withdraw", new { id = project.ExternalId, title = project.Title, press });

    /// <summary>The script that clicks a confirmation box the site's withdraw opened (by the common confirm labels).</summary>
    public static string ConfirmWithdraw(ApplySite site) => Build(site, "withdraw-confirm", new { });

    /// <summary>
    /// Every script is the same template with one config object. action picks the branch and args
    /// carries its inputs: opened for read, answers for fill, step for press, and id, title and
    /// press for withdraw.
    /// </summary>
    private static string Build(ApplySite site, string action, object? args)
    {
        // These keys must match the names the template reads. success and applied are regexes
        // tested against the page's whole visible text, so a null pattern never matches. submit is
        // indexed by the press step, so Press needs a step below SubmitButtons.Count. On read,
        // open is clicked only while args.opened is below 2, so after two opens a page with no
        // form reads as none. All patterns run as JavaScript regexes in the page, against button
        // text with whitespace collapsed to single spaces.
        var cfg = new JsonObject
        {
            ["action"] = action,
            ["anchor"] = site.Anchor,
            ["open"] = site.OpenButton,
            ["submit"] = new JsonArray(site.SubmitButtons.Select(b => (JsonNode?)b).ToArray()),
            ["success"] = site.SuccessText,
            ["applied"] = site.AppliedText,
            ["withdraw"] = site.WithdrawButton,
            ["args"] = JsonSerializer.SerializeToNode(args)
        };
        // The template holds __CFG__ once, at "const cfg = __CFG__;". The JSON text is a valid
        // JavaScript literal, and quotes and line breaks in answers or patterns arrive as string
        // content.
        return Template.Replace("__CFG__", cfg.ToJsonString());
    }

    /// <summary>Turns the JSON the script returns into a FormRead; null for no result (the page did not run the script).</summary>
    public static FormRead? ParseRead(string raw)
    {
        // Null covers a blank result, malformed JSON and a root that is not an object.
        if (Parse(raw) is not { } root) return null;
        var controls = new List<ApplyControl>();
        // Controls come back only in the "form" state. Every other state yields an empty list.
        if (root.TryGetProperty("controls", out var list))
            foreach (var c in list.EnumerateArray())
            {
                // options stays null unless it is a non-empty array. Fits then rejects every value
                // for a radio or select control without options.
                List<ApplyOption>? options = null;
                if (c.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                    options = opts.EnumerateArray().Select(x => new ApplyOption(Str(x, "value") ?? "", Str(x, "label") ?? "")).ToList();
                // The key is what fill later looks up. The script builds it from name or id, plus
                // the first 60 characters of the label with digits removed, plus "#n" for repeats.
                // A second read of the same form gives the same keys when labels differ only in
                // counters like "120/500자". Missing fields default to key "", kind "text" and
                // label "".
                controls.Add(new ApplyControl(
                    Str(c, "key") ?? "", Str(c, "kind") ?? "text", Str(c, "label") ?? "",
                    c.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.True,
                    c.TryGetProperty("max", out var mx) && mx.ValueKind == JsonValueKind.Number ? mx.GetInt32() : null,
                    options is { Count: > 0 } ? options : null,
                    Str(c, "hint")));
            }

        // A result without a state string reads as "none".
        return new FormRead(Str(root, "s") ?? "none", controls, Bool(root, "applied"), Str(root, "text"));
    }

    /// <summary>Turns the JSON the other scripts return into a PageResult; null for no result (the page did not run the script).</summary>
    public static PageResult? ParsePage(string raw)
    {
        // The same null rule as ParseRead applies. Missing lists become empty, and missing flags
        // become false.
        return Parse(raw) is not { } root ? null
            : new PageResult(Str(root, "s") ?? "none", Str(root, "button"), Bool(root, "success"),
                Bool(root, "applied"), Bool(root, "form"), Strings(root, "messages"), Strings(root, "filled"), Strings(root, "notFound"));
    }

    // The script returns a JSON text; it may come back wrapped once more as a JSON string holding that text.
    private static JsonElement? Parse(string raw)
    {
        // Blank output means the page returned nothing, for example when the script did not run.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Output that starts with a quote is a JSON string holding the JSON text, and it is
            // unwrapped once. An unterminated string throws JsonException, which is caught below.
            if (raw.StartsWith('"')) raw = JsonSerializer.Deserialize<string>(raw)!;
            using var doc = JsonDocument.Parse(raw);
            // Clone is needed because the root element belongs to doc, which is disposed when this
            // block ends.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            // Malformed output is treated the same as no output.
            return null;
        }
    }

    /// <summary>
    /// A property of any other type, such as a number, reads as null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Only a JSON true counts. A missing property, false, or the string "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string entries are skipped. A missing property or a non-array gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) return [];
        return [.. list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)];
    }
}
