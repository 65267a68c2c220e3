/*
 * Maps syntax-highlighting color names to one of eight color roles and provides three preset
 * schemes. A caller builds a scheme with Light, Dark or Monokai, or sets the properties directly,
 * then asks ColorFor about each named color. A null answer means the name matched no role.
 */
using System.Text.Json;

namespace ObnoTra.Services;

/// <summary>
/// Editör renk şeması: xshd renk adlarını şemadaki renklere eşler. Hazır aydınlık,
/// koyu ve Monokai şemaları.
/// </summary>
public sealed class EditorColorScheme
{
    /// <summary>
    /// Light sets no Background or Foreground, so those two roles keep this initial value.
    /// </summary>
    public string Background { get; set; } = "";
    public string Foreground { get; set; } = "";
    public string Comment { get; set; } = "";
    public string String { get; set; } = "";
    public string Keyword { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Attribute { get; set; } = "";
    public string Number { get; set; } = "";

    /// <summary>Renk adı (xshd) → şema rengi.</summary>
    public string? ColorFor(string namedColor)
    {
        // Matching is by substring on the lowercased name, and the tests run top to bottom so the
        // first hit wins. For example, "StringKeyword" becomes "stringkeyword" and returns String,
        // never Keyword. A null name throws here.
        string n = namedColor.ToLowerInvariant();
        if (n.Contains("comment")) return Comment;
        if (n.Contains("string") || n.Contains("char")) return String;
        if (n.Contains("keyword") || n.Contains("statement") || n.Contains("control")) return Keyword;
        if (n.Contains("tag") || n.Contains("element")) return Tag;
        if (n.Contains("attribute") || n.Contains("property")) return Attribute;
        if (n.Contains("digit") || n.Contains("number")) return Number;
        // These names reach Keyword only when no earlier test matched, so "PhpTag" still returns
        // Tag.
        if (n.Contains("php") || n.Contains("preprocessor") || n.Contains("directive")) return Keyword;
        return null; // varsayılan renge dokunma
    }

    /// <summary>VS Code "Light+" ailesi ton değerleri.</summary>
    public static EditorColorScheme Light() => new()
    {
        Comment = "#008000",
        String = "#A31515",
        Keyword = "#0000FF",
        Tag = "#800000",
        Attribute = "#FF0000",
        Number = "#098658",
    };

    public static EditorColorScheme Dark() => new()   // VS Code Dark+ ailesi
    {
        Background = "#1E1E1E",
        Foreground = "#D4D4D4",
        Comment = "#6A9955",
        String = "#CE9178",
        Keyword = "#569CD6",
        Tag = "#569CD6",
        Attribute = "#9CDCFE",
        Number = "#B5CEA8",
    };

    public static EditorColorScheme Monokai() => new()
    {
        Background = "#272822",
        Foreground = "#F8F8F2",
        Comment = "#75715E",
        String = "#E6DB74",
        Keyword = "#F92672",
        Tag = "#F92672",
        Attribute = "#A6E22E",
        Number = "#AE81FF",
    };
}
