using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>One-line failure text for reports and notes.</summary>
public static class DiagInfo
{
    /// <summary>
    /// The message followed by the messages of its inner exceptions that add something ("a → b"),
    /// at most four levels, with session secrets masked. An exception without a message is named
    /// by its type, so the line is never empty.
    /// </summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? e = ex; e is not null && parts.Count < 4; e = e.InnerException)
        {
            var m = string.IsNullOrWhiteSpace(e.Message) ? e.GetType().Name : e.Message.Trim();
            // Wrappers often repeat or embed the inner message; only new text is added.
            if (!parts.Any(p => p.Contains(m, StringComparison.Ordinal))) parts.Add(m);
        }
        return SessionSecretMask.MaskAll(string.Join(" → ", parts));
    }
}
