using System.Windows.Media;

namespace ObnoTra.Views;

/// <summary>Günlük ve düzenleyici renk kutularının metni ("#2EA043", "#802EA043" ya da renk adı).</summary>
public static class LogAppearance
{
    /// <summary>
    /// Empty text is a valid setting ("use the theme's colour") but no colour, so it returns
    /// false like unreadable text does, and the caller falls back.
    /// </summary>
    public static bool TryParseColor(string? text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            if (ColorConverter.ConvertFromString(text.Trim()) is not Color c) return false;
            color = c;
            return true;
        }
        catch (FormatException) { return false; }
        catch (NotSupportedException) { return false; }
    }
}
