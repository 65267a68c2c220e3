/*
 * Formats dates and times in one of three modes taken from the app settings. Iso and Tr use fixed
 * patterns. Default reads the short date, short time and long time patterns from the Windows
 * regional settings once, caches them under a lock, and quotes their separators so they print as
 * written. ResetCache must run after the setting or the regional patterns change, or the cached
 * patterns stay in use. Old String.Format calls reach the same code through Provider, which maps a
 * fixed set of old pattern strings onto the mode-aware methods and sends everything else to the
 * current culture.
 */
using System.Globalization;

namespace ObnoTra.Services;

/// <summary>
/// Tarih/saat gösterimi — ayar moduna göre. Default = Windows Bölge ayarlarından
/// (LOCALE_SSHORTDATE/STIMEFORMAT); ISO/TR, bilinçli olarak o kalıbı ezer.
/// String.Format("{0:...}") kullanan legacy çağrıları kabul etmek için bir
/// IFormatProvider döner: tanıdık eski kalıplar ayardaki moda göre çevrilir,
/// geri kalanı CurrentCulture'a düşer (Tr'de tıpatıp eski davranış).
/// </summary>
public static class DateFmt
{
    // Kalıpları her çağrıda değil, yalnız ayar tazelenince (ResetCache) okur;
    // LocaleInfo değiştirilebilir: Windows API'siz sabit kalıplar verilebilir.
    internal static Func<uint, string?> LocaleInfo = WinLocale;
    private static readonly object PatLock = new();
    /// <summary>
    /// _pat is guarded by PatLock so a reset cannot interleave with a first read; it is null until
    /// the first Default-mode format and again after every ResetCache.
    /// </summary>
    private static (string Date, string Time, string TimeSec)? _pat;

    /// <summary>
    /// The mode is read on every call, not cached, so a changed mode applies at once; with no
    /// settings loaded it is Default.
    /// </summary>
    public static DateTimeStyle Style => App.Settings?.DateTimeFormat ?? DateTimeStyle.Default;
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>Ayar değişince çağırılır: sıradaki her şey taze okur.</summary>
    public static void ResetCache()
    {
        lock (PatLock) { _pat = null; }
    }

    /// <summary>
    /// Each Windows value falls back to the matching current-culture pattern when the lookup gives
    /// null or whitespace, so a run off Windows or a failed call still yields usable patterns; the
    /// tuple is built once and reused until ResetCache clears it.
    /// </summary>
    private static (string Date, string Time, string TimeSec) Patterns()
    {
        lock (PatLock)
        {
            if (_pat is { } p) return p;
            var dtf = Culture.DateTimeFormat;
            _pat = (NullIfBlank(LocaleInfo(31)) /*LOCALE_SSHORTDATE*/ ?? dtf.ShortDatePattern,
                    NullIfBlank(LocaleInfo(121)) /*LOCALE_SSHORTTIME*/ ?? dtf.ShortTimePattern,
                    NullIfBlank(LocaleInfo(4099)) /*LOCALE_STIMEFORMAT*/ ?? dtf.LongTimePattern);
            return _pat.Value;
        }
    }

    private static string? WinLocale(uint type)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Uses the two-call sizing: a call with a zero-length buffer returns the needed
            // character count, then a second call fills a buffer of that size; a null locale name
            // asks for the user's default locale, and a zero result or exception gives null.
            int n = GetLocaleInfoEx(null, type, null, 0);
            if (n <= 0) return null;
            var sb = new System.Text.StringBuilder(n);
            return GetLocaleInfoEx(null, type, sb, n) > 0 ? sb.ToString() : null;
        }
        catch { return null; }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetLocaleInfoEx(string? localeName, uint lcType, System.Text.StringBuilder? data, int cch);

    internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>Windows kalıbındaki tırnak dışı '/' ve ':' karakterlerini literal yapar
    /// (.NET bunları kültürün ayırıcısıyla değiştirmesin).</summary>
    internal static string Literal(string p)
    {
        var sb = new System.Text.StringBuilder(p.Length + 4);
        bool inQuote = false;
        // Example: "HH:mm" becomes "HH':'mm" and "dd/MM/yyyy" becomes "dd'/'MM'/'yyyy", while text
        // already inside apostrophes passes through unchanged because inQuote flips at each
        // apostrophe.
        foreach (char c in p)
        {
            if (c == '\'') { inQuote = !inQuote; sb.Append(c); continue; }
            // çıplak '/' ve ':' .NET'te ayırıcı yer tutucusudur; tek tırnaklıyken zaten literal
            if (!inQuote && (c == '/' || c == ':')) sb.Append('\'').Append(c).Append('\'');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    private static string Fmt(DateTime d, string pattern)
    {
        var p = Literal(pattern);
        // A one-character pattern such as "d" would be read as a standard format specifier, so '%'
        // is prefixed to force its custom meaning; a pattern .NET rejects falls back to a fixed
        // invariant date-time instead of throwing.
        try { return d.ToString(p.Length == 1 ? "%" + p : p, Culture); }
        catch (FormatException) { return d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
    }

    internal static string DropYear(string p)
    {
        // Only the first run of 'y' is removed, with the separators joining it to the rest: after
        // a leading year, before any other. Example: "dd.MM.yyyy" has the run at 6–9, walks back
        // over '.' to 5 and keeps "dd.MM"; "yyyy-MM-dd" skips the '-' at 4 and keeps "MM-dd". The
        // walk stops at letters and apostrophes.
        int i = p.IndexOf('y');
        if (i < 0) return p;
        int end = i;
        while (end < p.Length && p[end] == 'y') end++;
        string rest;
        if (i == 0)
        {
            int s = end; // önde yıl: yıldan sonraki ayırıcı+boşluklar
            while (s < p.Length && !char.IsLetter(p[s]) && p[s] != '\'') s++;
            rest = p[s..];
        }
        else
        {
            int s = i; // arkada yıl: yıldan önceki ayırıcı+boşluklar
            while (s > 0 && !char.IsLetter(p[s - 1]) && p[s - 1] != '\'') s--;
            rest = p[..s] + p[end..];
        }
        // Kalan kısımda gün/ay yoksa kalıp bozulur; özgün kalıba dön.
        return System.Text.RegularExpressions.Regex.IsMatch(rest, "[dM]") ? rest : p;
    }

    /// <summary>Eski sabit kalıbı ayardaki moda göre çevirir.
    /// null = kalıp tanınmıyor ya da mod Tr (çağıran kalıbı olduğu gibi uygular).</summary>
    public static string? MapLegacy(DateTime d, string fmt, DateTimeStyle style) => style switch
    {
        DateTimeStyle.Tr => null,
        _ => fmt switch
        {
            "dd.MM.yyyy HH:mm" => DateTime(d, style: style),
            "dd.MM.yyyy HH:mm:ss" => DateTime(d, true, style),
            "dd.MM.yyyy" => Date(d, style),
            "HH:mm:ss" => Time(d, style: style),
            "HH:mm" => Time(d, false, style),
            "dd.MM HH:mm" => ShortDateTime(d, style),
            "t" => Time(d, false, style),
            "T" => Time(d, style: style),
            "d" => Date(d, style),
            "g" => DateTime(d, style: style),
            "G" => DateTime(d, true, style),
            _ => null,
        },
    };

    /// <summary>Moda göre tam tarih-saat (saniyeli isteğe bağlı).
    /// style: verilirse ayardaki mod yerine o kullanılır.</summary>
    public static string DateTime(DateTime d, bool seconds = false, DateTimeStyle? style = null) =>
        (style ?? Style) switch
        {
            DateTimeStyle.Iso => d.ToString(seconds ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            DateTimeStyle.Tr => d.ToString(seconds ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy HH:mm", Culture),
            _ => Fmt(d, Patterns().Date) + " " + Fmt(d, seconds ? Patterns().TimeSec : Patterns().Time),
        };

    /// <summary>Tr modunda kültürün 'g' kalıbı; diğer modlarda <see cref="DateTime(System.DateTime, bool, DateTimeStyle?)"/>.</summary>
    public static string CultureDateTime(DateTime d)
    {
        // Only Tr uses the culture's general short pattern here; Iso and Default both go through
        // DateTime without seconds.
        if (Style != DateTimeStyle.Tr) return DateTime(d);
        return d.ToString("g", Culture);
    }

    /// <summary>Moda göre tarih (dd.MM.yyyy klasiğinin yerini alır).
    /// style: verilirse ayardaki mod yerine o kullanılır.</summary>
    public static string Date(DateTime d, DateTimeStyle? style = null) =>
        (style ?? Style) switch
        {
            DateTimeStyle.Iso => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTimeStyle.Tr => d.ToString("dd.MM.yyyy", Culture),
            _ => Fmt(d, Patterns().Date),
        };

    /// <summary>Moda göre saat (HH:mm:ss/HH:mm klasiğinin yerini alır).
    /// style: verilirse ayardaki mod yerine o kullanılır.</summary>
    public static string Time(DateTime d, bool seconds = true, DateTimeStyle? style = null) =>
        (style ?? Style) switch
        {
            DateTimeStyle.Iso => d.ToString(seconds ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture),
            DateTimeStyle.Tr => d.ToString(seconds ? "HH:mm:ss" : "HH:mm", Culture),
            _ => Fmt(d, seconds ? Patterns().TimeSec : Patterns().Time),
        };

    /// <summary>Moda göre yılsız kısa tarih-saat (gg.aa ss:dd).
    /// style: verilirse ayardaki mod yerine o kullanılır.</summary>
    public static string ShortDateTime(DateTime d, DateTimeStyle? style = null) =>
        (style ?? Style) switch
        {
            DateTimeStyle.Iso => d.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture),
            DateTimeStyle.Tr => d.ToString("dd.MM HH:mm", Culture),
            _ => Fmt(d, DropYear(Patterns().Date)) + " " + Fmt(d, Patterns().Time),
        };

    /// <summary>String.Format("{0:...}") yolundan geçen eski çağrılar için:
    /// tanıdık eski kalıplar ayardaki moda göre çevrilir, geri kalanı
    /// CurrentCulture (Tr'de tıpatıp eski davranış).</summary>
    public static readonly IFormatProvider Provider = new LegacyProvider();

    /// <summary>
    /// String.Format asks the provider for an ICustomFormatter and then calls Format once per
    /// placeholder with that placeholder's format text, so returning this for that type alone
    /// routes every argument through Format.
    /// </summary>
    private sealed class LegacyProvider : IFormatProvider, ICustomFormatter
    {
        public object? GetFormat(Type? t) => t == typeof(ICustomFormatter) ? this : null;
        public string Format(string? format, object? arg, IFormatProvider? provider)
        {
            // Only a DateTime whose format is one of the recognised old patterns gets the
            // mode-aware text; in Tr mode, or for an unknown or missing format, it falls through.
            if (arg is DateTime d && MapLegacy(d, format ?? "", Style) is { } m) return m;
            // Fallthrough values are formatted with their own format under the current culture, so
            // "{0:N0}" on a number still works; other objects use ToString and null becomes an
            // empty string.
            return (arg as IFormattable)?.ToString(format, Culture) ?? arg?.ToString() ?? "";
        }
    }
}
