using System.Text;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Interprets the user's file-name encoding SETTING and turns it into an
/// encoding. The account's encoding field applies to whatever remote is in
/// use, not to FTP only.
/// </summary>
public static class RemoteEncoding
{
    /// <summary>
    /// Strict 7-bit: encoding a name with a character outside ASCII throws
    /// EncoderFallbackException instead of silently substituting "?"; decoding
    /// a byte ≥ 0x80 yields U+FFFD.
    /// </summary>
    public static readonly Encoding StrictAscii = Encoding.GetEncoding(
        "us-ascii",
        EncoderFallback.ExceptionFallback,
        new DecoderReplacementFallback("\uFFFD"));

    /// <summary>True for the setting meaning "decide automatically".</summary>
    public static bool IsAuto(string? name) =>
        string.Equals(name?.Trim(), "AUTO", StringComparison.OrdinalIgnoreCase);

    /// <summary>For FTP, AUTO means no explicit encoding (null), leaving the
    /// choice to the FTP client; any other value is resolved.</summary>
    public static Encoding? ForFtp(string? name) => IsAuto(name) ? null : Resolve(name);

    // AUTO and an unrecognised name both mean UTF-8: a typo degrading to UTF-8
    // is still a working conversion where a throw would abort the connect.
    public static Encoding ForSftp(string? name) => IsAuto(name) ? new UTF8Encoding(false) : Resolve(name);

    /// <summary>
    /// Null or blank gives false; the name is trimmed and compared case-insensitively.
    /// </summary>
    public static bool IsAscii(string? name)
    {
        var n = name?.Trim().ToUpperInvariant();
        // Only these two spellings get StrictAscii; other ASCII aliases go through
        // Encoding.GetEncoding and get its default fallbacks.
        return n is "ASCII" or "US-ASCII";
    }

    private static Encoding Resolve(string? name)
    {
        // ASCII is checked first so it gets the strict variant; an empty field
        // means UTF-8.
        if (IsAscii(name)) return StrictAscii;
        if (string.IsNullOrWhiteSpace(name)) return new UTF8Encoding(false);
        // An unknown name makes GetEncoding throw, and the catch turns that into UTF-8 without a
        // byte order mark instead of a failed connect.
        try { return Encoding.GetEncoding(name.Trim()); }
        catch { return new UTF8Encoding(false); }
    }
}
