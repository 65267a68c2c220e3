/*
 * Searches a file's bytes for a plain or regex term and returns either the first matching line as
 * a trimmed preview or the reason the file was skipped. Build turns the user's term and options
 * into a Regex with a 500 ms match timeout, and Find reports SkippedTimeout when that timeout
 * fires.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ObnoTra.Services;

/// <summary>Dosya içeriğinde düz metin/regex arama; ilk eşleşen satırı önizleme olarak döner.</summary>
public static class ContentMatch
{
    private const int BinaryProbeBytes = 8000;

    public enum Outcome
    {
        NoMatch = 0,
        Match = 1,
        SkippedBinary = 2,
        SkippedTimeout = 3,
    }

    public sealed record Result(ContentMatch.Outcome Outcome, string Preview)
    {
        public bool IsMatch => Outcome == ContentMatch.Outcome.Match;
    }

    /// <summary>İlk baytlarda NUL varsa ikili sayılır ve atlanır; regex zaman aşımı da atlanmış sayılır.</summary>
    public static Result Find(byte[] bytes, Regex pattern, int previewLimit = 160)
    {
        // Only the first 8000 bytes are probed, so a NUL later in the file does not mark it
        // binary.
        int n = Math.Min(bytes.Length, BinaryProbeBytes);
        for (int i = 0; i < n; i++)
            if (bytes[i] == 0) return new Result(Outcome.SkippedBinary, "");

        string text;
        try { text = Encoding.UTF8.GetString(bytes); }
        catch { return new Result(Outcome.NoMatch, ""); }

        try
        {
            // The whole text is tested first so a file with no match costs one scan; when the
            // match spans a newline no single line matches and the fallback label is returned. A
            // 200-character line is cut to its first 160 characters plus an ellipsis.
            if (!pattern.IsMatch(text)) return new Result(Outcome.NoMatch, "");
            foreach (var line in text.Split('\n'))
            {
                if (!pattern.IsMatch(line)) continue;
                var trimmed = line.Trim('\r', ' ', '\t');
                return new Result(Outcome.Match,
                    trimmed.Length > previewLimit ? trimmed[..previewLimit] + "…" : trimmed);
            }
            // Eşleşme satır sınırını aşıyor: önizlenecek tek satır yok.
            return new Result(Outcome.Match, L10n.T("(eşleşti)"));
        }
        catch (RegexMatchTimeoutException)
        {
            return new Result(Outcome.SkippedTimeout, "");
        }
    }

    /// <summary>Arama desenini kurar; boş terimde null, geçersiz regex'te null + hata iletisi.</summary>
    public static Regex? Build(string term, bool useRegex, bool caseSensitive, out string? error)
    {
        error = null;
        // An empty term returns null with error still null, which lets callers tell an empty
        // search from an invalid pattern; a plain term is escaped so characters such as '.' or '('
        // match literally.
        if (string.IsNullOrEmpty(term)) return null;
        var options = RegexOptions.CultureInvariant | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        try
        {
            return new Regex(useRegex ? term : Regex.Escape(term), options, TimeSpan.FromMilliseconds(500));
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
