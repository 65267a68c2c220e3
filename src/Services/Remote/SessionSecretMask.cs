/*
 * Keeps a per-session list of secrets and replaces any case-insensitive occurrence of them in text
 * with ***. Each instance registers itself through a weak reference in a shared static list, so
 * MaskAll can mask with the secrets of every mask still alive, while collected masks are pruned as
 * new ones are created. MaskWith collects every hit, merges overlapping or touching hits, and
 * writes one placeholder for each merged span.
 */
using FluentFTP;

namespace ObnoTra.Services.Remote;

/// <summary>Oturum sırlarını sunucu yanıtlarında ve hata metinlerinde maskeler; MaskAll canlı tüm maskeleri uygular.</summary>
public sealed class SessionSecretMask
{
    public SessionSecretMask()
    {
        lock (Live)
        {
            // Dead references are pruned only here, when a new mask is created.
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            Live.Add(new WeakReference<SessionSecretMask>(this));
        }
    }
    public const string Placeholder = "***";
    readonly object _lock = new();
    string[] _secrets = Array.Empty<string>();
    static readonly List<WeakReference<SessionSecretMask>> Live = new();

    public static string UserMessage(Exception? ex) => MaskAll(ex?.Message);

    /// <summary>Metni canlı tüm maskelerin sırlarıyla maskeler.</summary>
    public static string MaskAll(string? text)
    {
        // Null becomes an empty string, and an empty text is returned as is.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var all = new List<string>();
        lock (Live)
        {
            foreach (var w in Live)
                if (w.TryGetTarget(out var m)) all.AddRange(m._secrets);
        }
        return MaskWith(text, all);
    }

    // Örtüşen eşleşmeler tek bir maske aralığında birleştirilir.
    internal static string MaskWith(string text, IEnumerable<string> secrets)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Empty secrets and case-insensitive duplicates are dropped before the search.
        var list = secrets.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return text;
        var hits = new List<(int S, int E)>();
        foreach (var s in list)
        {
            // The scan moves on by one character, so overlapping occurrences of the same secret
            // are all found.
            for (int i = text.IndexOf(s, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = i + 1 < text.Length ? text.IndexOf(s, i + 1, StringComparison.OrdinalIgnoreCase) : -1)
                hits.Add((i, i + s.Length));
        }
        if (hits.Count == 0) return text;
        hits.Sort((a, b) => a.S.CompareTo(b.S));
        var sb = new System.Text.StringBuilder(text.Length);
        int from = 0, cs = hits[0].S, ce = hits[0].E;
        foreach (var (s, e) in hits.Skip(1))
        {
            // Spans merge when they overlap or touch: in "abcdef", hits for "bcd" (1..4) and "cde"
            // (2..5) become one span, giving "a***f".
            if (s <= ce) { if (e > ce) ce = e; }
            else { sb.Append(text, from, cs - from).Append(Placeholder); from = ce; cs = s; ce = e; }
        }
        sb.Append(text, from, cs - from).Append(Placeholder);
        from = ce;
        sb.Append(text, from, text.Length - from);
        return sb.ToString();
    }

    public void Add(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return;
        var trimmed = secret.Trim();
        // A padded secret also registers its trimmed form, so both " pw " and "pw" get masked.
        if (trimmed.Length > 0 && trimmed != secret) Add(trimmed);
        lock (_lock)
        {
            // A secret already present under any letter case is not added again.
            if (_secrets.Contains(secret, StringComparer.OrdinalIgnoreCase)) return;
            _secrets = _secrets.Append(secret).OrderByDescending(x => x.Length).ToArray();
        }
    }

    public bool IsEmpty => _secrets.Length == 0;
    public string Mask(string? text) => MaskWith(text ?? "", _secrets);

    /// <summary>
    /// Builds a new reply carrying only Code, Message and InfoMessages, with both texts masked.
    /// </summary>
    public FtpReply Mask(FtpReply r) => new()
    { Code = r.Code, Message = Mask(r.Message), InfoMessages = Mask(r.InfoMessages) };
}
