using System;

namespace ObnoTra.Services;

/// <summary>chmod tabanlı (0-511, dizin biti YOK) izin okuma/düzenleme yardımcıları.</summary>
public static class PermissionBits
{
    /// <summary>3 haneli sekizlik metin → 0..511; geçersizde null.</summary>
    public static int? Parse(string? octal)
    {
        var t = (octal ?? "").Trim();
        // Exactly three digits are accepted, so "0644" is rejected and setuid/setgid/sticky bits
        // cannot be entered.
        if (t.Length != 3) return null;
        var value = 0;
        foreach (var c in t)
        {
            if (c is < '0' or > '7') return null;
            // Example: "644" becomes 6*64 + 4*8 + 4 = 420.
            value = value * 8 + (c - '0');
        }
        return value;
    }

    /// <summary>0..511 → 3 haneli sekizlik metin ("644").</summary>
    public static string ToOctal(int mode) => Convert.ToString(mode & 511, 8).PadLeft(3, '0');

    /// <summary>WordPress gibi uygulamalarda sık yapılan hatalar için TEMKİNLİ uyarı.</summary>
    public static string? Warning(int mode, bool isDirectory)
    {
        // The checks run in order and only the first matching warning is returned.
        var other = mode & 7;
        if ((other & 2) != 0)
            return L10n.T("DİĞER kullanıcılara YAZMA izni veriliyor. Web sunucusunda bu, dosyanın sunucudaki başka hesaplarca değiştirilebilmesi demektir. WordPress için ") +
                   (isDirectory ? L10n.T("755 önerilir.") : L10n.T("644 önerilir."));
        // 448 is octal 700, so this fires only when the owner has none of read, write or execute.
        if ((mode & 448) == 0)
            return L10n.T("SAHİBİN bile okuma/yazma izni yok; bu dosyaya erişilemez hâle gelebilir.");
        // 73 is octal 111, meaning any execute bit set for owner, group or other.
        if (!isDirectory && (mode & 73) != 0)
            return L10n.T("Dosyaya ÇALIŞTIRMA izni veriliyor. Düz içerik dosyalarında (php/css/js) gerekmez.");
        return null;
    }

    /// <summary>Önerilen izin: dosyaya 644, klasöre 755.</summary>
    public static int Recommended(bool isDirectory) => isDirectory ? 493 : 420;
}
