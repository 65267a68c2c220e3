using System.Net;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Jump host (ProxyJump) rules shared by the SFTP client, host-key trust, the site manager and
/// the command line: how a bastion site and its password are found, and which identity a target
/// reached through a bastion is pinned under.
/// </summary>
public static class JumpHost
{
    /// <summary>
    /// Finds a bastion by its site id. The GUI keeps every bastion in the site tree; the
    /// command line replaces this with the jump sites it built from its options.
    /// </summary>
    public static Func<Guid, Site?> Lookup { get; set; } =
        id => App.Sites.Root.AllSites().FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// The password a bastion logs in with: the saved one in the GUI, the one from the
    /// environment on the command line. Empty when none is known (key or agent login).
    /// </summary>
    public static Func<Site, string> Password { get; set; } =
        s => Secrets.Unprotect(s.PasswordProtected) ?? "";

    /// <summary>
    /// The site whose plain "host:port" is the legacy trust identity of a target reached through
    /// <paramref name="bastion"/>. A loopback target is the bastion machine itself, so it is
    /// named by the bastion's host with the target's port; any other target stands for itself.
    /// </summary>
    public static Site TrustSiteFor(Site target, Site bastion)
    {
        var h = (target.Host ?? "").Trim().Trim('[', ']');
        bool loopback = h.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip));
        return loopback
            ? new Site { Protocol = target.Protocol, Host = bastion.Host, Port = target.Port }
            : target;
    }

    /// <summary>
    /// True when a host name means different machines depending on the network it is resolved
    /// in: loopback and private addresses, LAN names (".local", ".lan", …) and single-label
    /// names. Seen from a bastion such a name is the bastion's neighbour, so its trust identity
    /// carries the bastion too. Decided from the text alone: the bastion resolves the name,
    /// not this machine.
    /// </summary>
    public static bool IsNetworkRelative(string host)
    {
        var h = (host ?? "").Trim().Trim('[', ']').TrimEnd('.');
        if (h.Length == 0) return false;
        if (IPAddress.TryParse(h, out _)) return NetScope.IsPrivateNetworkHostLiteral(h);
        return !h.Contains('.') || NetScope.IsPrivateNetworkHostLiteral(h);
    }

    /// <summary>
    /// How many sites, outside those about to be removed, connect through one of
    /// <paramref name="removed"/> as their jump host. The site manager warns with this count
    /// before deleting; sites removed together with their bastion are not counted.
    /// </summary>
    public static int DependentsOf(IEnumerable<Site> all, IList<Guid> removed) =>
        all.Count(s => s.UsesJump && removed.Contains(s.JumpSiteId!.Value) && !removed.Contains(s.Id));
}
