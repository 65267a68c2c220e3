/*
 * Finds a UPnP Internet Gateway Device and drives its WAN connection service over SOAP.
 * DiscoverAsync either loads a given description URL or multicasts SSDP M-SEARCH requests, keeping
 * LOCATION headers only from replies sent by a gateway address that point back at that same host,
 * then tries each candidate until one parses. LoadDeviceAsync rejects anything but private or
 * loopback IPv4 HTTP URLs before fetching, and ParseDevice returns the first WANIPConnection or
 * WANPPPConnection service whose resolved control URL passes the same test. The resulting Device
 * is what SoapAsync, and through it the external-IP and port-mapping calls, needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ObnoTra.Services;

/// <summary>Etkin kip için minimal UPnP IGD istemcisi (ham SSDP + SOAP). SSRF: cihaz/control adresi yalnız özel/yerel IPv4.</summary>
public static class Upnp
{
    /// <summary>
    /// One client is shared by description fetches and SOAP calls; with redirects off, a 3xx
    /// response is returned as-is instead of being followed to another host.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // Requests fail after 5 seconds, and buffered responses larger than 2 MiB fail too.
        Timeout = TimeSpan.FromSeconds(5),
        MaxResponseContentBufferSize = 2 * 1024 * 1024,
    };

    /// <summary>Ağ geçidini SSDP ile bul, WANIP control URL’ini çıkar. Yoksa null (asla istisna).</summary>
    public static async Task<Device?> DiscoverAsync(string? deviceUrl, CancellationToken ct)
    {
        // Elle verilen konum (İleri: SSDP'siz ortamlar).
        if (string.IsNullOrWhiteSpace(deviceUrl) == false)
        {
            // A manual URL skips SSDP entirely; it still passes the LAN check in LoadDeviceAsync,
            // and a failure there returns null with no fallback to discovery.
            return await LoadDeviceAsync(deviceUrl.Trim(), ct);
        }

        // A set, so a LOCATION repeated across replies or across both search types is loaded only
        // once.
        var locations = new HashSet<string>();
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.ReceiveTimeout = 2500;
            var mGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
            // Two searches, for IGD versions 1 and 2, go out on the same socket, so replies to
            // either arrive on it.
            foreach (var st in new[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", "urn:schemas-upnp-org:device:InternetGatewayDevice:2" })
            {
                var req = $"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {st}\r\n\r\n";
                var bytes = System.Text.Encoding.ASCII.GetBytes(req);
                await udp.SendAsync(bytes, bytes.Length, mGroup);
            }

            // The 2.5-second window is just over the MX: 2 that lets devices delay their replies
            // by up to 2 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(2.5);
            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                var recv = udp.ReceiveAsync();
                var remaining = deadline - DateTime.UtcNow;
                // Each receive is raced against the time left; when the delay wins, or is
                // cancelled through ct, the loop stops and the pending receive is dropped with the
                // socket.
                if (await Task.WhenAny(recv, Task.Delay(remaining, ct)) != recv)
                {
                    break;
                }
                // recv has already completed here, so Result does not block; a faulted receive
                // throws into the outer catch.
                var res = recv.Result;
                var resp = System.Text.Encoding.ASCII.GetString(res.Buffer);
                var from = res.RemoteEndPoint.Address;
                // Replies from any address that fails IsGateway are ignored, whatever their
                // LOCATION says.
                if (!IsGateway(from))
                {
                    continue; // yalnız ağ geçidinden (özel IPv4 IGD tanımı)
                }
                foreach (var ln in resp.Split('\n'))
                {
                    if (ln.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                    {
                        var loc = ln[9..].Trim();
                        // Konum host'u AYNI ağ geçidine ait olmalı (uzak sunucu LOCATION'ı reddedilir).
                        if (Uri.TryCreate(loc, UriKind.Absolute, out var u) && IPAddress.TryParse(u.Host, out var locHost) && locHost.Equals(from))
                        {
                            locations.Add(loc);
                        }
                    }
                }
            }
        }
        catch { /* SSDP başarısız/UDP engelli: toplanan LOCATION adayları kalır */ }

        // The first candidate whose description yields a Device wins; LoadDeviceAsync returns null
        // rather than throwing, so a bad candidate just moves on to the next.
        foreach (var loc in locations)
        {
            var d = await LoadDeviceAsync(loc, ct);
            if (d != null)
            {
                return d;
            }
        }
        return null;
    }

    /// <summary>IP, etkin ağ arabirimlerinin ağ geçidi adreslerinden birine eşit mi? (SSRF için katı kaynak bağlantısı).</summary>
    internal static bool IsGateway(IPAddress a)
    {
        // Sıkı: yalnız etkin NIC'lerin varsayılan geçidi.
        try
        {
            // Gathers the IPv4 default gateways of interfaces that are up, leaving out 0.0.0.0.
            var gws = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses.Select(g => g.Address))
                .Where(g => g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any))
                .ToList();
            if (gws.Count > 0)
            {
                // When any gateway is known, the sender must equal one exactly; the private-range
                // test is not consulted in that case.
                return gws.Any(g => g.Equals(a));
            }
        }
        catch { }
        // Only when no gateway could be read is the address checked against the private ranges, by
        // wrapping it in an http URL; an IPv6 address fails that test.
        return IsLanUrl("http://" + a + "/"); // ağ geçidi okunamazsa yalnız özel/yerel IPv4 şekli
    }

    /// <summary>Değer yalnız düz IPv4 literali ise (rakam ve nokta, dört bölüm, 0.0.0.0 değil) normalleştirilmiş adresi döndürür; aksi halde null.</summary>
    internal static string? CleanIp(string? ip)
    {
        // A null input becomes empty, which fails parsing and yields null.
        ip = (ip ?? "").Trim();
        // The digit-and-dot and four-part checks reject forms IPAddress.TryParse also accepts,
        // such as the short "10.1".
        if (IPAddress.TryParse(ip, out var l)
            && l.AddressFamily == AddressFamily.InterNetwork
            && !l.Equals(IPAddress.Any)
            && ip.All(ch => char.IsAsciiDigit(ch) || ch == '.') && ip.Split('.').Length == 4)
        {
            return l.ToString();
        }
        return null;
    }
    internal static bool IsLanUrl(string location)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }
        if (!IPAddress.TryParse(u.Host, out var a) || a.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        var b = a.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254)
            || b[0] == 127; // loopback
    }

    /// <summary>
    /// Any failure, whether a rejected URL, an HTTP error, a timeout, cancellation or unparsable
    /// XML, returns null rather than throwing.
    /// </summary>
    public static async Task<Device?> LoadDeviceAsync(string location, CancellationToken ct)
    {
        try
        {
            // SSRF ÖNCE: WAN'daki konumu indirmeden reddet (DiscoverAsync ayrıca katı kaynak
            // bağlantısı uygular — IsGateway).
            if (IsLanUrl(location) == false)
            {
                return null;
            }
            var xml = await Http.GetStringAsync(location, ct);
            return ParseDevice(xml, location);
        }
        catch { return null; }
    }

    /// <summary>Device tanımı → ilk WANIPConnection/WANPPPConnection + controlURL (saf, test edilebilir).</summary>
    public static Device? ParseDevice(string xml, string location)
    {
        var doc = SafeXml.Parse(xml);
        // ParseDevice is public; called directly, new Uri throws for a relative or malformed
        // location.
        var baseUri = new Uri(location);
        var urlBase = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value;
        // An absolute URLBase, when present, replaces the description location as the base for
        // relative control URLs.
        if (string.IsNullOrWhiteSpace(urlBase) == false && Uri.TryCreate(urlBase, UriKind.Absolute, out var ub))
        {
            baseUri = ub;
        }

        // Services are matched by local name at any depth, embedded devices included, and scanned
        // in document order.
        foreach (var svc in doc.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            var st = svc.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value ?? "";
            if (st.Contains("WANIPConnection") || st.Contains("WANPPPConnection"))
            {
                var ctrl = svc.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value;
                if (string.IsNullOrWhiteSpace(ctrl) == false)
                {
                    var ctrlUri = new Uri(baseUri, ctrl);
                    // A matching service whose control URL fails the check is skipped, and
                    // scanning continues.
                    if (IsLanUrl(ctrlUri.ToString()))
                    {
                        return new Device(ctrlUri, st, location);
                    }
                }
            }
        }
        return null;
    }

    private static async Task<string> SoapAsync(Device d, string action, string body, CancellationToken ct)
    {
        // The action element takes the service type as its namespace, so one template serves both
        // connection services and either version; body is inserted verbatim and must already be
        // XML.
        var env = $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{action} xmlns:u=\"{d.ServiceType}\">{body}</u:{action}></s:Body></s:Envelope>";
        using var req = new HttpRequestMessage(HttpMethod.Post, d.ControlUrl) { Content = new StringContent(env, System.Text.Encoding.UTF8, "text/xml") };
        // The header value takes the quoted "serviceType#action" form.
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{d.ServiceType}#{action}\"");
        using var resp = await Http.SendAsync(req, ct);
        var s = await resp.Content.ReadAsStringAsync(ct);
        if (resp.IsSuccessStatusCode == false)
        {
            // A failed call surfaces the UPnP errorDescription from the fault body, or the HTTP
            // status name when there is none.
            var err = SafeXml.Parse(s).Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value ?? resp.StatusCode.ToString();
            throw new InvalidOperationException($"UPnP {action}: {err}");
        }
        return s;
    }

    public static async Task<string?> GetExternalIpAsync(Device d, CancellationToken ct)
    {
        var xml = await SoapAsync(d, "GetExternalIPAddress", "", ct);
        // The value goes through CleanIp, so a missing, empty or non-IPv4 answer gives null.
        return CleanIp(SafeXml.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value?.Trim());
    }

    public static Task AddPortMappingAsync(Device d, int port, string internalIp, string description, int leaseSec, CancellationToken ct)
    {
        // External and internal ports are the same TCP port, and an empty NewRemoteHost is the
        // UPnP wildcard for any remote host. Only the description is XML-escaped.
        var body = $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol><NewInternalPort>{port}</NewInternalPort>"
            + $"<NewInternalClient>{internalIp}</NewInternalClient><NewEnabled>1</NewEnabled><NewPortMappingDescription>{System.Security.SecurityElement.Escape(description)}</NewPortMappingDescription><NewLeaseDuration>{leaseSec}</NewLeaseDuration>";
        return SoapAsync(d, "AddPortMapping", body, ct);
    }

    public static Task DeletePortMappingAsync(Device d, int port, CancellationToken ct)
    {
        // The mapping is identified by remote host, external port and protocol, the same values
        // AddPortMapping sent.
        var body = $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol>";
        return SoapAsync(d, "DeletePortMapping", body, ct);
    }

    /// <summary>Verilen uzak hedefe (ör. çekirdek IP) bakan bu makinenin LAN IP'si (port açılacak iç adres).</summary>
    public static string LocalIpToward(string host)
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // Connecting a UDP socket sends nothing but makes the OS pick the route and local
            // address toward host; port 9 only fills the endpoint.
            s.Connect(host, 9); // UDP "bağlanma" — paket gitmez
            // Any failure, such as an unresolvable host or no route, lands on the loopback address
            // instead.
            return ((IPEndPoint)(s.LocalEndPoint!)).Address.ToString();
        }
        catch { return "127.0.0.1"; }
    }

    /// <summary>IGD kontrol ucu: SOAP control URL'i, servis türü ve cihaz tanımının konumu.</summary>
    public sealed record Device(Uri ControlUrl, string ServiceType, string Location);
}
