/*
 * Loads a small page with the bootstrap script in headless Chromium and reads back what the check
 * code returned, then asserts on posted find messages or on an undone translation.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

/// <summary>
/// The script every tab installs, run in headless Chromium, the engine WebView2 is built on. Each
/// case loads a small page with the script, calls window.__wamdah as BrowserTab does, and reads
/// back what the page posts to the tab or shows.
/// </summary>
public class PageScriptsTests
{
    private static JsonElement RunInPage(string body, string check)
    {
        var dir = Directory.CreateTempSubdirectory("wamdah-page-");
        try
        {
            var page = Path.Combine(dir.FullName, "page.html");
            // The $$ raw string keeps single braces literal for JavaScript and interpolates only
            // double-braced values. The first script replaces chrome.webview.postMessage with one
            // that parses each message into posted and runs before Bootstrap; the last runs check
            // once the body exists and writes its JSON into the pre.
            File.WriteAllText(page, $$"""
                <!doctype html><html lang="en"><head><meta charset="utf-8"><script>
                const posted = [];
                window.chrome = window.chrome || {};
                window.chrome.webview = { postMessage: m => posted.push(JSON.parse(m)) };
                </script><script>{{PageScripts.Bootstrap}}</script></head>
                <body>{{body}}<pre id="out"></pre><script>
                document.getElementById('out').textContent = JSON.stringify((() => { {{check}} })());
                </script></body></html>
                """);
            // Needs chromium on the PATH; --dump-dom prints the DOM once the scripts ran, and the
            // profile sits in the temporary folder so the finally block deletes it too.
            var start = new ProcessStartInfo("chromium") { RedirectStandardOutput = true };
            foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--user-data-dir=" + Path.Combine(dir.FullName, "profile"), "--dump-dom", new Uri(page).AbsoluteUri })
                start.ArgumentList.Add(arg);
            using var chromium = Process.Start(start)!;
            // Output is read to the end before WaitForExit so a full pipe cannot stall the
            // browser.
            var dom = chromium.StandardOutput.ReadToEnd();
            chromium.WaitForExit();
            var result = Regex.Match(dom, "<pre id=\"out\">(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value;
            // The dumped DOM escapes characters such as & and <, so the text is decoded before
            // parsing as JSON.
            return JsonDocument.Parse(WebUtility.HtmlDecode(result)).RootElement;
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public void Find_counts_only_text_that_is_shown()
    {
        // The first item sits in a collapsed menu: its own display is not none, its ancestor's is.
        var found = RunInPage("""<div style="display:none"><ul><li>apple</li></ul></div><p>Apple pie</p>""",
            "__wamdah.find('apple', false); return posted.filter(m => m.t === 'find').pop();");

        Assert.Equal(1, found.GetProperty("index").GetInt32());
        // Only the visible Apple pie counts, so this search matched regardless of case, and index
        // 1 is that one match.
        Assert.Equal(1, found.GetProperty("total").GetInt32());
    }

    [Fact]
    public void Restoring_a_page_translated_to_Arabic_brings_back_its_text_and_direction()
    {
        var page = RunInPage("<p>Hello world</p>", """
            __wamdah.applyTranslation(__wamdah.collectText().map(() => 'مرحبا بالعالم'));
            __wamdah.setPageDirection(true);
            const translated = [document.querySelector('p').textContent, document.documentElement.getAttribute('dir')];
            __wamdah.restoreOriginal();
            return { translated, restored: [document.querySelector('p').textContent, document.documentElement.getAttribute('dir')] };
            """);

        Assert.Equal("""["مرحبا بالعالم","rtl"]""", page.GetProperty("translated").GetRawText());
        Assert.Equal("""["Hello world",null]""", page.GetProperty("restored").GetRawText());
    }
}
