/*
 * Translates strings through Microsoft Azure Translator or, by default, through key-less public
 * endpoints, and returns results in input order. TranslateAsync wraps one string into
 * TranslateBatchAsync. That method uses Azure only when the provider setting is Azure and an API
 * key is present, and any Azure exception sends the whole batch down the free path. The free path
 * makes one GET per string: first Google's gtx endpoint, then MyMemory, and failing both it keeps
 * the original text. All requests share one static HttpClient.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Wamdah.Services;

/// <summary>
/// Translation. Default provider is a free, key-less translator (Google's public
/// endpoint with MyMemory fallback). A Microsoft Azure Translator key can be
/// configured in Settings instead.
/// </summary>
public sealed class TranslationService
{
    /// <summary>
    /// One client serves every instance. The five-minute pooled connection lifetime recycles
    /// connections so they pick up DNS changes, and each request is capped at 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = TimeSpan.FromSeconds(20) };

    private readonly SettingsService _settings;

    /// <summary>
    /// The first entry, "auto", only makes sense as a source language, so Targets skips it.
    /// </summary>
    public static readonly LanguageOption[] Languages =
    {
        new("auto", "Detect language", "اكتشاف اللغة"),
        new("ar", "Arabic", "العربية"),
        new("en", "English", "الإنجليزية"),
        new("fr", "French", "الفرنسية"),
        new("es", "Spanish", "الإسبانية"),
        new("de", "German", "الألمانية"),
        new("it", "Italian", "الإيطالية"),
        new("pt", "Portuguese", "البرتغالية"),
        new("ru", "Russian", "الروسية"),
        new("tr", "Turkish", "التركية"),
        new("fa", "Persian", "الفارسية"),
        new("ur", "Urdu", "الأردية"),
        new("hi", "Hindi", "الهندية"),
        new("bn", "Bengali", "البنغالية"),
        new("id", "Indonesian", "الإندونيسية"),
        new("ms", "Malay", "الماليزية"),
        new("zh-CN", "Chinese (Simplified)", "الصينية المبسطة"),
        new("zh-TW", "Chinese (Traditional)", "الصينية التقليدية"),
        new("ja", "Japanese", "اليابانية"),
        new("ko", "Korean", "الكورية"),
        new("nl", "Dutch", "الهولندية"),
        new("sv", "Swedish", "السويدية"),
        new("pl", "Polish", "البولندية"),
        new("uk", "Ukrainian", "الأوكرانية"),
        new("he", "Hebrew", "العبرية"),
        new("el", "Greek", "اليونانية"),
        new("th", "Thai", "التايلاندية"),
        new("vi", "Vietnamese", "الفيتنامية"),
        new("sw", "Swahili", "السواحيلية"),
        new("ha", "Hausa", "الهوسا"),
    };

    public static IEnumerable<LanguageOption> Targets => Languages.Skip(1);

    public TranslationService(SettingsService settings)
    {
        _settings = settings;
        // Http is static, so this check stops each later instance from appending another
        // User-Agent value.
        if (!Http.DefaultRequestHeaders.UserAgent.Any())
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("Wamdah/1.0");
    }

    /// <summary>Translate a single string.</summary>
    public async Task<string> TranslateAsync(string text, string target, string source = "auto")
    {
        // Blank input returns an empty string, not the input itself, and sends no request.
        if (string.IsNullOrWhiteSpace(text)) return "";
        var r = await TranslateBatchAsync(new[] { text }, target, source);
        return r.Length > 0 ? r[0] : "";
    }

    /// <summary>Translate many strings, preserving order.</summary>
    public async Task<string[]> TranslateBatchAsync(string[] texts, string target, string source = "auto")
    {
        if (texts.Length == 0) return Array.Empty<string>();

        // The provider name is compared case-insensitively, but Azure also needs a non-blank key.
        // If any chunk fails, the partial Azure results are discarded and every string is
        // translated again through FreeAsync.
        if (_settings.TranslateProvider.Equals("Azure", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(_settings.TranslateApiKey))
        {
            try { return await AzureAsync(texts, target, source); }
            catch (Exception ex) { Log.Error("Azure translate failed, falling back", ex); }
        }
        return await FreeAsync(texts, target, source);
    }

    // ---------------- Free provider (Google gtx + MyMemory fallback) --------
    private static async Task<string[]> FreeAsync(string[] texts, string target, string source)
    {
        var output = new string[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            var t = texts[i];
            // Blank entries, including null, are copied through unchanged without a request.
            if (string.IsNullOrWhiteSpace(t)) { output[i] = t; continue; }

            try
            {
                var url = "https://translate.googleapis.com/translate_a/single?client=gtx" +
                          "&sl=" + Uri.EscapeDataString(source) +
                          "&tl=" + Uri.EscapeDataString(target) +
                          "&dt=t&q=" + Uri.EscapeDataString(t);
                var json = await Http.GetStringAsync(url);
                output[i] = ParseGtx(json, t);
            }
            catch (Exception ex)
            {
                Log.Error("Free translate", ex);
                // This is the fallback chain. A Google failure is logged and MyMemory is tried
                // next; if that also throws, the original text is kept and nothing further is
                // logged.
                try { output[i] = await MyMemoryAsync(t, target, source); }
                catch { output[i] = t; }
            }

            // Only larger batches are throttled. A batch of 20 strings waits 60 ms after each one,
            // about 1.2 s in total, while 8 or fewer go back to back.
            if (texts.Length > 8) await Task.Delay(60);
        }
        return output;
    }

    /// <summary>
    /// The reply's first element is an array of segments, and each segment's first element is a
    /// translated piece. The pieces are concatenated; for example, segments starting "Hola " and
    /// "mundo" give "Hola mundo". Malformed JSON or an empty result returns the fallback text.
    /// </summary>
    private static string ParseGtx(string json, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var segments = doc.RootElement[0];
            var sb = new StringBuilder();
            foreach (var seg in segments.EnumerateArray())
            {
                if (seg.ValueKind == JsonValueKind.Array && seg.GetArrayLength() > 0)
                {
                    var part = seg[0];
                    if (part.ValueKind == JsonValueKind.String) sb.Append(part.GetString());
                }
            }
            var result = sb.ToString();
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }
        catch { return fallback; }
    }

    private static async Task<string> MyMemoryAsync(string text, string target, string source)
    {
        // The language pair needs an explicit source, so auto detection is replaced with English
        // here.
        var src = source == "auto" ? "en" : source;
        var url = $"https://api.mymemory.translated.net/get" +
                  $"?q={Uri.EscapeDataString(text)}&langpair={src}|{target}";
        var json = await Http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        // A missing responseData or translatedText field, or a null value, yields the untranslated
        // text.
        if (doc.RootElement.TryGetProperty("responseData", out var data) &&
            data.TryGetProperty("translatedText", out var txt))
            return txt.GetString() ?? text;
        return text;
    }

    // ---------------- Azure Microsoft Translator (v3) -----------------------
    private async Task<string[]> AzureAsync(string[] texts, string target, string source)
    {
        // Each chunk of at most 90 strings is sent as one POST. For example, 200 strings go as 90,
        // 90 and 20, and the results are appended in that order.
        var results = new List<string>(texts.Length);
        foreach (var chunk in Chunk(texts, 90))
        {
            var endpoint = "https://api.cognitive.microsofttranslator.com/translate?api-version=3.0&to=" + target;
            if (source != "auto") endpoint += "&from=" + source;

            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Add("Ocp-Apim-Subscription-Key", _settings.TranslateApiKey);
            if (!string.IsNullOrWhiteSpace(_settings.TranslateRegion))
                req.Headers.Add("Ocp-Apim-Subscription-Region", _settings.TranslateRegion);

            var body = chunk.Select(t => new { Text = t }).ToArray();
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var resp = await Http.SendAsync(req);
            // A non-success status throws here, and TranslateBatchAsync catches it and falls back
            // to the free provider.
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(json);
            int i = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Response items are matched to inputs by position. A null translation falls back
                // to the chunk's input at the same index.
                var translated = el.GetProperty("translations")[0].GetProperty("text").GetString();
                results.Add(translated ?? chunk[i]);
                i++;
            }
        }
        return results.ToArray();
    }

    /// <summary>
    /// Yields consecutive slices lazily. The last slice may be shorter, and an empty source yields
    /// none.
    /// </summary>
    private static IEnumerable<string[]> Chunk(string[] source, int size)
    {
        for (int i = 0; i < source.Length; i += size)
            yield return source.Skip(i).Take(size).ToArray();
    }
}
