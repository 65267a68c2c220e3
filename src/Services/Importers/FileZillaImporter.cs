using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using ObnoTra.Models;

namespace ObnoTra.Services.Importers;

/// <summary>
/// Imports FileZilla's Site Manager file (sitemanager.xml): every &lt;Server&gt; whose protocol
/// obnoTra speaks becomes a site in the same folder path. Like the other importers it carries no
/// password, account, command or key file across: FileZilla keeps passwords only base64-masked,
/// and a key file is shown, never read. A site left out is listed with its reason.
/// </summary>
public static class FileZillaImporter
{
    /// <summary>Where FileZilla keeps the file: %APPDATA%\FileZilla on Windows, ~/.config/filezilla elsewhere.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        OperatingSystem.IsWindows() ? "FileZilla" : "filezilla", "sitemanager.xml");

    public static ImportBatch ParseFile(string path) => Parse(ImportText.ReadLimited(path, 16 * 1024 * 1024, false));

    public static ImportBatch Parse(string xml)
    {
        var batch = new ImportBatch { Source = "filezilla", Label = "FileZilla" };
        XDocument doc;
        // No DTD: an entity defined inside the file could expand without bound.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException(string.Format(L10n.T("sitemanager.xml okunamadı: {0}"), ex.Message), ex);
        }
        var servers = doc.Root?.Element("Servers");
        if (doc.Root?.Name.LocalName != "FileZilla3" || servers is null)
            throw new InvalidDataException(L10n.T("Bu dosya FileZilla site yöneticisi dosyası değil."));
        Walk(batch, servers, "", 0);
        return batch;
    }

    // Folders nest to any depth in FileZilla; ExternalImport.Apply keeps the first 32 levels.
    private static void Walk(ImportBatch batch, XElement folder, string path, int depth)
    {
        foreach (var el in folder.Elements())
        {
            if (batch.Sites.Count >= 5000)
            {
                batch.Skip("FileZilla", L10n.T("site sınırı aşıldı"));
                return;
            }
            if (el.Name.LocalName == "Folder")
            {
                // A folder's name is its own text, not that of the sites inside it.
                string raw = string.Concat(el.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
                string name = ImportText.SafeName(raw.Replace('/', '_'), "?");
                if (depth >= 64) { batch.Skip(ImportText.Quote(raw, 40), L10n.T("klasör çok derin")); continue; }
                Walk(batch, el, path.Length == 0 ? name : path + "/" + name, depth + 1);
            }
            else if (el.Name.LocalName == "Server")
                Server(batch, el, path);
        }
    }

    private static void Server(ImportBatch batch, XElement e, string folder)
    {
        string? Val(string n) => e.Element(n)?.Value;
        int? Int(string n) => int.TryParse(Val(n), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v) ? v : null;

        string name = (Val("Name") ?? "").Trim();
        string where = "FileZilla " + ImportText.Quote((folder.Length > 0 ? folder + "/" : "") + name, 60);
        string host = (Val("Host") ?? "").Trim();
        if (!ImportText.ValidHost(host)) { batch.Skip(where, L10n.T("sunucu adı boş ya da geçersiz")); return; }

        bool useTls = true;
        string? modeNote = null;
        Protocol proto;
        switch (Int("Protocol") ?? 0)
        {
            case 0:
                // "Explicit TLS if available" falls back to plain FTP silently; obnoTra does not.
                proto = Protocol.FtpsExplicit;
                modeNote = L10n.T("FileZilla 'varsa TLS' ayarı açık FTPS olarak alındı");
                break;
            case 1: proto = Protocol.Sftp; break;
            case 2: proto = Protocol.Http; useTls = false; break;
            case 3: proto = Protocol.FtpsImplicit; break;
            case 4: proto = Protocol.FtpsExplicit; break;
            case 5: proto = Protocol.Http; break;
            case 6: proto = Protocol.Ftp; break;
            case 7: proto = Protocol.S3; break;
            case 9: proto = Protocol.WebDav; break;
            case 19: proto = Protocol.WebDav; useTls = false; break;
            default: batch.Skip(where, L10n.T("protokol desteklenmiyor")); return;
        }
        int port = Int("Port") ?? Site.DefaultPort(proto, useTls);
        if (port == 0) port = Site.DefaultPort(proto, useTls);
        if (port is < 1 or > 65535) { batch.Skip(where, L10n.T("port geçersiz")); return; }

        string? user = Val("User");
        if (!ImportText.ValidUser(user)) user = null;
        // FileZilla: 0 anonymous, 1 normal, 2 ask, 3 interactive, 4 account, 5 key file.
        int logon = Int("Logontype") ?? 1;
        var site = new Site
        {
            Name = ImportText.SafeName(name, host),
            Protocol = proto,
            Host = host,
            Port = port,
            Username = logon == 0 ? "" : user ?? "",
            UseTls = useTls,
            Login = logon switch { 0 => LoginMethod.Anonymous, 2 or 3 => LoginMethod.Ask, _ => LoginMethod.Normal },
            Mode = Val("PasvMode") == "MODE_ACTIVE" ? ConnectionMode.Active : ConnectionMode.Passive,
            TimeZoneOffsetMinutes = Math.Clamp(Int("TimezoneOffset") ?? 0, -24 * 60, 24 * 60),
            MaxConnections = Math.Clamp(Int("MaximumMultipleConnections") ?? 0, 0, 10),
            Source = "filezilla",
            // The folder path and name identify a FileZilla entry (MarkDuplicates uses it).
            SourceKey = (folder.Length > 0 ? folder + "/" : "") + name,
        };
        if (Val("EncodingType") == "Custom" && Val("CustomEncoding") is { Length: > 0 } enc && ImportText.Clean(enc, 64))
            site.Encoding = enc;
        if (Val("Comments") is { Length: > 0 } comments && ImportText.Clean(comments.Replace("\r", "").Replace('\n', ' '), 4000))
            site.Notes = comments;
        string? siteIssue = ImportText.SiteFieldsProblem(site);
        if (siteIssue is not null) { batch.Skip(where, siteIssue); return; }

        var c = new ImportCandidate { Key = site.SourceKey, Site = site, Folder = folder };
        if (modeNote != null) c.Notes.Add(modeNote);
        if (RemotePath(Val("RemoteDir")) is { } remote) site.RemotePath = remote;
        else if (!string.IsNullOrEmpty(Val("RemoteDir"))) c.Notes.Add(L10n.T("uzak klasör okunamadı; alınmadı"));
        if (Val("LocalDir") is { Length: > 0 } local)
            c.Notes.Add(ImportText.LocalPathOk(local) ? ImportText.InertFolderNote(local)
                : L10n.T("yerel klasör yolu yerel sürücüde değil ya da geçersiz; alınmadı"));

        // A password is never carried across; the login then asks instead of sending an empty one.
        if (!string.IsNullOrEmpty(Val("Pass")) && site.Login == LoginMethod.Normal)
        {
            batch.Skip(where, L10n.T("kayıtlı parola bilerek alınmadı"));
            c.Notes.Add(L10n.T("parola alınmadı — obnoTra'de girin"));
            site.Login = LoginMethod.Ask;
        }
        if (logon == 4 && !string.IsNullOrEmpty(Val("Account")))
            batch.Skip(where, L10n.T("ACCT hesabı alınmadı"));
        if (e.Element("PostLoginCommands")?.Elements("Command").Any() == true)
            batch.Skip(where, "PostLoginCommands — " + L10n.T("komut içerir; alınmadı"));
        if (logon == 5 && proto == Protocol.Sftp && Val("Keyfile") is { Length: > 0 } key)
            SshConfigImporter.Lock(c, ImportText.LocalPathOk(key) ? ImportText.InertKeyNote(key)
                : L10n.T("anahtar dosyası yolu yerel sürücüde değil ya da geçersiz (ağ/aygıt yolu); alınmadı"), recoverable: false);
        batch.Sites.Add(c);
    }

    /// <summary>
    /// FileZilla writes a server path as "type prefixlength prefix (length segment)…", e.g.
    /// "1 0 4 home 3 www" for /home/www. Only the slash-separated server types are taken; null for
    /// anything else or a malformed value.
    /// </summary>
    internal static string? RemotePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        int pos = 0;
        int? Num()
        {
            int start = pos;
            while (pos < raw.Length && char.IsAsciiDigit(raw[pos])) pos++;
            if (pos == start || pos - start > 6) return null;
            int n = int.Parse(raw[start..pos], CultureInfo.InvariantCulture);
            if (pos < raw.Length && raw[pos++] != ' ') return null;
            return n;
        }
        string? Chars(int n)
        {
            if (pos + n > raw.Length) return null;
            string s = raw.Substring(pos, n);
            pos += n;
            if (pos < raw.Length && raw[pos++] != ' ') return null;
            return s;
        }
        // 0 default, 1 Unix, 9 Cygwin, 10 DOS with forward slashes.
        if (Num() is not (0 or 1 or 9 or 10)) return null;
        if (Num() is not { } prefixLen || prefixLen > 0 && Chars(prefixLen) is null) return null;
        var segments = new List<string>();
        while (pos < raw.Length)
        {
            if (Num() is not { } len || Chars(len) is not { } seg) return null;
            if (seg.Length == 0 || seg.Contains('/') || seg is "." or "..") return null;
            segments.Add(seg);
        }
        string path = "/" + string.Join('/', segments);
        return ImportText.Clean(path, 1024) ? path : null;
    }
}
