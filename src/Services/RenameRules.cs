using System.Globalization;
using System.Text.RegularExpressions;

namespace ObnoTra.Services;

/// <summary>
/// Toplu yeniden adlandırma kuralları.
/// Kurallar satır satır <c>kaynak=hedef</c> biçimindedir: kaynakta <c>*</c> her
/// şeyi, <c>?</c> tek karakteri tutar; hedefteki her <c>*</c> veya <c>?</c> sıradaki
/// yakalamayla değiştirilir. Hedef olarak özel değerler vardır:
/// <c>:lower</c>, <c>:upper</c>, <c>:nospace</c> (boşlukları alt çizgiye çevirir),
/// <c>:ascii</c> ve <c>:web</c>.
/// </summary>
public static class RenameRules
{
    /// <summary>Derlenmiş bir kural.</summary>
    public sealed record Rule(string Source, string Target, Regex Matcher);

    /// <summary>
    /// Metni kurallara ayırır: boş satırlar ve # ile başlayanlar atlanır; ilk <c>=</c>
    /// kaynağı hedeften ayırır. Kaynağı veya hedefi boş olan satırlar atlanır.
    /// </summary>
    public static List<Rule> Parse(string text)
    {
        var rules = new List<Rule>();
        // Lines end at '\n'. The Trim below also removes a trailing '\r'.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var i = line.IndexOf('=');
            // Lines with no '=' (-1) or a leading '=' (0) are not rules. Only the first '='
            // splits, so "a=b=c" has the target "b=c".
            if (i <= 0) continue;
            var source = line[..i].Trim();
            var target = line[(i + 1)..].Trim();
            if (source.Length == 0 || target.Length == 0) continue;
            rules.Add(new Rule(source, target, ToRegex(source)));
        }
        return rules;
    }

    /// <summary>
    /// Joker desenini büyük/küçük harf duyarsız, zaman aşımlı bir düzenli ifadeye çevirir.
    /// </summary>
    private static Regex ToRegex(string pattern)
    {
        // The pattern is anchored at both ends, so it must cover the whole name. Each wildcard
        // becomes one capture group, in order.
        var re = new System.Text.StringBuilder("^");
        foreach (var c in pattern)
            switch (c)
            {
                case '*': re.Append("(.*)"); break;
                case '?': re.Append("(.)"); break;
                default: re.Append(Regex.Escape(c.ToString())); break;
            }
        // Example: "*.JPEG" also matches "photo.jpeg". A match running past 500 ms throws, and
        // Apply moves on to the next rule.
        return new Regex(re + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                         TimeSpan.FromMilliseconds(500));
    }

    /// <summary>İlk eşleşen kuralın sonucunu döner; hiçbiri eşleşmezse ad değişmez.</summary>
    public static string Apply(IReadOnlyList<Rule> rules, string name)
    {
        foreach (var rule in rules)
        {
            Match match;
            try { match = rule.Matcher.Match(name); }
            catch (RegexMatchTimeoutException) { continue; }
            // The first matching rule decides. If its result is rejected below, later rules are
            // not tried.
            if (!match.Success) continue;
            string newName = rule.Target switch
            {
                ":lower"    => name.ToLowerInvariant(),
                ":upper"    => name.ToUpperInvariant(),
                ":nospace"  => name.Replace(' ', '_'),
                ":ascii"    => Transliterate(name).Replace(' ', '_'),
                ":web"      => Transliterate(name).Replace(' ', '_').ToLowerInvariant(),
                _           => Substitute(rule.Target, match),
            };
            // Sonuç boşsa, yol ayırıcı içeriyorsa ya da "." / ".." ise ad değişmez.
            if (string.IsNullOrWhiteSpace(newName) || newName.IndexOfAny(['/', '\\']) >= 0
                || newName == "." || newName == "..")
                return name;
            return newName;
        }
        return name;
    }

    private static string Substitute(string target, Match m)
    {
        var sb = new System.Text.StringBuilder();
        var group = 1;
        foreach (var c in target)
        {
            if (c == '*' || c == '?')
            {
                // Target wildcards beyond the source's groups insert nothing. Example:
                // "img_*.png=photo_*.png" turns "img_01.png" into "photo_01.png".
                sb.Append(group < m.Groups.Count ? m.Groups[group].Value : "");
                group++;
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Harfleri ASCII karşılıklarına çevirir: Türkçe ve bazı özel harfler elle,
    /// diğerleri ayrıştırılıp aksan işaretleri atılarak.
    /// </summary>
    public static string Transliterate(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case 'ş': sb.Append('s'); continue;
                case 'Ş': sb.Append('S'); continue;
                case 'ğ': sb.Append('g'); continue;
                case 'Ğ': sb.Append('G'); continue;
                case 'ı': sb.Append('i'); continue;
                case 'İ': sb.Append('I'); continue;
                case 'ç': sb.Append('c'); continue;
                case 'Ç': sb.Append('C'); continue;
                case 'ö': sb.Append('o'); continue;
                case 'Ö': sb.Append('O'); continue;
                case 'ü': sb.Append('u'); continue;
                case 'Ü': sb.Append('U'); continue;
                case 'ß': sb.Append("ss"); continue;
                case 'æ': sb.Append("ae"); continue;
                case 'ø': sb.Append('o'); continue;
            }
            // FormD splits a base letter from its combining mark, and the mark is dropped: "é"
            // becomes "e". Characters with no decomposition are kept as they are.
            foreach (var part in c.ToString().Normalize(System.Text.NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(part) != UnicodeCategory.NonSpacingMark)
                    sb.Append(part);
        }
        return sb.ToString();
    }
}
