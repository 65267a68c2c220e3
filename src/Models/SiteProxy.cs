using System.Text.Json.Serialization;

namespace ObnoTra.Models;

[JsonConverter(typeof(TolerantObjectConverter<SiteProxy>))]
public sealed class SiteProxy
{
    /// <summary>"Global" | "None" | "Custom". Custom = use the fields below.</summary>
    public string? Mode              { get; set; }
    /// <summary>Proxy type under Custom, e.g. "Http" | "Socks5".</summary>
    public string? Type              { get; set; }
    public string? Host              { get; set; }
    public int?    Port              { get; set; }
    public string? User              { get; set; }
    public string? PasswordProtected { get; set; }

    /// <summary>
    /// The copy carries PasswordProtected; blanking it on the copy leaves the original's value in
    /// place.
    /// </summary>
    public SiteProxy Clone() => (SiteProxy)MemberwiseClone();
}
