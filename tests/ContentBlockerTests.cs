/*
 * Checks ShouldBlock, given a request URI and the host of the page making it, after the bundled
 * list loads: listed hosts and their subdomains are blocked on other pages but not on the listed
 * host's own, and AllowSite and ReblockSite switch this per page host.
 */
using Wamdah.Services;
using Xunit;

namespace Wamdah.Tests;

public class ContentBlockerTests
{
    private static ContentBlocker Loaded()
    {
        var blocker = new ContentBlocker();
        // LoadAsync is not waited on, so this polls RuleCount every 20 ms for up to ten seconds
        // and may return with zero rules.
        blocker.LoadAsync();
        var until = DateTime.UtcNow.AddSeconds(10);
        while (blocker.RuleCount == 0 && DateTime.UtcNow < until) Thread.Sleep(20);
        return blocker;
    }

    [Fact]
    public void The_bundled_list_blocks_listed_hosts_and_their_subdomains_on_third_party_pages()
    {
        var blocker = Loaded();

        Assert.True(blocker.RuleCount > 0);
        Assert.True(blocker.ShouldBlock(new Uri("https://doubleclick.net/ad.js"), "news.test"));
        Assert.True(blocker.ShouldBlock(new Uri("https://stats.g.doubleclick.net/x"), "news.test"));
        Assert.False(blocker.ShouldBlock(new Uri("https://cdn.news.test/app.js"), "news.test"));
        // A host that merely ends with the listed name, with no dot before it, is not treated as a
        // subdomain.
        Assert.False(blocker.ShouldBlock(new Uri("https://notdoubleclick.net/x"), "news.test"));
    }

    [Fact]
    public void First_party_requests_are_never_blocked()
    {
        var blocker = Loaded();

        Assert.False(blocker.ShouldBlock(new Uri("https://doubleclick.net/"), "doubleclick.net"));
        Assert.False(blocker.ShouldBlock(new Uri("https://www.doubleclick.net/"), "doubleclick.net"));
    }

    [Fact]
    public void AllowSite_lifts_blocking_for_that_page_only()
    {
        var blocker = Loaded();
        var ad = new Uri("https://ad.doubleclick.net/x");

        blocker.AllowSite("trusted.test");

        Assert.False(blocker.ShouldBlock(ad, "trusted.test"));
        Assert.True(blocker.ShouldBlock(ad, "other.test"));
        blocker.ReblockSite("trusted.test");
        Assert.True(blocker.ShouldBlock(ad, "trusted.test"));
    }
}
