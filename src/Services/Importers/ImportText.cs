/*
 * Rules for text that comes from outside: other programs' session files, shared packages, queue
 * files, server listings. IsBadChar names the characters that must never reach a label, a log line
 * or a path unnoticed (controls, direction overrides, invisible separators); Quote turns any such
 * text into a bounded, visible form for messages; Clean, IsNfc, ValidHost and ValidUser decide
 * whether a value may be kept at all; LocalPathOk refuses local paths that would reach the network,
 * a device or an NTFS stream. Everything here is pure and never throws on odd input, except
 * ReadLimited, which reports an oversized or undecodable file.
 */
using System.Text;
using ObnoTra.Models;

namespace ObnoTra.Services.Importers;

public static class ImportText
{
    /// <summary>
    /// Direction controls: ALM, LRM, RLM, the embeddings and overrides (LRE…RLO) and the isolates
    /// (LRI…PDI). They reorder what the reader sees without showing themselves.
    /// </summary>
    public static bool IsBidiControl(char c) =>
        c is '\u061C' or '\u200E' or '\u200F' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069';

    /// <summary>
    /// Controls (C0, DEL, C1), direction controls, zero-width characters, the line and paragraph
    /// separators, the word joiner family and the BOM; everything RemoteParent.Validate refuses in
    /// server paths is among them.
    /// </summary>
    public static bool IsBadChar(char c) =>
        char.IsControl(c) || IsBidiControl(c)
        || c is >= '\u200B' and <= '\u200D' or '\u2028' or '\u2029' or >= '\u2060' and <= '\u2064' or '\uFEFF';

    /// <summary>
    /// Null counts as normalized, since an absent value has nothing to compare. Text that cannot be
    /// normalized at all (a lone surrogate) is not NFC.
    /// </summary>
    public static bool IsNfc(string? s)
    {
        if (s is null) return true;
        try { return s.IsNormalized(NormalizationForm.FormC); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>True when the text exists, fits in max characters, holds no bad character and no
    /// unpaired surrogate. Empty text is clean.</summary>
    public static bool Clean(string? s, int max)
    {
        if (s is null || s.Length > max) return false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (IsBadChar(c)) return false;
            // A high surrogate must be followed by a low one, and a low one must follow a high one.
            if (char.IsHighSurrogate(c)) { if (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1])) return false; i++; }
            else if (char.IsLowSurrogate(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// Untrusted text for a message: at most max characters (then "…"), every bad character shown
    /// as ⟨U+XXXX⟩, inside quotation marks so leading or trailing spaces stay visible. Truncation
    /// runs before marking, so a mark is never cut.
    /// </summary>
    public static string Quote(string? s, int max)
    {
        s ??= "";
        if (s.Length > max)
        {
            int cut = Math.Max(0, max - 1);
            // Never split a surrogate pair.
            if (cut > 0 && char.IsHighSurrogate(s[cut - 1])) cut--;
            s = s[..cut] + "…";
        }
        var sb = new StringBuilder(s.Length + 2).Append('“');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A surrogate pair stays as it is; a lone surrogate is marked like a bad character.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { sb.Append(c).Append(s[++i]); continue; }
            if (IsBadChar(c) || char.IsSurrogate(c)) sb.Append("⟨U+").Append(((int)c).ToString("X4")).Append('⟩');
            else sb.Append(c);
        }
        return sb.Append('”').ToString();
    }

    /// <summary>
    /// Strict UTF-8. Bytes that are not valid UTF-8 give "\0", a sentinel that Clean rejects, so a
    /// caller that checks with Clean refuses the value instead of keeping replacement characters.
    /// </summary>
    public static string Decode(byte[] utf8)
    {
        try { return StrictUtf8.GetString(utf8); }
        catch (DecoderFallbackException) { return "\0"; }
    }

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Reads a text file of at most maxBytes; a larger file is refused before it is decoded. A
    /// UTF-8 BOM is dropped. With strictUtf8 bytes that are not UTF-8 refuse the file; otherwise
    /// they become replacement characters.
    /// </summary>
    public static string ReadLimited(string path, int maxBytes, bool strictUtf8)
    {
        byte[] data;
        // FileShare.ReadWrite: the other program may still hold its own file open.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var ms = new MemoryStream())
        {
            // Counting what was really read, not what Length says, also bounds a file that grows.
            var buf = new byte[81920];
            int r;
            while ((r = fs.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, r);
                if (ms.Length > maxBytes)
                    throw new InvalidDataException(string.Format(L10n.T("Dosya çok büyük (en çok {0})."), Format.Size(maxBytes)));
            }
            data = ms.ToArray();
        }
        int start = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        if (!strictUtf8) return Encoding.UTF8.GetString(data, start, data.Length - start);
        try { return StrictUtf8.GetString(data, start, data.Length - start); }
        catch (DecoderFallbackException) { throw new InvalidDataException(L10n.T("Dosya geçerli UTF-8 metni değil.")); }
    }

    /// <summary>
    /// A host name or address as typed in another program: 1-253 characters, no whitespace or bad
    /// character, none of the characters that would change a URL's meaning ("#/?@\"), and no
    /// leading '-', which a command line would read as an option. IPv6 literals pass.
    /// </summary>
    public static bool ValidHost(string? host) =>
        host is { Length: > 0 and <= 253 } && host[0] != '-' && Clean(host, 253) && IsNfc(host)
        && !host.Any(ch => char.IsWhiteSpace(ch) || ch is '#' or '/' or '?' or '@' or '\\');

    /// <summary>
    /// Null and empty are valid: they mean "no user name". Otherwise at most 256 clean characters
    /// without surrounding spaces; an '@' is allowed (hosting accounts such as user@example.com).
    /// </summary>
    public static bool ValidUser(string? user) =>
        string.IsNullOrEmpty(user) || Clean(user, 256) && IsNfc(user) && user.Trim().Length == user.Length;

    /// <summary>
    /// A display name built from a foreign one: bad characters dropped, NFC, trimmed, at most 120
    /// characters. Nothing left gives the fallback.
    /// </summary>
    public static string SafeName(string? name, string fallback)
    {
        var sb = new StringBuilder();
        foreach (char c in name ?? "") if (!IsBadChar(c)) sb.Append(c);
        string s = sb.ToString();
        // Normalizing can fail on lone surrogates; such a name is replaced whole.
        try { s = s.Normalize(NormalizationForm.FormC).Trim(); }
        catch (ArgumentException) { return fallback; }
        if (s.Length > 120) s = s[..(char.IsHighSurrogate(s[119]) ? 119 : 120)].TrimEnd();
        return s.Length == 0 || !Clean(s, 120) ? fallback : s;
    }

    /// <summary>
    /// The first field of an incoming site whose shape the rest of the program cannot show or use
    /// safely, as a localized reason; null when every field is acceptable. Secrets and routes are
    /// the callers' business; this checks only text shape.
    /// </summary>
    public static string? SiteFieldsProblem(Site s)
    {
        if (string.IsNullOrWhiteSpace(s.Name) || !Clean(s.Name, 200) || !IsNfc(s.Name))
            return L10n.T("site adı geçersiz");
        // Cloud sites carry no host, so only a host that is present is checked.
        if (!string.IsNullOrEmpty(s.Host) && !ValidHost(s.Host))
            return L10n.T("sunucu adı geçersiz");
        if (s.Port is < 0 or > 65535)
            return L10n.T("port geçersiz");
        if (!ValidUser(s.Username))
            return L10n.T("kullanıcı adı geçersiz");
        foreach (var p in new[] { s.RemotePath, s.LocalPath, s.PrivateKeyFile, s.SshCertificateFile, s.ClientCertFile, s.PublishLocal, s.PublishRemote, s.ScanRemote })
            if (!Clean(p ?? "", 4096))
                return L10n.T("yol alanı geçersiz");
        foreach (var t in new[] { s.Encoding, s.S3Region, s.S3Bucket, s.AzureContainer, s.ScanUrl })
            if (!Clean(t ?? "", 2048))
                return L10n.T("site alanı geçersiz");
        return null;
    }

    /// <summary>
    /// Note for a key file the other program used: shown, never opened or copied, so the user picks
    /// the key again knowingly.
    /// </summary>
    public static string InertKeyNote(string path) =>
        string.Format(L10n.T("anahtar dosyası {0} kullanılıyordu; alınmadı — Site Yöneticisi'nde seçin"), Quote(path, 120));

    /// <summary>Note for the local folder the other program opened by default; shown only.</summary>
    public static string InertFolderNote(string path) =>
        string.Format(L10n.T("yerel klasör {0} alınmadı; gerekirse Site Yöneticisi'nde seçin"), Quote(path, 120));

    /// <summary>
    /// A local path that may be used as given: clean, at most max characters, not a UNC share
    /// (\\server, //server) unless allowUnc, not a device or namespace path (\\?\, \\.\, \??\),
    /// and with rooted set fully qualified. On Windows it must also name no reserved device (CON,
    /// NUL, COM1…) and no NTFS stream ("file:stream") and must not be drive-relative ("C:x").
    /// </summary>
    public static bool LocalPathOk(string? path, int max = 32000, bool allowUnc = false, bool rooted = false)
    {
        if (string.IsNullOrWhiteSpace(path) || !Clean(path, max)) return false;
        string p = path.Replace('/', '\\');
        // Namespace and device prefixes reach past the file system's own path rules.
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal)
            || p.StartsWith(@"\??\", StringComparison.Ordinal)) return false;
        if (p.StartsWith(@"\\", StringComparison.Ordinal) && !allowUnc) return false;
        if (rooted && !Path.IsPathFullyQualified(path)) return false;
        if (!OperatingSystem.IsWindows()) return true;
        // A drive letter may carry the only colon; any other colon is stream syntax.
        bool drive = p.Length >= 2 && p[1] == ':' && char.IsAsciiLetter(p[0]);
        if (drive && (p.Length == 2 || p[2] != '\\')) return false;
        if (p.IndexOf(':', drive ? 2 : 0) >= 0) return false;
        foreach (var seg in p.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            if (IsDeviceName(seg)) return false;
        return true;
    }

    // CON, PRN, AUX, NUL, COM0-9, LPT0-9 (also with ¹²³) and CONIN$/CONOUT$, with or without an
    // extension, ignoring case and the trailing dots and spaces Windows drops.
    private static bool IsDeviceName(string seg)
    {
        string stem = seg.TrimEnd('.', ' ');
        int dot = stem.IndexOf('.');
        if (dot >= 0) stem = stem[..dot];
        stem = stem.TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
               && (char.IsAsciiDigit(stem[3]) || stem[3] is '¹' or '²' or '³');
    }
}
