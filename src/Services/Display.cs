using System.Globalization;
using System.Text;
using ObnoTra.Services.Importers;

namespace ObnoTra.Services;

/// <summary>
/// Gösterim yardımcıları: görünmez/BiDi denetim karakterlerini belirginleştirme,
/// doğal sıralama ve boyut biçimlendirme. İçeriğin kendisini değiştirmez.
/// </summary>
public static class Display
{
    /// <summary>BiDi denetim karakterlerini gösterimde "⟨U+XXXX⟩" olarak BELİRGİNLEŞTİRİR;
    /// ilgili karakter hiç yoksa YENİ BİR NESNE BİLE OLUŞTURMAZ.</summary>
    public static string MarkBidi(string? s)
    {
        // Null comes back as null despite the non-nullable return type.
        if (string.IsNullOrEmpty(s)) return s!;
        bool any = false;
        // Checking first lets a clean string return the same instance with no allocation.
        foreach (char c in s) if (IsBidiControl(c)) { any = true; break; }
        if (!any) return s;
        // Each marked character grows from one to eight characters.
        var sb = new StringBuilder(s.Length + 16);
        foreach (char c in s)
            if (IsBidiControl(c)) sb.Append("⟨U+").Append(((int)c).ToString("X4")).Append('⟩');
            else sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Gösterim alanları için: güvenilmeyen denetim karakterlerini belirginleştirir;
    /// temiz metin AYNEN DÖNER (null kalır).</summary>
    public static string MarkControls(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s!;
        bool any = false;
        foreach (char c in s) if (ImportText.IsBadChar(c)) { any = true; break; }
        if (!any) return s;
        var sb = new StringBuilder(s.Length + 16);
        foreach (char c in s)
            if (ImportText.IsBadChar(c)) sb.Append("⟨U+").Append(((int)c).ToString("X4")).Append('⟩');
            else sb.Append(c);
        return sb.ToString();
    }

    private static bool IsBidiControl(char c) => ImportText.IsBidiControl(c);

    /// <summary>Doğal sıralama: sayı parçaları sayısal değerine göre ("2" &lt; "10"), metin
    /// parçaları BÜYÜK/küçük HARF DUYARSIZ karşılaştırılır.</summary>
    public static int NaturalCompare(string? a, string? b)
    {
        // Null sorts as the empty string.
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            bool da = char.IsDigit(a[i]), db = char.IsDigit(b[j]);
            if (da && db)
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped, and the longer digit run is the larger number.
                // Numbers of any length therefore compare without parsing or overflow: "10" > "9",
                // and "000" equals "0".
                string ka = a[si..i].TrimStart('0'), kb = b[sj..j].TrimStart('0');
                int c = ka.Length == kb.Length ? string.CompareOrdinal(ka, kb) : ka.Length.CompareTo(kb.Length);
                if (c != 0) return c;
                c = (i - si).CompareTo(j - sj);   // eşit değerde baştaki sıfırı az olan önce ("9" < "009")
                if (c != 0) return c;
            }
            else
            {
                int sa = i, sb = j;
                while (i < a.Length && !char.IsDigit(a[i])) i++;
                while (j < b.Length && !char.IsDigit(b[j])) j++;
                // Text runs compare case-insensitively in the current culture, so the order can
                // differ between locales.
                int c = string.Compare(a[sa..i], b[sb..j], CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                if (c != 0) return c;
            }
        }
        // When one side runs out, the shorter remainder sorts first: "file" < "file2".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    public static string Size(long bytes, SizeFormat fmt)
    {
        if (bytes < 0) return "";   // dizin/bilinmeyen boyut
        // Rounds up with a minimum of 1, so 0 bytes shows "1 KB" and 1025 bytes shows "2 KB".
        if (fmt == SizeFormat.Kilobytes) return Math.Max(1, (long)Math.Ceiling(bytes / 1024.0)).ToString("N0") + " KB";
        if (fmt == SizeFormat.Bytes) return bytes.ToString("N0") + " B";
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        // Stops at TB. 1536 gives "1.5 KB", and values under 1024 stay whole bytes.
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{v:0} {u[i]}" : $"{v:0.#} {u[i]}";
    }
}
