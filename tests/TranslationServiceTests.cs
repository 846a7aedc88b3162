/*
 * Checks TranslationService against the translation endpoints reached through the proxy and key
 * the test run sets up: the Free provider, Azure with a large batch, Azure falling back to Free
 * when its key is refused, and the originals returned when every service refuses. Fallbacks are
 * detected by counting a log message before and after each call.
 */
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

/// <summary>
/// Runs against the translation stand-in (stubs/TranslateStandIn), which tests/run.sh starts and
/// points HTTPS_PROXY, SSL_CERT_FILE and TRANSLATOR_STANDIN_KEY at.
/// </summary>
public class TranslationServiceTests
{
    private const string FallingBack = "Azure translate failed, falling back";
    /// <summary>
    /// Empty when the variable is unset, which the large-batch test asserts against.
    /// </summary>
    private static readonly string Key = Environment.GetEnvironmentVariable("TRANSLATOR_STANDIN_KEY") ?? "";

    private static TranslationService With(string provider, string key = "") =>
        new(new SettingsService { TranslateProvider = provider, TranslateApiKey = key });

    /// <summary>
    /// The log grows across tests, so callers compare the count before and after rather than
    /// expecting zero.
    /// </summary>
    private static int Fallbacks() =>
        File.Exists(AppPaths.LogFile) ? File.ReadLines(AppPaths.LogFile).Count(l => l.Contains(FallingBack)) : 0;

    [Fact]
    public async Task Free_translates_a_text_and_a_batch_in_order_and_passes_blanks_through()
    {
        var free = With("Free");

        Assert.Equal("Bonjour monde", await free.TranslateAsync("Hello world", "fr"));
        Assert.Equal(new[] { "hund", "", "Gut morgen. Danke!", "  " },
            await free.TranslateBatchAsync(new[] { "dog", "", "Good morning. Thanks!", "  " }, "de", "en"));
    }

    [Fact]
    public async Task Azure_translates_a_batch_of_more_than_a_request_holds_in_order()
    {
        Assert.NotEmpty(Key);
        // Over the stand-in's limit of 100 texts a request, so the batch must go in chunks.
        var texts = Enumerable.Range(0, 185).Select(i => $"cat {i}").ToArray();
        var before = Fallbacks();

        var translated = await With("Azure", Key).TranslateBatchAsync(texts, "fr");

        Assert.Equal(texts.Select(t => t.Replace("cat", "chat")), translated);
        // No fallback line was logged, so Azure answered every chunk itself.
        Assert.Equal(before, Fallbacks());
    }

    [Fact]
    public async Task Azure_refusing_the_key_falls_back_to_the_free_endpoint()
    {
        var before = Fallbacks();

        Assert.Equal("agua", await With("Azure", "not-the-key").TranslateAsync("water", "es"));
        Assert.Equal(before + 1, Fallbacks());
    }

    [Fact]
    public async Task When_every_service_refuses_the_original_text_comes_back()
    {
        Assert.Equal(new[] { "hello", "dog" }, await With("Azure", Key).TranslateBatchAsync(new[] { "hello", "dog" }, "xx"));
    }
}
