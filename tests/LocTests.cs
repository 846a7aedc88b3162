/*
 * Switches the static Loc between languages and checks direction and lookups; Dispose sets English
 * back after each test so the shared state does not leak into other tests.
 */
using System.Reflection;
using Microsoft.UI.Xaml;
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class LocTests : IDisposable
{
    public void Dispose() => Loc.SetLanguage("en");

    [Fact]
    public void Arabic_gives_the_Arabic_table_and_right_to_left_flow()
    {
        Loc.SetLanguage("ar");

        Assert.True(Loc.IsRtl);
        Assert.Equal(FlowDirection.RightToLeft, Loc.Flow);
        Assert.Equal("ومضة", Loc.T("app.name"));

        Loc.SetLanguage("fr");
        Assert.Equal(FlowDirection.LeftToRight, Loc.Flow);
        Assert.Equal("Wamdah", Loc.T("app.name"));
    }

    [Fact]
    public void A_key_Arabic_lacks_falls_back_to_English_and_an_unknown_key_returns_itself()
    {
        // Every shipped key has both languages, so one English-only key is added for the test.
        var en = (Dictionary<string, string>)typeof(Loc)
            .GetField("En", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The key goes through reflection into the private English table and stays there for the
        // rest of the process.
        en["test.englishOnly"] = "English only";
        Loc.SetLanguage("ar");

        Assert.Equal("English only", Loc.T("test.englishOnly"));
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
    }
}
