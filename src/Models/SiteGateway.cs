/*
 * Per-site gateway login with a kind, host, port, user and protected password. Clone gives a
 * shallow memberwise copy for callers such as EffectiveSiteOptions.
 */
using System.Text.Json.Serialization;

namespace ObnoTra.Models;

[JsonConverter(typeof(TolerantObjectConverter<SiteGateway>))]
public sealed class SiteGateway
{
    public string? Kind              { get; set; }   // None / Http / Socks5
    public string? Host              { get; set; }
    public int?    Port              { get; set; }
    public string? User              { get; set; }
    public string? PasswordProtected { get; set; }
    public SiteGateway Clone() => (SiteGateway)MemberwiseClone();
}
