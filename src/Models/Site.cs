/*
 * Describes one saved connection as a serializable object. Plain settings are stored as they are,
 * while the [JsonIgnore] properties are computed from them or hold import-only detail and never
 * reach the sites file. The static DefaultPort overloads pick a port from the protocol and the TLS
 * flag. Clone gives an editable copy whose lists are not shared with the source.
 */
using System.Text.Json.Serialization;

namespace ObnoTra.Models;

/// <summary>
/// A saved connection. Secrets are held only in their protected form.
/// </summary>
public class Site
{
    /// <summary>
    /// Stable identity for runtime bookkeeping. Never user-visible — use
    /// <see cref="Name"/> for display.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "Yeni Site";
    public Protocol Protocol { get; set; } = Protocol.Ftp;
    public string Host { get; set; } = "";
    /// <summary>
    /// Matches the default Ftp protocol; DefaultPort gives the value for the other protocols.
    /// </summary>
    public int Port { get; set; } = 21;
    public string Username { get; set; } = "";
    public string PasswordProtected { get; set; }
    public bool AskPassword { get; set; }
    public string Encoding { get; set; } = "UTF-8";
    public string RemotePath { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public bool UseTls { get; set; } = true;
    public string PrivateKeyFile { get; set; }
    public string SshCertificateFile { get; set; }
    public string KeyPassphraseProtected { get; set; }
    public int? SecretsVersion { get; set; }
    public bool SshAgent { get; set; }
    public ObnoTra.Services.Remote.SshAgentSource SshAgentSource { get; set; }
    public string SshAgentKey { get; set; }
    // Agent identities also count as key auth.
    [JsonIgnore] public bool UsesKeyAuth => SshAgent && Protocol == Protocol.Sftp || !string.IsNullOrWhiteSpace(PrivateKeyFile);
    public Guid? JumpSiteId { get; set; }
    /// <summary>
    /// Requires SFTP and a set, non-empty JumpSiteId that is not this site's own Id, so a
    /// self-reference never counts as a jump.
    /// </summary>
    [JsonIgnore] public bool UsesJump => Protocol == Protocol.Sftp && JumpSiteId is { } jid && jid != Guid.Empty && jid != Id;
    public bool IdentityNeedsSetup { get; set; }
    public bool RouteNeedsSetup { get; set; }
    public ConnectionMode Mode { get; set; } = ConnectionMode.Passive;
    public TransferMode TransferType { get; set; } = TransferMode.Auto;
    public LoginMethod Login { get; set; } = LoginMethod.Normal;
    public int MaxConnections { get; set; }
    public bool AcceptAnyCertificate { get; set; }
    public bool AllowServerCommands { get; set; }
    public int TimeZoneOffsetMinutes { get; set; }
    public bool NoProxy { get; set; }
    public bool UseModeZ { get; set; }
    public bool WebDavLock { get; set; }
    public string S3Region { get; set; } = "us-east-1";
    public string S3Bucket { get; set; } = "";
    public bool S3PathStyle { get; set; }
    public string AzureContainer { get; set; } = "";
    public string ClientCertFile { get; set; }
    public string ClientCertPasswordProtected { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// When non-empty, this site's saved settings cannot be honoured and every
    /// connect/transfer entry point is refused with this text until the user edits
    /// the site.
    /// </summary>
    public string ReconfigureNotice { get; set; }

    /// <summary>Import-time detail that never reaches the sites file.</summary>
    [JsonIgnore] public List<string> RemovedOnImport { get; set; }
    public string PublishLocal { get; set; } = "";
    public string PublishRemote { get; set; } = "";
    public int PublishKeep { get; set; } = 5;
    public bool PublishDeleteExtraneous { get; set; }
    public string ScanUrl { get; set; } = "";
    public string ScanRemote { get; set; } = "";
    /// <summary>
    /// Importers overwrite this; for example, WinScpImporter sets "winscp".
    /// </summary>
    public string Source { get; set; } = "manual";
    // Origin key set by importers to the original folder path + name.
    public string SourceKey { get; set; }

    public DateTime? LastConnected { get; set; }
    public List<string> Bookmarks { get; set; } = [];
    public SiteOptions Options { get; set; }

    /// <summary>
    /// Only the two FTPS labels go through L10n.T; unlisted values fall back to the enum name.
    /// </summary>
    [JsonIgnore] public string ProtocolLabel => Protocol switch
    {
        Protocol.Ftp => "FTP",
        Protocol.FtpsExplicit => Services.L10n.T("FTPS (açık)"),
        Protocol.FtpsImplicit => Services.L10n.T("FTPS (örtük)"),
        Protocol.Sftp => "SFTP",
        Protocol.WebDav => UseTls ? "WebDAV (HTTPS)" : "WebDAV (HTTP)",
        Protocol.Http => UseTls ? "HTTPS (salt okunur)" : "HTTP (salt okunur)",
        Protocol.S3 => "S3",
        Protocol.AzureBlob => "Azure Blob",
        Protocol.Dropbox => "Dropbox",
        Protocol.OneDrive => "OneDrive",
        Protocol.Box => "Box",
        _ => Protocol.ToString(),
    };

    /// <summary>
    /// Lists the same protocols that take the TLS-dependent branch of DefaultPort(Protocol, bool);
    /// a new HTTP-based protocol must be added to both to keep them in step.
    /// </summary>
    [JsonIgnore] public bool IsHttpBased => Protocol is Protocol.WebDav or Protocol.Http or Protocol.S3 or Protocol.AzureBlob
        or Protocol.Dropbox or Protocol.OneDrive or Protocol.Box;

    [JsonIgnore] public bool IsOAuthCloud => Protocol is Protocol.Dropbox or Protocol.OneDrive or Protocol.Box;

    /// <summary>
    /// For HTTP-based protocols the port follows TLS: WebDav with tls false gives 80 and with tls
    /// true gives 443. Everything else defers to the one-argument overload, so FtpsImplicit gives
    /// 990 whatever tls is.
    /// </summary>
    public static int DefaultPort(Protocol p, bool tls) => p is Protocol.WebDav or Protocol.Http or Protocol.S3
        || p == Protocol.AzureBlob
        || p is Protocol.Dropbox or Protocol.OneDrive or Protocol.Box
        ? (tls ? 443 : 80)
        : DefaultPort(p);
    // tls only matters for the HTTP-based protocols (scheme/port); FTP and SFTP
    // have no such distinction and keep their existing single-argument behaviour.
    public static int DefaultPort(Protocol p) => p switch
    {
        Protocol.Sftp => 22,
        Protocol.FtpsImplicit => 990,
        Protocol.WebDav or Protocol.Http or Protocol.S3 or Protocol.AzureBlob or Protocol.Dropbox or Protocol.OneDrive or Protocol.Box => 443,
        _ => 21,
    };

    /// <summary>
    /// A deep copy: Bookmarks, Options and RemovedOnImport are copied rather than shared
    /// with the original; everything else is covered by MemberwiseClone.
    /// </summary>
    public Site Clone()
    {
        var c = (Site)MemberwiseClone();
        // A null Bookmarks list becomes an empty one in the copy, so a clone always has a list to
        // add to.
        c.Bookmarks = Bookmarks == null ? [] : [.. Bookmarks];
        // Options is copied through its own Clone and stays null when the source has none.
        c.Options = Options?.Clone();
        // RemovedOnImport keeps null as null, unlike Bookmarks; a non-null list is copied into a
        // new one.
        c.RemovedOnImport = RemovedOnImport == null ? null : [.. RemovedOnImport];
        return c;
    }
}
