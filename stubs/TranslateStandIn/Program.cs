/*
 * Stand-in for the three outside translation services that TranslationService calls: the free
 * endpoint (translate.googleapis.com/translate_a/single), its fallback
 * (api.mymemory.translated.net/get) and Azure Translator v3
 * (api.cognitive.microsofttranslator.com/translate). None can be reached here and machine
 * translation is beyond any package, so this is a plain replacement, reached without changing
 * TranslationService: a proxy on 127.0.0.1 that accepts CONNECT for those hosts, terminates TLS
 * with a leaf certificate signed by its own CA, and answers each request shape in that service's
 * own JSON form. Clients trust the CA through SSL_CERT_FILE and reach the proxy through
 * HTTPS_PROXY (tests/run.sh sets both).
 *
 * Translation is word by word from a small word list of five languages (en, fr, es, de, ar),
 * computed from each request's text and languages; words it does not know pass through. A
 * language outside the list is refused as the services refuse it: the free endpoint with 400,
 * MyMemory with 403, Azure with 400 and its error JSON. Azure also refuses a request whose
 * subscription key is not the one in TRANSLATOR_STANDIN_KEY (401) and one of over 100 texts.
 *
 * Usage: TranslateStandIn DIR — writes DIR/ca.pem, then DIR/port once it listens.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Wamdah.Stubs;

public static class Program
{
    private const string Free = "translate.googleapis.com";
    private const string MyMemory = "api.mymemory.translated.net";
    private const string Azure = "api.cognitive.microsofttranslator.com";
    private const int AzureMaxTexts = 100;

    private static readonly string[] Codes = { "en", "fr", "es", "de", "ar" };

    // One row a word, one column a language in the order of Codes.
    private static readonly string[][] Words =
    {
        new[] { "hello", "bonjour", "hola", "hallo", "مرحبا" },
        new[] { "world", "monde", "mundo", "welt", "العالم" },
        new[] { "good", "bon", "bueno", "gut", "جيد" },
        new[] { "morning", "matin", "mañana", "morgen", "صباح" },
        new[] { "thanks", "merci", "gracias", "danke", "شكرا" },
        new[] { "book", "livre", "libro", "buch", "كتاب" },
        new[] { "house", "maison", "casa", "haus", "بيت" },
        new[] { "water", "eau", "agua", "wasser", "ماء" },
        new[] { "cat", "chat", "gato", "katze", "قطة" },
        new[] { "dog", "chien", "perro", "hund", "كلب" },
        new[] { "friend", "ami", "amigo", "freund", "صديق" },
        new[] { "yes", "oui", "sí", "ja", "نعم" },
    };

    public static async Task Main(string[] args)
    {
        var dir = args.Length > 0 ? args[0] : ".";
        var key = Environment.GetEnvironmentVariable("TRANSLATOR_STANDIN_KEY") ?? "";
        var (ca, leaf) = Certificates();
        File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem());

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(Path.Combine(dir, "port"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client, leaf, key));
        }
    }

    /// <summary>A CA made for this run and a leaf for the three hosts signed by it.</summary>
    private static (X509Certificate2 Ca, X509Certificate2 Leaf) Certificates()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Wamdah translation stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(7));

        using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var leafRequest = new CertificateRequest("CN=" + Free, leafKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in new[] { Free, MyMemory, Azure }) names.AddDnsName(host);
        leafRequest.CertificateExtensions.Add(names.Build());
        leafRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        leafRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        leafRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var signed = leafRequest.Create(ca, now.AddDays(-1), now.AddDays(6), RandomNumberGenerator.GetBytes(8));
        // Round-tripped through PKCS#12 so that SslStream can use the private key on every OS.
        var leaf = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(leafKey).Export(X509ContentType.Pkcs12), null);
        return (ca, leaf);
    }

    private static async Task Serve(TcpClient client, X509Certificate2 leaf, string key)
    {
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            var (line, _) = await ReadHead(stream);
            var parts = line.Split(' ');
            var host = parts.Length > 1 ? parts[1].Split(':')[0] : "";
            if (parts[0] != "CONNECT" || host is not (Free or MyMemory or Azure))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));

            using var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = leaf,
                ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 },
            });
            // Requests on one tunnel are answered in turn until the client closes it.
            while (true)
            {
                var (request, headers) = await ReadHead(tls);
                if (request.Length == 0) return;
                var body = headers.TryGetValue("content-length", out var length) ? await ReadBody(tls, int.Parse(length)) : "";
                var target = request.Split(' ')[1];
                var (status, json) = Answer(host, request.Split(' ')[0], new Uri("https://" + host + target), headers, body, key);
                var bytes = Encoding.UTF8.GetBytes(json);
                await tls.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                    $"Content-Length: {bytes.Length}\r\n\r\n"));
                await tls.WriteAsync(bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or ObjectDisposedException) { }
    }

    private static (int Status, string Json) Answer(string host, string method, Uri uri, Dictionary<string, string> headers, string body, string key)
    {
        var query = Query(uri);
        switch (host)
        {
            case Free when method == "GET" && uri.AbsolutePath == "/translate_a/single":
            {
                var source = query.GetValueOrDefault("sl", "auto");
                var target = query.GetValueOrDefault("tl", "");
                var text = query.GetValueOrDefault("q", "");
                if (!Known(source, allowAuto: true) || !Known(target)) return (400, "{\"error\":\"Bad Request\"}");
                var from = source == "auto" ? Detect(text) : source;
                // One segment a sentence, each [translation, original, null, null, 10].
                var segments = Regex.Matches(text, @"[^.!?]+[.!?]*\s*|[.!?]+\s*").Select(m =>
                    new object?[] { Translate(m.Value, from, target), m.Value, null, null, 10 });
                return (200, JsonSerializer.Serialize(new object?[] { segments, null, from }));
            }
            case MyMemory when method == "GET" && uri.AbsolutePath == "/get":
            {
                var pair = query.GetValueOrDefault("langpair", "").Split('|');
                var text = query.GetValueOrDefault("q", "");
                if (pair.Length != 2 || !Known(pair[0]) || !Known(pair[1]))
                {
                    var details = $"'{string.Join("|", pair).ToUpperInvariant()}' IS AN INVALID LANGUAGE PAIR";
                    return (403, JsonSerializer.Serialize(new
                    {
                        responseData = new { translatedText = details, match = 0 },
                        responseDetails = details,
                        responseStatus = 403,
                    }));
                }
                return (200, JsonSerializer.Serialize(new
                {
                    responseData = new { translatedText = Translate(text, pair[0], pair[1]), match = 1 },
                    responseDetails = "",
                    responseStatus = 200,
                }));
            }
            case Azure when method == "POST" && uri.AbsolutePath == "/translate":
            {
                if (key.Length == 0 || headers.GetValueOrDefault("ocp-apim-subscription-key") != key)
                    return AzureError(401, 401000, "The request is not authorized because credentials are missing or invalid.");
                if (query.GetValueOrDefault("api-version") != "3.0")
                    return AzureError(400, 400021, "The API version parameter is missing or invalid.");
                var target = query.GetValueOrDefault("to", "");
                if (!Known(target)) return AzureError(400, 400036, "The target language is not valid.");
                var source = query.GetValueOrDefault("from");
                if (source is not null && !Known(source)) return AzureError(400, 400035, "The source language is not valid.");
                var texts = JsonDocument.Parse(body).RootElement.EnumerateArray()
                    .Select(e => e.GetProperty("Text").GetString() ?? "").ToList();
                if (texts.Count > AzureMaxTexts) return AzureError(400, 400077, "The maximum request size has been exceeded.");
                return (200, JsonSerializer.Serialize(texts.Select(t =>
                {
                    var from = source ?? Detect(t);
                    return new Dictionary<string, object>
                    {
                        ["detectedLanguage"] = new { language = from, score = 1.0 },
                        ["translations"] = new[] { new { text = Translate(t, from, target), to = target } },
                    };
                })));
            }
            default:
                return (404, "{\"error\":\"Not Found\"}");
        }
    }

    private static (int, string) AzureError(int status, int code, string message) =>
        (status, JsonSerializer.Serialize(new { error = new { code, message } }));

    private static bool Known(string code, bool allowAuto = false) =>
        (allowAuto && code == "auto") || Codes.Contains(code);

    /// <summary>The language whose words the text uses most; English when none match.</summary>
    private static string Detect(string text)
    {
        var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}+").Select(m => m.Value).ToList();
        var scores = Codes.Select((_, i) => words.Count(w => Words.Any(row => row[i] == w))).ToList();
        var best = scores.IndexOf(scores.Max());
        return scores[best] > 0 ? Codes[best] : "en";
    }

    /// <summary>Replaces each listed word with its match in the target; a capital first letter is kept.</summary>
    private static string Translate(string text, string from, string to)
    {
        int f = Array.IndexOf(Codes, from), t = Array.IndexOf(Codes, to);
        return Regex.Replace(text, @"\p{L}+", m =>
        {
            var row = Words.FirstOrDefault(r => r[f] == m.Value.ToLowerInvariant());
            if (row is null) return m.Value;
            return char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(row[t][0]) + row[t][1..] : row[t];
        });
    }

    private static Dictionary<string, string> Query(Uri uri) =>
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(kv => Uri.UnescapeDataString(kv[0]),
                          kv => kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "");

    /// <summary>The request line and the headers (names in lower case); an empty line at end of stream.</summary>
    private static async Task<(string Line, Dictionary<string, string> Headers)> ReadHead(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0) return ("", new());
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var headers = lines.Skip(1).Select(l => l.Split(':', 2))
            .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h.Length > 1 ? h[1].Trim() : "");
        return (lines[0], headers);
    }

    private static async Task<string> ReadBody(Stream stream, int length)
    {
        var body = new byte[length];
        await stream.ReadExactlyAsync(body);
        return Encoding.UTF8.GetString(body);
    }
}
