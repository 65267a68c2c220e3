using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>
/// FTP aktarımında ASCII ya da ikili kip seçimi: dosya uzantısı listeye göre denetlenir.
/// </summary>
public static class AsciiTypes
{
    /// <summary>Varsayılan ASCII uzantı listesi.</summary>
    public const string Default =
        "txt;htm;html;xhtml;css;js;mjs;ts;json;xml;svg;csv;tsv;md;markdown;rst;log;ini;cfg;conf;config;yml;yaml;toml;php;phtml;pl;pm;py;rb;sh;bash;cgi;asp;aspx;jsp;tpl;twig;sql;htaccess;htpasswd;env;properties;bat;cmd;ps1;vbs;c;h;cpp;hpp;cs;java;go;rs;kt;swift;lua;r;m;tex;bib;srt;vtt;po;pot;csproj;sln;gitignore;editorconfig";

    /// <summary>Seçili aktarım kipine göre ASCII kullanılıp kullanılmayacağı.</summary>
    public static bool UsesAscii(TransferMode mode, string path, Settings s)
    {
        return mode switch
        {
            TransferMode.Ascii  => true,
            TransferMode.Binary => false,
            // ASCII mode hands over the wire's CR LF line ends, which are the local ones on
            // Windows only; elsewhere Auto sends every file as binary, so it arrives byte for byte.
            _                   => OperatingSystem.IsWindows() && IsAscii(path, s.AsciiExtensions),
        };
    }

    /// <summary>Yalnızca FTP tabanlı protokollerde, sitenin geçerli aktarım kipine göre.</summary>
    public static bool UsesAscii(Site site, string path, Settings s)
    {
        // SFTP and other non-FTP protocols never use ASCII mode, whatever the setting.
        var ftp = site.Protocol is Protocol.Ftp or Protocol.FtpsExplicit or Protocol.FtpsImplicit;
        return ftp && UsesAscii(SiteOptions.Effective(site, s).TransferType, path, s);
    }

    public static bool IsAscii(string path, string list)
    {
        var name = path.Replace('\\', '/');
        var sl = name.LastIndexOf('/');
        if (sl >= 0) name = name[(sl + 1)..];
        var dot = name.LastIndexOf('.');
        // Only the last path segment counts. Example: "a/site.tar.gz" gives "gz" and ".htaccess"
        // gives "htaccess". "README" and "name." have no extension.
        var ext = dot < 0 ? "" : name[(dot + 1)..];
        if (dot == 0) ext = name[1..];
        if (ext.Length == 0) return false;                           // uzantısız → BIN
        // A null list falls back to Default, but an empty string has no entries and makes every
        // file binary. Entries may be written "txt", ".txt" or "*.txt".
        foreach (var part in (list ?? Default).Split([';', ',', ' ', '\n'],
                                                      StringSplitOptions.RemoveEmptyEntries))
            if (part.Trim().TrimStart('*').TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
