using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>
/// The upload name-case rule (OptionValues.NameCase: "AsIs", "Lower", "Upper"), applied to one
/// path segment at a time by the queue, folder watching and the command line.
/// </summary>
public static class UploadNaming
{
    /// <summary>
    /// Invariant casing, so the Turkish dotted/dotless i never turns "FILE.TXT" into "fıle.txt"
    /// on a Turkish system. Any other rule value leaves the name as it is.
    /// </summary>
    public static string Apply(string segment, string nameCase) => nameCase switch
    {
        "Lower" => segment.ToLowerInvariant(),
        "Upper" => segment.ToUpperInvariant(),
        _ => segment,
    };

    /// <summary>The site's effective rule: site option, then its preset, then the global setting.</summary>
    public static string NameCaseFor(Site site) => SiteOptions.Effective(site, App.Settings).NameCase;

    /// <summary>
    /// Under a case rule two local names ("A.txt", "a.txt") can land on one remote name, and the
    /// later upload would replace the earlier one. The first item per remote path is kept; the
    /// others come back in collided and are not uploaded. Whatever the overwrite rule says about
    /// files already on the server, it cannot decide between two files of the same batch, so
    /// every rule is treated alike.
    /// </summary>
    public static List<TransferItem> ResolveCollisions(List<TransferItem> items, OverwriteRule rule, out List<TransferItem> collided)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<TransferItem>(items.Count);
        collided = [];
        foreach (var it in items)
            (seen.Add(it.RemotePath) ? kept : collided).Add(it);
        return kept;
    }
}
