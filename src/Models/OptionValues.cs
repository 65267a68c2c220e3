/*
 * Holds the fixed choice lists for site options and the checks that turn user text into an
 * accepted value or null. Normalize maps input onto one entry of a list, RecycleDir and the
 * permission parsers validate free text, and NeedsActiveWarning pairs with ActiveWarning for
 * FTP-family sites. Every check returns null rather than throwing, so callers must treat null as
 * refused.
 */
namespace ObnoTra.Models;

/// <summary>
/// Allowed value sets for <see cref="SiteOptions"/>. Normalize is case-insensitive and
/// returns null for anything outside the set.
/// </summary>
public static class OptionValues
{
    public const string DefaultRecycleDir = ".obnotra-cop";
    public const string ActiveWarning = "Aktif kipte veri bağlantısının kaynağı doğrulanamaz; güvenilmeyen ağlarda Pasif kipi kullanın.";

    public static readonly string[] DataConnection = { "Auto", "Passive", "Epsv", "Active", "Eprt" };

    public static readonly string[] ServerType = { "Auto", "Machine", "Unix", "UnixAlt", "Windows",
        "VMS", "IBMzOS", "IBMOS400", "NonStop" };

    public static readonly string[] TransferType = { "Auto", "Ascii", "Binary" };

    public static readonly string[] AddressFamily = { "Auto", "IPv4", "IPv6", "IPv4First" };

    public static readonly string[] ParentMode = { "Logical", "Physical" };

    public static readonly string[] GatewayKind = { "None", "UserAtHost", "Double", "Site", "Open" };

    public static readonly string[] ProxyMode = { "None", "Custom" };
    public static readonly string[] ProxyType = { "Socks5", "Socks4", "Socks4a", "Http", "FtpUserAtHost", "FtpBlueCoat" };

    public static readonly string[] OtpMode = { "None", "Auto", "Md4", "Md5", "Sha1" };
    public static readonly string[] NameCase = { "AsIs", "Lower", "Upper" };

    public static readonly string[] NavCache = { "Never", "Session", "Always" };

    public static readonly string[] SftpPosixRename = { "Auto", "Off" };

    /// <summary>
    /// A recycle folder: a single relative name, or an absolute path without "." or ".."
    /// segments. Backslashes, control and bidirectional formatting characters are
    /// refused. Returns null when the value is not acceptable.
    /// </summary>
    public static string RecycleDir(string value)
    {
        string v = (value ?? "").Trim();
        // Backslashes are refused outright, so a Windows-style path never reaches the '/' split
        // below.
        if (v.Length == 0 || v.Length > 1024 || v.Contains('\\')) return null;
        foreach (char c in v)
        {
            if (char.IsControl(c) || c is '\u200E' or '\u200F'
                || c is >= '\u202A' and <= '\u202E' || c is >= '\u2066' and <= '\u2069')
                return null;
        }
        bool absolute = v.StartsWith('/');
        // Empty entries vanish, so repeated and trailing slashes collapse: "/a//b/" becomes parts
        // [a, b] and returns "/a/b", while "/" alone leaves no parts and is refused.
        string[] parts = v.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        foreach (var part in parts)
            if (part is "." or "..") return null;
        // A relative value must be a single name: "trash" is kept, and "a/b" returns null.
        if (!absolute && parts.Length != 1) return null;
        return absolute ? "/" + string.Join('/', parts) : parts[0];
    }

    /// <summary>True for an FTP-family site set to an active data connection.</summary>
    public static bool NeedsActiveWarning(Protocol p, string dataConnection) =>
        p is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit
        && dataConnection is "Active" or "Eprt";

    public static string Normalize(string value, string[] set)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        foreach (var s in set)
            if (string.Equals(s, value.Trim(), StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    /// <summary>A 3- or 4-digit octal permission string, or null.</summary>
    public static int? Perm(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length is < 3 or > 4) return null;
        foreach (var c in value) if (c is < '0' or > '7') return null;
        // Each digit was already checked as 0–7, so the base-8 parse cannot throw; "644" gives
        // 420, and four digits reach at most 07777 (4095).
        return Convert.ToInt32(value, 8);
    }

    /// <summary>An upload permission of at most 0777, or null.</summary>
    public static int? UploadPerm(string value)
    {
        var p = Perm(value?.Trim());
        // Null and anything up to 511 (0777) pass through; "4755" parses to 2541 and is refused.
        if (p is not > 511) return p;
        return null;
    }
}
