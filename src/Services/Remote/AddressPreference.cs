using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Per-site IP-version preference for outbound connections. Applying it to the
/// connector (rather than hoping the OS picks) makes dual-stack hosts behave
/// predictably: when a resolver returns addresses of a family the site does not
/// want, those addresses are never tried.
/// </summary>
public static class AddressPreference {
    /// <summary>True when no preference is configured.</summary>
    public static bool IsAuto(string pref) => string.IsNullOrEmpty(pref) || pref == "Auto";

    /// <summary>
    /// Orders/filters candidate addresses by the preference. <c>Auto</c> (and any
    /// unknown value) keeps the input order untouched, so existing profiles are
    /// connected exactly as before.
    /// IPv4-mapped IPv6 addresses are unmapped first, so they are treated as IPv4.
    /// </summary>
    public static IPAddress[] Order(IEnumerable<IPAddress> addrs, string pref) {
        // Unmapping before Distinct folds an IPv4-mapped IPv6 address and its plain IPv4 form into
        // one entry, so the same host is never tried twice.
        var distinct = addrs.Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).Distinct().ToArray();
        // "IPv4" and "IPv6" drop the other family, and "IPv4First" keeps both with IPv4 ahead. The
        // resolver's order is kept within each family, and addresses of any other family survive
        // only the default branch.
        IEnumerable<IPAddress> ordered = pref switch {
            "IPv4" => distinct.Where(a => a.AddressFamily == AddressFamily.InterNetwork),
            "IPv6" => distinct.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6),
            "IPv4First" => distinct.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                            .Concat(distinct.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6)),
            _ => distinct,
        };
        return ordered.ToArray();
    }

    /// <summary>
    /// Resolves the endpoint host to the addresses to try, honouring the
    /// preference. IP literals skip DNS.
    /// </summary>
    public static async Task<IPAddress[]> ResolveAsync(string host, string pref, CancellationToken ct) {
        // Stripping brackets lets a bracketed IPv6 literal such as "[::1]" parse as a literal
        // instead of going to DNS.
        string h = host.Trim().Trim('[', ']');
        IPAddress[] found = IPAddress.TryParse(h, out var lit)
            ? new[] { lit }
            : await Dns.GetHostAddressesAsync(h, ct).ConfigureAwait(false);
        IPAddress[] ordered = Order(found, pref);
        // Empty when every resolved address was filtered out. The message names IPv6 only for the
        // "IPv6" preference and IPv4 otherwise.
        if (ordered.Length == 0)
            throw new SocketException(11001, string.Format(L10n.T("{0} için {1} adresi yok (Site → IP sürümü tercihi)."),
                h, pref == "IPv6" ? "IPv6" : "IPv4"));
        return ordered;
    }

    /// <summary>
    /// An <see cref="HttpClient"/> connect callback that walks the preferred
    /// addresses in order, falling back to the next one when a connect attempt
    /// throws a <see cref="SocketException"/>.
    /// </summary>
    public static Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> HttpConnectCallback(string pref) =>
        async (ctx, ct) => {
            IPAddress[] ips = await ResolveAsync(ctx.DnsEndPoint.Host, pref, ct).ConfigureAwait(false);
            Exception? last = null;
            // Only a SocketException moves on to the next address. Cancellation and any other
            // error dispose the socket and propagate at once.
            foreach (IPAddress ip in ips) {
                var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try {
                    await s.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                    // The stream takes ownership, so disposing it closes the socket.
                    return new NetworkStream(s, ownsSocket: true);
                } catch (SocketException ex) {
                    s.Dispose();
                    last = ex;
                } catch {
                    s.Dispose();
                    throw;
                }
            }
            // last stays null only for an empty list, which ResolveAsync already refuses by
            // throwing.
            throw last ?? new SocketException(11001);
        };
}
