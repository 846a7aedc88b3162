/*
 * Holds two constant strings: a JavaScript bootstrap and a standalone blocked-request HTML page.
 * The script returns early if window.__wamdah exists, then publishes find, zoom, autofill and
 * translation functions there and reports back as JSON over the WebView2 postMessage channel. Find
 * messages carry a 1-based index and a total, with total -1 when the CSS Custom Highlight API is
 * missing. If a visible password field exists once the DOM is ready, it sends pw.query, then sends
 * pw.capture after a submit, a button click or Enter, skipping repeats. collectText must run
 * before applyTranslation, which matches list entries to its up-to-1200 recorded text nodes by
 * index.
 */
namespace Wamdah.Services;

/// <summary>
/// JavaScript injected into every page and the small inline assets used by
/// internal pages. Kept out of the service classes so the native logic stays
/// readable.
/// </summary>
public static class PageScripts
{
    /// <summary>
    /// Installs window.__wamdah — find in page, zoom, login autofill, and
    /// translation application. Idempotent, so it is safe on every navigation.
    /// </summary>
    public const string Bootstrap =
    """
    (function () {
      if (window.__wamdah) return;

      const post = (msg) => {
        try { window.chrome.webview.postMessage(JSON.stringify(msg)); } catch (e) { }
      };

      // ------------------------------------------------------------- find in page
      const find = {
        ranges: [],
        index: -1,
        styled: false,
        ensureStyle() {
          if (this.styled) return;
          const s = document.createElement('style');
          s.textContent =
            '::highlight(wamdah-find){background:#ffd54f;color:#000}' +
            '::highlight(wamdah-find-active){background:#ff7a18;color:#fff}';
          (document.head || document.documentElement).appendChild(s);
          this.styled = true;
        },
        textNodes() {
          const out = [];
          const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT, {
            acceptNode(n) {
              if (!n.nodeValue || !n.nodeValue.trim()) return NodeFilter.FILTER_REJECT;
              const p = n.parentElement;
              if (!p) return NodeFilter.FILTER_REJECT;
              const tag = p.tagName;
              if (tag === 'SCRIPT' || tag === 'STYLE' || tag === 'NOSCRIPT' || tag === 'TEXTAREA') return NodeFilter.FILTER_REJECT;
              const st = window.getComputedStyle(p);
              // An element inside a display:none ancestor keeps its own display but has no boxes.
              if (st && (st.display === 'none' || st.visibility === 'hidden') || !p.getClientRects().length) return NodeFilter.FILTER_REJECT;
              return NodeFilter.FILTER_ACCEPT;
            }
          });
          let n;
          while ((n = walker.nextNode())) out.push(n);
          return out;
        },
        clear() {
          this.ranges = [];
          this.index = -1;
          if (window.CSS && CSS.highlights) {
            CSS.highlights.delete('wamdah-find');
            CSS.highlights.delete('wamdah-find-active');
          }
          post({ t: 'find', index: 0, total: 0 });
        },
        search(query, matchCase) {
          this.clear();
          if (!query) return;
          if (!window.CSS || !CSS.highlights || !window.Highlight) { post({ t: 'find', index: 0, total: -1 }); return; }
          this.ensureStyle();

          // Characters whose lowercase form is longer (such as the dotted capital I) stay as they
          // are, so offsets in the folded text are offsets in the node.
          const fold = (t) => matchCase ? t : t.replace(/./gsu, c => { const l = c.toLowerCase(); return l.length === c.length ? l : c; });
          const needle = fold(query);
          for (const node of this.textNodes()) {
            const hay = fold(node.nodeValue);
            let from = 0, at;
            while ((at = hay.indexOf(needle, from)) !== -1) {
              const r = document.createRange();
              r.setStart(node, at);
              r.setEnd(node, at + needle.length);
              this.ranges.push(r);
              from = at + needle.length;
              if (this.ranges.length > 5000) break;
            }
            if (this.ranges.length > 5000) break;
          }

          if (!this.ranges.length) { post({ t: 'find', index: 0, total: 0 }); return; }
          CSS.highlights.set('wamdah-find', new Highlight(...this.ranges));
          this.go(0);
        },
        go(i) {
          if (!this.ranges.length) return;
          this.index = ((i % this.ranges.length) + this.ranges.length) % this.ranges.length;
          const active = this.ranges[this.index];
          CSS.highlights.set('wamdah-find-active', new Highlight(active));
          try {
            const rect = active.getBoundingClientRect();
            if (rect.top < 60 || rect.bottom > innerHeight - 60)
              scrollTo({ top: scrollY + rect.top - innerHeight / 3, behavior: 'smooth' });
          } catch (e) { }
          post({ t: 'find', index: this.index + 1, total: this.ranges.length });
        },
        next() { this.go(this.index + 1); },
        prev() { this.go(this.index - 1); }
      };

      // ---------------------------------------------------------------- page zoom
      function setZoom(factor) {
        const root = document.documentElement;
        if (!root) return;
        if (factor === 1) root.style.removeProperty('zoom');
        else root.style.setProperty('zoom', String(factor));
      }

      // ------------------------------------------------------------ login autofill
      function originOf() { return location.origin || (location.protocol + '//' + location.host); }

      function passwordFields() {
        return Array.from(document.querySelectorAll('input[type=password]'))
          .filter(el => el.offsetParent !== null || el.getClientRects().length);
      }

      function userFieldFor(pw) {
        const form = pw.form || document;
        const candidates = Array.from(form.querySelectorAll('input'))
          .filter(el => ['text', 'email', 'tel', ''].includes((el.type || '').toLowerCase()));
        if (!candidates.length) return null;
        const before = candidates.filter(el => el.compareDocumentPosition(pw) & Node.DOCUMENT_POSITION_FOLLOWING);
        return before.length ? before[before.length - 1] : candidates[0];
      }

      function fillLogin(user, pass) {
        const pws = passwordFields();
        if (!pws.length) return false;
        const pw = pws[0];
        const uf = userFieldFor(pw);
        const set = (el, v) => {
          if (!el) return;
          const proto = Object.getPrototypeOf(el);
          const desc = Object.getOwnPropertyDescriptor(proto, 'value');
          if (desc && desc.set) desc.set.call(el, v); else el.value = v;
          el.dispatchEvent(new Event('input', { bubbles: true }));
          el.dispatchEvent(new Event('change', { bubbles: true }));
        };
        set(uf, user);
        set(pw, pass);
        return true;
      }

      let lastCapture = '';
      function capture() {
        const pws = passwordFields();
        if (!pws.length) return;
        const pw = pws[0];
        if (!pw.value) return;
        const uf = userFieldFor(pw);
        const payload = { t: 'pw.capture', origin: originOf(), user: uf ? uf.value : '', pass: pw.value };
        const sig = payload.origin + '|' + payload.user + '|' + payload.pass;
        if (sig === lastCapture) return;
        lastCapture = sig;
        post(payload);
      }

      function watchLogin() {
        if (!passwordFields().length) return;
        post({ t: 'pw.query', origin: originOf() });
        document.addEventListener('submit', capture, true);
        document.addEventListener('click', (e) => {
          const el = e.target;
          if (!el || !el.closest) return;
          if (el.closest('button, input[type=submit], [role=button]')) setTimeout(capture, 0);
        }, true);
        document.addEventListener('keydown', (e) => { if (e.key === 'Enter') setTimeout(capture, 0); }, true);
      }

      // ------------------------------------------------------------- translation
      const tr = { nodes: [], originals: [], applied: false };

      function collectText() {
        tr.nodes = [];
        tr.originals = [];
        const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT, {
          acceptNode(n) {
            const v = n.nodeValue;
            if (!v || v.trim().length < 2) return NodeFilter.FILTER_REJECT;
            const p = n.parentElement;
            if (!p) return NodeFilter.FILTER_REJECT;
            const tag = p.tagName;
            if (['SCRIPT', 'STYLE', 'NOSCRIPT', 'CODE', 'PRE', 'TEXTAREA'].includes(tag)) return NodeFilter.FILTER_REJECT;
            if (p.isContentEditable) return NodeFilter.FILTER_REJECT;
            return NodeFilter.FILTER_ACCEPT;
          }
        });
        let n;
        while ((n = walker.nextNode())) {
          tr.nodes.push(n);
          tr.originals.push(n.nodeValue);
          if (tr.nodes.length >= 1200) break;
        }
        return tr.originals;
      }

      function applyTranslation(list) {
        if (!Array.isArray(list)) return;
        for (let i = 0; i < list.length && i < tr.nodes.length; i++) {
          if (typeof list[i] === 'string' && list[i]) tr.nodes[i].nodeValue = list[i];
        }
        tr.applied = true;
      }

      function restoreOriginal() {
        for (let i = 0; i < tr.nodes.length; i++) tr.nodes[i].nodeValue = tr.originals[i];
        tr.applied = false;
        // The page's own direction comes back with its text; null means it had no dir attribute.
        if (tr.dir === undefined) return;
        if (tr.dir === null) document.documentElement.removeAttribute('dir');
        else document.documentElement.setAttribute('dir', tr.dir);
        tr.dir = undefined;
      }

      function setPageDirection(rtl) {
        const root = document.documentElement;
        // The first call keeps the page's own direction for restoreOriginal.
        if (root && tr.dir === undefined) tr.dir = root.getAttribute('dir');
        if (root) root.setAttribute('dir', rtl ? 'rtl' : 'ltr');
      }

      function getSelectionText() {
        const s = window.getSelection();
        return s ? String(s) : '';
      }

      window.__wamdah = {
        find: (q, mc) => find.search(q, !!mc),
        findNext: () => find.next(),
        findPrev: () => find.prev(),
        findClear: () => find.clear(),
        setZoom,
        fillLogin,
        collectText,
        applyTranslation,
        restoreOriginal,
        setPageDirection,
        getSelectionText,
        isTranslated: () => tr.applied
      };

      if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', watchLogin, { once: true });
      else
        watchLogin();
    })();
    """;

    /// <summary>
    /// A complete HTML document with inline styles and no scripts or linked files, so it needs
    /// nothing else to render. Flexbox on a body of full viewport height centers a single card of
    /// at most 420px. Because this is a raw string literal, the indentation before the closing
    /// quotes is removed from every line, so the HTML starts at column zero; the same rule trims
    /// the Bootstrap script above.
    /// </summary>
    public const string BlockedPageHtml =
    """
    <!doctype html><html><head><meta charset="utf-8">
    <style>
     body{font-family:'Segoe UI',system-ui,sans-serif;background:#141118;color:#e8e6ea;
          display:flex;align-items:center;justify-content:center;height:100vh;margin:0}
     .card{max-width:420px;text-align:center;padding:32px}
     h1{font-size:20px;margin:0 0 8px}
     p{opacity:.75;line-height:1.6;margin:0}
    </style></head>
    <body><div class="card"><h1>Blocked</h1>
    <p>Wamdah blocked this request because the domain is on your tracker and ad blocklist.</p>
    </div></body></html>
    """;
}
