using ObnoTra.Models;

namespace ObnoTra.Services.Importers;

/// <summary>
/// The lock every importer applies when a session used something obnoTra does not carry across.
/// The imported site is kept, but it must not quietly connect another way than the source did.
/// </summary>
public static class SshConfigImporter
{
    /// <summary>
    /// Marks the candidate's site as needing setup, with the reason in the preview row, in the
    /// site's Notes and as its reconfigure notice (which ExternalImport.Apply counts as locked).
    /// recoverable: the lost part is a route (jump host, proxy, tunnel) the user can pick again in
    /// the Site Manager, which lifts RouteNeedsSetup. Otherwise the identity (a key file that is
    /// never read on import) is what must be chosen again: IdentityNeedsSetup.
    /// </summary>
    public static void Lock(ImportCandidate c, string reason, bool recoverable)
    {
        var s = c.Site;
        // The same reason twice (a batch-wide lock over a session lock) is noted once.
        if (!c.Notes.Contains(reason))
        {
            c.Notes.Add(reason);
            s.Notes = (string.IsNullOrWhiteSpace(s.Notes) ? "" : s.Notes.TrimEnd() + "\n") + reason;
            s.ReconfigureNotice = string.IsNullOrEmpty(s.ReconfigureNotice) ? reason : s.ReconfigureNotice + "\n" + reason;
        }
        if (recoverable) s.RouteNeedsSetup = true;
        else s.IdentityNeedsSetup = true;
    }
}
