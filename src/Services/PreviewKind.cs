namespace ObnoTra.Services;

/// <summary>
/// Önizleme türünün seçimi: önce ad ve boyuttan (indirmeden), ad bir şey söylemiyorsa
/// indirilen baytlardan.
/// </summary>
public static class PreviewKind
{
    /// <summary>Önizlemenin indirdiği en çok bayt (PreviewWindow'daki sınırla aynı).</summary>
    public const long MaxBytes = 4L * 1024 * 1024;

    /// <summary>The formats WPF's BitmapImage decodes.</summary>
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".jpe", ".gif", ".bmp", ".dib", ".tif", ".tiff", ".ico", ".wdp", ".jxr" };

    /// <summary>Kesin ikili türler: içeriğe bakmaya değmez.</summary>
    private static readonly HashSet<string> Binary = new(StringComparer.OrdinalIgnoreCase)
        { ".zip", ".gz", ".tgz", ".bz2", ".xz", ".7z", ".rar", ".tar", ".exe", ".dll", ".so", ".bin", ".iso", ".pdf",
          ".mp3", ".mp4", ".m4a", ".mkv", ".avi", ".mov", ".webm", ".wav", ".flac", ".ogg", ".woff", ".woff2", ".ttf", ".otf",
          ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".sqlite", ".db", ".webp", ".avif", ".heic" };

    /// <summary>Boyut sınırı aşılıyorsa TooLarge; uzantı bilinmiyorsa Unknown (içeriğe bakılır).</summary>
    public static PreviewType FromName(string name, long size)
    {
        if (size > MaxBytes) return PreviewType.TooLarge;
        var ext = Path.GetExtension(name ?? "");
        if (Images.Contains(ext)) return PreviewType.Image;
        if (Binary.Contains(ext)) return PreviewType.Unsupported;
        // The ASCII-transfer list already names the text types the program knows.
        if (AsciiTypes.IsAscii(name ?? "", AsciiTypes.Default)) return PreviewType.Text;
        return PreviewType.Unknown;
    }

    /// <summary>
    /// Image signatures first; otherwise text when the head has no NUL byte and decodes as
    /// UTF-8 (a UTF-16 BOM also counts as text); anything else is binary.
    /// </summary>
    public static PreviewType FromContent(byte[] bytes)
    {
        ReadOnlySpan<byte> b = bytes;
        if (Starts(b, 0x89, 0x50, 0x4E, 0x47) || Starts(b, 0xFF, 0xD8, 0xFF) || b.StartsWith("GIF8"u8)
            || b.StartsWith("BM"u8) && b.Length > 14 || Starts(b, 0x49, 0x49, 0x2A, 0x00) || Starts(b, 0x4D, 0x4D, 0x00, 0x2A)
            || Starts(b, 0x00, 0x00, 0x01, 0x00))
            return PreviewType.Image;
        if (Starts(b, 0xFF, 0xFE) || Starts(b, 0xFE, 0xFF)) return PreviewType.Text;
        var head = b[..Math.Min(b.Length, 8192)];
        if (head.IndexOf((byte)0) >= 0) return PreviewType.Unsupported;
        // No flush when the head was cut: a multi-byte character split at the 8 KiB edge must not
        // count against the file.
        try { new System.Text.UTF8Encoding(false, true).GetDecoder().GetCharCount(head, flush: head.Length == b.Length); return PreviewType.Text; }
        catch (System.Text.DecoderFallbackException) { return PreviewType.Unsupported; }
    }

    private static bool Starts(ReadOnlySpan<byte> b, params byte[] signature) => b.StartsWith(signature);
}
