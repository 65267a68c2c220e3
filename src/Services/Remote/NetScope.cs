using System.Net;
using System.Net.Sockets;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Classifies whether a server address is within the local network.
/// Note: a name is judged by what it resolves to at check time, so it is exposed to DNS rebinding.
/// </summary>
public static class NetScope
{
    private static readonly HashSet<string> LanSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".local", ".lan", ".internal", ".home.arpa",
    };

    /// <summary>True when the host is a LAN domain or a private name/IP.</summary>
    public static bool IsPrivateNetworkHost(string host)
    {
        // Brackets are stripped so "[fe80::1]" parses as an IPv6 literal.
        string h = host.Trim().Trim('[', ']').ToLowerInvariant();

        if (IPAddress.TryParse(h, out var ip))
            return IsPrivate(ip);

        // Suffixes include the dot, so a bare "local" or "lan" does not match.
        if (h == "localhost" || h.EndsWith(".localhost")
            || LanSuffixes.Any(s => h.EndsWith(s)))
            return true;

        // Otherwise resolve via DNS: *all* A/AAAA records are LAN-internal and there is at least one
        // (If any resolve to a public address, considered public — no matter what the name looks like.)
        // Resolves the host as given → DNS rebinding can still bypass.
        try
        {
            // Synchronous; blocks the caller until resolution completes or fails.
            var addrs = Dns.GetHostAddresses(h);
            // An empty result counts as public, and one public address makes the whole host
            // public.
            return addrs.Length > 0 && addrs.All(IsPrivate);
        }
        catch
        {
            return false; // Resolution failed → we don't know whether LAN (counting as public is the safer default)
        }
    }

    /// <summary>
    /// Static check <b>without DNS resolution</b>: private IP literals (see <see cref="IsPrivate"/>) and the
    /// unspecified address, "localhost" and known LAN domain suffixes.
    /// </summary>
    public static bool IsPrivateNetworkHostLiteral(string host)
    {
        string h = (host ?? "").Trim().Trim('[', ']').ToLowerInvariant();
        if (h.Length == 0) return false;
        if (IPAddress.TryParse(h, out var ip))
            return IsPrivate(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
        return h == "localhost" || h.EndsWith(".localhost")
               || LanSuffixes.Any(s => h.EndsWith(s));
    }

    /// <summary>Is the loopback / link-local / private range for IPv4 and IPv6.</summary>
    public static bool IsPrivate(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal;

        var b = ip.GetAddressBytes();
        return b[0] == 10                                 // 10.0.0.0/8
            || (b[0] == 172 && b[1] is >= 16 and <= 31)   // 172.16.0.0/12
            || (b[0] == 192 && b[1] == 168)               // 192.168.0.0/16
            || (b[0] == 169 && b[1] == 254)               // 169.254.0.0/16 link-local
            || (b[0] == 100 && b[1] is >= 64 and <= 127); // 100.64.0.0/10 CGNAT
    }
}
