/*
 * Turns a mask string into tokens, each holding an optional anchored name regex and size or date
 * conditions, and tests file names and conditions against them. Parse splits the entries; each
 * entry is either a raw "re:" pattern or is cut at its first '<' or '>' into a wildcard name part
 * and a condition tail. TryParseConditions reads that tail one operator at a time and hands each
 * value to TryParseValue. A bad entry adds a localized message to the caller's error list and is
 * skipped, so the other entries still apply. NameMatches and Condition.Test return null when no
 * verdict is possible, and PanelRegex builds one name-only regex for panel filters.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObnoTra.Services;

/// <summary>
/// WinSCP tarzı dosya maskeleri: aktarımda ; satır sonu ve sekme ile ayrılır, * ? yıldız kalıbı,
/// <c>re:</c> düzenli ifade ve koşullar &gt;10M &lt;1K &gt;=7D &lt;2026-01-01.
/// Boyut birimleri B K M G T (1024). Ondalık ayrıcı '.';
/// '10M' büyük harf duyarsızdır. Bozuk ifadeler hata listesine eklenir.
/// </summary>
public static class FileMask
{
    /// <summary>
    /// Space and comma are not separators here, so a transfer entry such as "my file.txt" stays
    /// whole; panel masks do split on them.
    /// </summary>
    public static readonly char[] TransferSeparators = { ';', '\r', '\n', '\t' };
    public static readonly char[] PanelSeparators = { ';', ',', ' ' };

    /// <summary>Bir maske ifadesi. Conditions boş ise koşulsuz.</summary>
    public sealed class Token
    {
        public string Raw { get; init; } = "";
        public Regex? Name { get; init; }
        public bool IsRegex { get; init; }
        public IReadOnlyList<Condition> Conditions { get; init; } = Array.Empty<Condition>();
    }

    public enum Op { Gt, Ge, Lt, Le }

    /// <summary>Tek koşul. Süreler şimdiye göre: N (dakika), D, W, H, S, Y.</summary>
    public sealed class Condition
    {
        public string Raw { get; init; } = "";
        public Op Op { get; init; }
        public bool IsSize { get; init; }
        public long Bytes { get; init; }
        public DateTime? Absolute { get; init; }
        public int Amount { get; init; }
        /// <summary>
        /// TryParseValue stores this upper-cased; any other character makes Threshold return now
        /// unchanged.
        /// </summary>
        public char Unit { get; init; }                // S N H D W Y

        /// <summary>
        /// An absolute date wins; otherwise the result counts back from now, e.g. Amount 7 and Unit
        /// 'D' at 10:00 give 10:00 seven days earlier, and 'W' multiplies by seven days.
        /// </summary>
        public DateTime Threshold(DateTime now)
        {
            if (Absolute.HasValue)
                return Absolute.Value;
            // Amounts up to 999,999,999 can push the result before the earliest DateTime, and the
            // Add methods then throw.
            try
            {
                return Unit switch
                {
                    'S' => now.AddSeconds(-Amount),
                    'N' => now.AddMinutes(-Amount),
                    'H' => now.AddHours(-Amount),
                    'D' => now.AddDays(-Amount),
                    'W' => now.AddDays(-7.0 * Amount),
                    'Y' => now.AddYears(-Amount),
                    _ => now
                };
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;              // çıkılamaz kadar uzak geçmiş
            }
        }

        /// <summary>True=dosya koşulu sağlıyor. Boyut bilinmiyorsa ya da tarih yoksa null (yargı dışı).</summary>
        public bool? Test(long size, DateTime? modified, DateTime now)
        {
            // A negative size means unknown. For ">10M", Bytes is 10485760, so a 2000000-byte file
            // compares below it and the test is false.
            if (IsSize)
                return size < 0 ? null : Cmp(size.CompareTo(Bytes));
            if (modified is not DateTime mod)
                return null;
            // With a relative threshold, ">7D" holds for files modified after the point seven days
            // ago, which means files newer than seven days.
            return Cmp(mod.CompareTo(Threshold(now)));
        }

        /// <summary>
        /// Maps the sign of CompareTo onto the operator; the default arm serves Op.Le.
        /// </summary>
        bool Cmp(int c) => Op switch
        {
            Op.Gt => c > 0,
            Op.Ge => c >= 0,
            Op.Lt => c < 0,
            _ => c <= 0
        };
    }

    /// <summary>
    /// Only a pre-filter: "2026-13-45" passes here, and TryParseExact with DateFormats rejects it.
    /// The one- or two-digit hour matches both the H and HH formats.
    /// </summary>
    static readonly Regex DateRx = new(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}([ T][0-9]{1,2}:[0-9]{2}(:[0-9]{2})?)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// At most nine digits, so the amount always fits in an int.
    /// </summary>
    static readonly Regex RelRx = new(@"^([0-9]{1,9})\s*([SsNnHhDdWwYy])$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The unit is an optional letter plus an optional B, so "10", "10M", "10MB" and "512B" all
    /// match.
    /// </summary>
    static readonly Regex SizeRx = new(@"^([0-9]{1,15}(?:\.[0-9]{1,6})?)\s*([KkMmGgTt]?[Bb]?)$", RegexOptions.CultureInvariant);
    static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-ddTHH:mm",
        "yyyy-MM-ddTH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd H:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTH:mm:ss" };

    /// <summary>
    /// İfadelerin kümesini ayrıştırır. Bozuk ifadeler errors'a eklenir ve atlanır.
    /// </summary>
    public static List<Token> Parse(string masks, char[] separators, bool caseSensitive,
        TimeSpan timeout, List<string> errors)
    {
        var list = new List<Token>();
        if (string.IsNullOrWhiteSpace(masks))
            return list;
        RegexOptions opts = RegexOptions.CultureInvariant
            | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        // RemoveEmptyEntries drops runs of adjacent separators; whitespace-only entries are caught
        // by the Trim check below.
        foreach (string raw in masks.Split(separators, StringSplitOptions.RemoveEmptyEntries))
        {
            string m = raw.Trim();
            if (m.Length == 0)
                continue;

            if (m.StartsWith("re:", StringComparison.OrdinalIgnoreCase))
            {
                // Only leading blanks are trimmed, so trailing spaces stay part of the pattern.
                // Substring(3) removes the prefix in any letter case.
                string pat = raw.TrimStart().Substring(3);
                // A bare "re:" is skipped without an error.
                if (pat.Length == 0)
                    continue;
                try
                {
                    // The timeout goes into each regex so that NameMatches can give null instead
                    // of hanging.
                    list.Add(new Token { Raw = m, Name = new Regex(pat, opts, timeout), IsRegex = true });
                }
                catch (ArgumentException ex)
                {
                    errors.Add(string.Format(L10n.T("Geçersiz düzenli ifade '{0}': {1}"), m, ex.Message));
                }
                continue;
            }

            // The first '<' or '>' ends the name, e.g. "*.log>10M<1G" gives name "*.log" and tail
            // ">10M<1G"; a name therefore cannot contain these characters.
            int cond = m.IndexOfAny(new[] { '<', '>' });
            string namePart = cond < 0 ? m : m.Substring(0, cond).Trim();
            // Ad parçası NFC biçimine getirilir; düz desenler NFC ada karşı denenir.
            string namePartR = MirrorPlan.Nfc(namePart);
            var conds = new List<Condition>();
            // One bad condition drops the whole entry, name part included.
            if (cond >= 0 && !TryParseConditions(m.Substring(cond), conds, out string? err))
            {
                errors.Add(string.Format(L10n.T("Geçersiz maske '{0}': {1}"), m, err));
                continue;
            }
            Regex? name = null;
            // An empty or "*" name leaves Name null, which NameMatches counts as a match, so
            // ">10M" alone applies to every name.
            if (namePartR.Length > 0 && namePartR != "*")
            {
                // Escape first, then restore the wildcards: "a*.t?t" becomes "^a.*\.t.t$".
                string pat = "^" + Regex.Escape(namePartR).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                try { name = new Regex(pat, opts, timeout); }
                catch (ArgumentException ex) { errors.Add(string.Format(L10n.T("Geçersiz maske '{0}': {1}"), m, ex.Message)); continue; }
            }
            list.Add(new Token { Raw = m, Name = name, Conditions = conds });
        }
        return list;
    }

    /// <summary>
    /// Bir boyut/tarih koşulları dizisini ayrıştırır (örn. ">10M <1K >=7D <2026-01-01" veya "<7D").
    /// </summary>
    public static bool TryParseConditions(string text, List<Condition> into, out string? error)
    {
        error = null;
        int p = 0;
        text = text.Trim();
        if (text.Length == 0)
        {
            error = L10n.T("koşul boş");
            return false;
        }
        // Each pass reads one operator and its value up to the next operator. For ">=7D <1G", Ge
        // takes "7D", then Lt takes "1G".
        while (p < text.Length && (text[p] == '<' || text[p] == '>'))
        {
            Op op = text[p] == '>' ? (p + 1 < text.Length && text[p + 1] == '=' ? Op.Ge : Op.Gt)
                                  : (p + 1 < text.Length && text[p + 1] == '=' ? Op.Le : Op.Lt);
            p += op == Op.Ge || op == Op.Le ? 2 : 1;
            // Dates and sizes never contain '<' or '>', so the next operator safely ends the
            // value.
            int end = text.IndexOfAny(new[] { '<', '>' }, p);
            string value = (end < 0 ? text[p..] : text[p..end]).Trim();
            p = end < 0 ? text.Length : end;
            string opText = (op == Op.Gt || op == Op.Ge ? ">" : "<") + (op == Op.Ge || op == Op.Le ? "=" : "");
            if (value.Length == 0)
            {
                error = string.Format(L10n.T("'{0}' işlecinden sonra değer yok"), opText);
                return false;
            }
            if (!TryParseValue(value, op, opText, out Condition? c, out error))
                return false;
            // Conditions are appended in text order to the caller's list.
            into.Add(c!);
        }
        // Reached with leftover text only when that text does not start with an operator, e.g.
        // "10M" given without '>' or '<'.
        if (p < text.Length)
        {
            error = string.Format(L10n.T("'{0}' beklenmiyor; koşul > >= < <= ile başlamalı"), text[p..]);
            return false;
        }
        return true;
    }

    static bool TryParseValue(string value, Op op, string opText, out Condition? cond, out string? error)
    {
        cond = null;
        error = null;
        string raw = opText + value;
        // ASCII olmayan rakamlar reddedilir.
        foreach (char ch in value)
            if (char.IsDigit(ch) && !char.IsAsciiDigit(ch))
            {
                error = string.Format(L10n.T("'{0}' içinde desteklenmeyen rakam var: yalnız 0-9 (ASCII) rakamları kullanın"), value);
                return false;
            }
        // The checks run in this order: absolute date, then relative time, then size. Their unit
        // letters do not overlap, so at most one form fits.
        if (DateRx.IsMatch(value))
        {
            // The parsed time has no time-zone marking and is compared as it stands with the
            // file's modified time.
            if (!DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime dt))
            {
                error = string.Format(L10n.T("geçersiz tarih '{0}' (örnek: >=2026-01-01, <7D)"), value);
                return false;
            }
            cond = new Condition { Op = op, IsSize = false, Absolute = dt, Raw = raw };
            return true;
        }
        var rel = RelRx.Match(value);
        if (rel.Success)
        {
            if (!int.TryParse(rel.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int amount))
            {
                error = string.Format(L10n.T("geçersiz süre '{0}' (örnek: <7D, >=12H)"), value);
                return false;
            }
            cond = new Condition { Op = op, IsSize = false, Amount = amount,
                Unit = char.ToUpperInvariant(rel.Groups[2].Value[0]), Raw = raw };
            return true;
        }
        var size = SizeRx.Match(value);
        if (size.Success)
        {
            // AllowDecimalPoint rejects signs and group separators; SizeRx has already limited the
            // digits.
            if (!decimal.TryParse(size.Groups[1].Value, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out decimal num))
            {
                error = string.Format(L10n.T("geçersiz boyut '{0}' (örnek: >10M, <1K, >=2G)"), value);
                return false;
            }
            string u = size.Groups[2].Value.ToUpperInvariant();
            // "K" and "KB" mean the same; empty or "B" means plain bytes.
            decimal mult = u.Length == 0 || u == "B" ? 1
                : u[0] switch { 'K' => 1024, 'M' => 1048576, 'G' => 1073741824, 'T' => 1099511627776M, _ => -1 };
            if (mult < 0)
            {
                error = string.Format(L10n.T("geçersiz boyut '{0}' (örnek: >10M, <1K, >=2G)"), value);
                return false;
            }
            // "1.5K" gives 1.5 × 1024 = 1536. Decimal holds even 15 digits times 2^40, so the
            // overflow check below runs before any cast.
            decimal bytes = num * mult;
            if (bytes > long.MaxValue)
            {
                error = string.Format(L10n.T("boyut çok büyük: '{0}'"), value);
                return false;
            }
            // Fractions are floored, e.g. "0.001K" is 1.024, which stores 1 byte.
            cond = new Condition { Op = op, IsSize = true, Bytes = (long)decimal.Floor(bytes), Raw = raw };
            return true;
        }
        error = string.Format(L10n.T("'{0}' anlaşılmadı: boyut (10M, 1K, 2G), tarih (2026-01-01) ya da göreli süre (7D, 12H) olmalı"), value);
        return false;
    }

    /// <summary>Desen, dosya adıyla eşleşiyor mu? (re: üyeler ham ada; düz desenler NFC ada karşı denenir.)</summary>
    public static bool? NameMatches(Token t, string name)
    {
        if (t.Name is null)
            return true;
        // Plain patterns were built from the normalized name part, so the file name is normalized
        // the same way before matching.
        string subject = t.IsRegex ? name : MirrorPlan.Nfc(name);
        // A match that runs past the token's timeout gives null, leaving the decision to the
        // caller.
        try { return t.Name.IsMatch(subject); }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>
    /// Panel filtresi maskesinden (yalnız ad; ';' ',' ve boşlukla ayrılır) regex üretir.
    /// Boş ya da geçersiz desende null döner.
    /// </summary>
    public static Regex? PanelRegex(string mask, bool caseSensitive = false)
    {
        // Empty or separator-only input gives no parts and returns null.
        string[] parts = mask.Split(PanelSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;
        // Each part becomes an anchored wildcard pattern, joined as alternatives, e.g. "*.txt
        // *.md" becomes "^.*\.txt$|^.*\.md$". Conditions and "re:" are not treated specially here.
        string pat = string.Join("|", parts.Select(p => "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));
        try
        {
            // The fixed 100 ms limit means matching with this regex can throw
            // RegexMatchTimeoutException.
            return new Regex(pat, (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }
        catch (ArgumentException) { return null; }
    }

}
