using System.Net;
using ObnoTra.Models;

namespace ObnoTra.Services.Integration;

/// <summary>
/// Site Yöneticisi → "CLI komutu olarak kopyala": kayıtlı bir sitenin <c>obnotra ls</c> komutu,
/// seçilen kabuğa göre tırnaklanmış. Parola hiçbir zaman komuta girmez (OBNOTRA_PASSWORD).
/// </summary>
public static class CliCommand
{
    /// <summary>
    /// Komut satırı ya da, site komut satırında anlatılamıyorsa veya bir değer bu kabukta güvenle
    /// tırnaklanamıyorsa, nedeni.
    /// </summary>
    public static (string? Line, string? Issue) BuildSaved(Site site, IEnumerable<Site> all, CliShell shell)
    {
        var args = new List<string> { "obnotra", "ls", Address(site) };
        if (site.Protocol == Protocol.Sftp)
        {
            if (!string.IsNullOrWhiteSpace(site.PrivateKeyFile))
            {
                args.AddRange(["--key", site.PrivateKeyFile]);
                if (!string.IsNullOrWhiteSpace(site.SshCertificateFile)) args.AddRange(["--key-cert", site.SshCertificateFile]);
            }
            else if (site.SshAgent)
            {
                args.Add("--agent");
                if (!string.IsNullOrWhiteSpace(site.SshAgentKey)) args.AddRange(["--agent-key", site.SshAgentKey]);
                if (site.SshAgentSource != Remote.SshAgentSource.Auto) args.AddRange(["--agent-source", site.SshAgentSource.ToString().ToLowerInvariant()]);
            }
            if (site.UsesJump)
            {
                var jump = all.FirstOrDefault(s => s.Id == site.JumpSiteId);
                if (jump == null) return (null, L10n.T("Sitenin atlama sunucusu kayıtlı sitelerde bulunamadı."));
                // --jump takes one bastion given as user@host[:port]; a bastion reached through a
                // further bastion has no command-line form.
                if (jump.Protocol != Protocol.Sftp || jump.UsesJump)
                    return (null, L10n.T("Atlama sunucusu zincirli ya da SFTP değil: komut satırında karşılığı yok."));
                args.AddRange(["--jump", Uri.EscapeDataString(jump.Username) + "@" + HostPort(jump.Host, jump.Port, 22)]);
                if (!string.IsNullOrWhiteSpace(jump.PrivateKeyFile)) args.AddRange(["--jump-key", jump.PrivateKeyFile]);
                else if (jump.SshAgent) args.Add("--jump-agent");
            }
        }
        if (SiteConnIsFtp(site.Protocol) && site.Options?.DataConnection is { Length: > 0 } dc)
            args.Add("--" + dc.ToLowerInvariant());
        if ((SiteConnIsFtp(site.Protocol) || site.Protocol == Protocol.Sftp)
            && !string.IsNullOrWhiteSpace(site.Encoding) && !site.Encoding.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["--encoding", site.Encoding]);

        var quoted = new List<string>();
        foreach (var a in args)
        {
            if (Quote(a, shell) is not { } q)
                return (null, string.Format(L10n.T("'{0}' değeri bu kabukta güvenle tırnaklanamıyor; başka bir kabuk seçin."), Display.MarkControls(a)));
            quoted.Add(q);
        }
        var line = string.Join(" ", quoted);
        // cmd expands %NAME% across the whole pasted line, quotes or not. A lone '%' (as in the
        // address's %20) stays literal; a pair around a name could be replaced by a variable.
        if (shell == CliShell.Cmd && System.Text.RegularExpressions.Regex.Match(line, "%[A-Za-z0-9_]+%") is { Success: true } v)
            return (null, string.Format(L10n.T("'{0}' cmd'de ortam değişkeni olarak açılır; PowerShell ya da bash seçin."), v.Value));
        return (line, null);
    }

    private static bool SiteConnIsFtp(Protocol p) => p is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit;

    /// <summary>The address form the CLI's ParseUrl reads back into the same connection.</summary>
    private static string Address(Site s)
    {
        var scheme = s.Protocol switch
        {
            Protocol.Ftp => "ftp",
            Protocol.FtpsExplicit => "ftps",
            Protocol.FtpsImplicit => "ftpsi",
            Protocol.Sftp => "sftp",
            Protocol.WebDav => s.UseTls ? "davs" : "dav",
            Protocol.Http => s.UseTls ? "https" : "http",
            Protocol.S3 => "s3",
            Protocol.AzureBlob => "azure",
            Protocol.Dropbox => "dropbox",
            Protocol.OneDrive => "onedrive",
            _ => "box",
        };
        var path = string.IsNullOrWhiteSpace(s.RemotePath) ? "/" : s.RemotePath.Trim();
        if (!path.StartsWith('/')) path = "/" + path;
        if (s.Protocol == Protocol.S3) path = "/" + s.S3Bucket + path;
        else if (s.Protocol == Protocol.AzureBlob) path = "/" + s.AzureContainer + path;
        var escaped = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        // OAuth clouds name the account in the grant, never in the address.
        if (s.IsOAuthCloud) return scheme + "://" + escaped;
        var user = s.Login == LoginMethod.Anonymous || string.IsNullOrEmpty(s.Username) ? "" : Uri.EscapeDataString(s.Username) + "@";
        var url = scheme + "://" + user + HostPort(s.Host, s.Port, Site.DefaultPort(s.Protocol, s.UseTls)) + escaped;
        if (s.Protocol == Protocol.S3)
        {
            var q = new List<string> { "region=" + Uri.EscapeDataString(s.S3Region ?? "us-east-1") };
            if (s.S3PathStyle) q.Add("path-style=1");
            if (!s.UseTls) q.Add("tls=0");
            url += "?" + string.Join("&", q);
        }
        return url;
    }

    private static string HostPort(string host, int port, int defaultPort)
    {
        var h = (host ?? "").Trim();
        if (IPAddress.TryParse(h, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) h = "[" + h + "]";
        return port > 0 && port != defaultPort ? h + ":" + port : h;
    }

    /// <summary>
    /// One argument for the shell, or null when it cannot be written there safely: control
    /// characters anywhere, and in the Windows shells a double quote (Windows PowerShell mangles
    /// it on the way to a program, and cmd cannot escape it inside quotes).
    /// </summary>
    internal static string? Quote(string value, CliShell shell)
    {
        if (value.Any(char.IsControl)) return null;
        switch (shell)
        {
            case CliShell.Posix:
                return IsPlain(value) ? value : ShellQuote.Arg(value);
            case CliShell.Cmd:
                if (value.Contains('"')) return null;
                var w = WindowsQuote.Arg(value);
                // WindowsQuote quotes only for blanks; cmd also needs quotes around its own
                // operators. Trailing backslashes are doubled so they do not escape the closing quote.
                if (!w.StartsWith('"') && value.IndexOfAny(['&', '|', '<', '>', '^', '(', ')']) >= 0)
                    w = "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
                return w;
            default:
                if (value.Contains('"') || value.Any(ShellQuote.IsUnicodeQuote)) return null;
                return IsPlain(value) ? value : "'" + value.Replace("'", "''") + "'";
        }
    }

    /// <summary>Letters, digits and the URL/path punctuation no shell treats specially.</summary>
    private static bool IsPlain(string v)
        => v.Length > 0 && v.All(ch => char.IsAsciiLetterOrDigit(ch) || "-_./:@=+%".Contains(ch)) && v[0] != '@';
}
