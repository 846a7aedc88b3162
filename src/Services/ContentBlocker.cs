/*
 * Decides, request by request, whether to block a network request, using a host set built from two
 * list files. Load runs on a worker thread and swaps in a complete new set at the end, so
 * ShouldBlock sees either the old set or the new one. Nothing is blocked before the first load
 * finishes. Hosts added with AllowSite turn blocking off for every request made from their pages.
 */
namespace Wamdah.Services;

/// <summary>
/// Host-based blocker for ad/tracker requests. The hosts come from the bundled list
/// (<c>Data/blocklist.txt</c>) plus an optional user list; first-party requests are never blocked
/// (see <see cref="ShouldBlock"/>).
/// </summary>
public sealed class ContentBlocker
{
    private HashSet<string> _blocked = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _allowedSites = new(StringComparer.OrdinalIgnoreCase);

    public int RuleCount => _blocked.Count;

    /// <summary>Load (or re-load) the lists off the UI thread.</summary>
    public void LoadAsync() => Task.Run(Load);

    private void Load()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in new[] { AppPaths.BlocklistFile, AppPaths.UserBlocklistFile })
        {
            try
            {
                // A missing file is skipped; a read error is logged and the next file is still
                // read, and hosts taken before the error are kept.
                if (!File.Exists(file)) continue;
                foreach (var raw in File.ReadLines(file))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#' || line[0] == '!') continue;
                    // hosts-file line "0.0.0.0 host"  → take the host part; also tolerate bare "host" lines.
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    var host = parts.Length > 1 ? parts[1] : parts[0];
                    if (host is "localhost" or "0.0.0.0" or "::1") continue;
                    // A leading dot is stripped, so ".ads.net" is stored as "ads.net".
                    set.Add(host.TrimStart('.'));
                }
            }
            catch (Exception ex) { Log.Error("Blocklist load: " + file, ex); }
        }
        _blocked = set;
        Log.Info($"Blocklist loaded: {set.Count} hosts");
    }

    /// <summary>Allow every request made from pages of the given host.</summary>
    public void AllowSite(string host) => _allowedSites.Add(host);
    public void ReblockSite(string host) => _allowedSites.Remove(host);
    public bool IsSiteAllowed(string host) => _allowedSites.Contains(host);

    /// <summary>True for listed third-party hosts — never for first-party requests.</summary>
    public bool ShouldBlock(Uri requestUri, string? pageHost)
    {
        if (_blocked.Count == 0) return false;
        if (!string.IsNullOrEmpty(pageHost) && _allowedSites.Contains(pageHost)) return false;
        var host = requestUri.Host;
        if (string.IsNullOrEmpty(host)) return false;
        // Never block first-party requests — removing the document, the site's own scripts or content breaks it.
        if (!string.IsNullOrEmpty(pageHost))
        {
            if (host.Equals(pageHost, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + pageHost, StringComparison.OrdinalIgnoreCase)) return false;
        }
        // Walk up the host chain: sub.ads.example.com -> ads.example.com -> example.com
        var h = host;
        // For sub.ads.example.com this checks sub.ads.example.com, ads.example.com and
        // example.com, then stops before the bare "com"; a listed host therefore also blocks all
        // its subdomains.
        while (true)
        {
            if (_blocked.Contains(h)) return true;
            var dot = h.IndexOf('.');
            if (dot < 0) break;
            h = h[(dot + 1)..];
            if (!h.Contains('.')) break;   // stop at a bare TLD
        }
        return false;
    }
}
