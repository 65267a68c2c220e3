/*
 * Turns an external import batch into saved sites and SSH host key pre-approvals. MarkDuplicates
 * and ResolveTrust flag batch entries and host keys against the existing site tree and stored
 * pins. Apply copies the included sites into a named top folder, registering an undo action for
 * each change. ApplyHostKeysAndSave writes pre-approved keys and restores the previous map if
 * saving throws.
 */
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTra.Services.Importers;

/// <summary>ImportBatch → kaydedilmiş ağaç (+ isteğe bağlı toplu güven).</summary>
public static class ExternalImport
{
    /// <summary>
    /// A candidate counts as a duplicate when its SourceKey matches a saved site from the same
    /// source. For the "filezilla" source, a matching name with any saved filezilla site also
    /// counts. Duplicates are unticked, and candidates without a SourceKey are never marked.
    /// </summary>
    public static void MarkDuplicates(ImportBatch b, SiteFolder root)
    {
        var keys = root.AllSites()
            .Where(s => s.Source == b.Source && s.SourceKey is not null)
            .Select(s => s.SourceKey!).ToHashSet(StringComparer.Ordinal);
        var fzNames = b.Source == "filezilla"
            ? root.AllSites().Where(s => s.Source == "filezilla").Select(s => s.Name).ToHashSet(StringComparer.Ordinal)
            : null;
        foreach (var c in b.Sites)
            if (c.Site.SourceKey is not null && (keys.Contains(c.Site.SourceKey) || (fzNames != null && fzNames.Contains(c.Site.Name))))
            { c.Duplicate = true; c.Include = false; }
    }

    /// <summary>
    /// For each host key, gathers trust ids from batch and saved SFTP sites on the same trust host
    /// and port, each paired with its jump site. More than one distinct trust key makes the host
    /// key ambiguous and untrusted. Otherwise stored pins decide whether it is already known or a
    /// conflict.
    /// </summary>
    public static void ResolveTrust(ImportBatch b, SiteFolder root, Settings settings)
    {
        var all = root.AllSites().ToList();
        var byId = all.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        // Only the first candidate per Key is kept for jump lookups.
        var cand = b.Sites.GroupBy(c => c.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var k in b.HostKeys)
        {
            var ids = new List<(HostKeyTrust.TrustId id, Site? loc)>();
            foreach (var c in b.Sites.Where(c => c.Site.Protocol == Protocol.Sftp && c.Site.Port == k.Port && HostKeyTrust.TrustHost(c.Site.Host) == k.Host))
            {
                var loc = c.JumpKey != null && cand.TryGetValue(c.JumpKey, out var jc) ? jc.Site : null;
                ids.Add((HostKeyTrust.IdFor(c.Site, loc), loc));
            }
            foreach (var s in all.Where(s => s.Protocol == Protocol.Sftp && s.Port == k.Port && HostKeyTrust.TrustHost(s.Host) == k.Host))
            {
                Site? loc = null;
                if (s.UsesJump)
                {
                    // A saved site whose jump site is not in the tree adds no id.
                    if (!byId.TryGetValue(s.JumpSiteId!.Value, out loc)) continue;
                }
                ids.Add((HostKeyTrust.IdFor(s, loc), loc));
            }
            // With no matching site, a bare SFTP site with the key's host and port still yields a
            // direct trust id.
            if (ids.Count == 0)
                ids.Add((HostKeyTrust.IdFor(new Site { Protocol = Protocol.Sftp, Host = k.Host, Port = k.Port }, null), null));
            var keysFor = ids.Select(x => x.id.Key).Distinct(StringComparer.Ordinal).ToList();
            // For example, one direct site and one reached through a jump host give two keys, so
            // the key is ambiguous.
            if (keysFor.Count > 1) { k.Ambiguous = true; k.Trust = false; continue; }
            k.TrustKey = keysFor[0];
            var viaName = ids.FirstOrDefault(x => x.loc != null && x.id.Key.Contains('@')).loc;
            if (viaName != null) k.Via = $"{viaName.Host}:{viaName.Port}";
            var prior = ids.SelectMany(x => HostKeyTrust.Pins(settings, x.id)).Distinct(StringComparer.Ordinal).ToList();
            // With no prior pins, Trust is left unchanged.
            if (prior.Count == 0) continue;
            if (prior.All(p => p == k.Fingerprint)) k.AlreadyKnown = true;
            else { k.Conflict = true; k.Trust = false; }
        }
    }


    /// <summary>
    /// Batch entries are yielded whatever their protocol, and saved sites only when SFTP.
    /// Duplicates are not removed.
    /// </summary>
    public static IEnumerable<(string Host, int Port)> HostCandidates(ImportBatch? b, SiteFolder root)
    {
        if (b != null) foreach (var c in b.Sites) yield return (c.Site.Host, c.Site.Port);
        foreach (var s in root.AllSites().Where(s => s.Protocol == Protocol.Sftp)) yield return (s.Host, s.Port);
    }

    public sealed record ApplyResult(int Added, int JumpsLinked, int Locked, int HostKeysApproved);

    public static ApplyResult Apply(ImportBatch b, SiteStore store, string folderName)
    {
        var chosen = b.Sites.Where(c => c.Include).ToList();
        var byKey = chosen.GroupBy(c => c.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        int links = 0;
        // Fresh Ids must be assigned before linking, because JumpSiteId copies the jump
        // candidate's new Id.
        foreach (var c in chosen) { c.Site.Id = System.Guid.NewGuid(); c.Site.PasswordProtected = null; c.Site.KeyPassphraseProtected = null; c.Site.ClientCertPasswordProtected = null; c.Site.AcceptAnyCertificate = false; c.Site.AllowServerCommands = false; c.Site.NoProxy = false; c.Site.Options = null; c.Site.SecretsVersion = 2; }
        foreach (var c in chosen)
        {
            if (c.JumpKey is null) continue;
            // A link needs both sites to be SFTP, the jump to be another included candidate, and
            // that jump to have no jump of its own. Otherwise the site is locked.
            if (byKey.TryGetValue(c.JumpKey, out var j) && !ReferenceEquals(j, c) && j.Site.Protocol == Protocol.Sftp && j.JumpKey is null && c.Site.Protocol == Protocol.Sftp)
            { c.Site.JumpSiteId = j.Site.Id; links++; }
            else { c.Site.JumpSiteId = null; SshConfigImporter.Lock(c, L10n.T("atlama sunucusu içe aktarılmadı ya da zincirli"), true); }
        }
        // Nothing is added to the store when no candidate is included.
        if (chosen.Count == 0) return new(0, links, 0, 0);
        var undo = new List<Action>();
        // The top folder is matched case-insensitively. A newly created one gets an undo that
        // removes it.
        var top = store.Root.Folders.FirstOrDefault(f => string.Equals(f.Name, folderName, System.StringComparison.OrdinalIgnoreCase));
        if (top is null) { var nf = top = store.GetOrCreateFolder(folderName); undo.Add(() => store.Root.Folders.Remove(nf)); }
        int lockedCount = 0;
        foreach (var c in chosen)
        {
            if (c.Site.IdentityNeedsSetup || c.Site.ReconfigureNotice != null) lockedCount++;
            // Path depth is capped at 32 segments for filezilla and 8 for other sources.
            var folder = SubFolder(top, c.Folder, undo, b.Source == "filezilla" ? 32 : 8);
            folder.Sites.Add(c.Site);
            var site = c.Site;
            undo.Add(() => folder.Sites.Remove(site));
        }
        store.SaveOrUndo(undo);
        // HostKeysApproved is always 0 here, because host keys go through ApplyHostKeys.
        return new ApplyResult(chosen.Count, links, lockedCount, 0);
    }

    /// <summary>
    /// Splits the path on '/', trimming and dropping empty segments, so "a//b/ c" yields a, b, c.
    /// Names are matched case-sensitively, and each folder created gets an undo.
    /// </summary>
    private static SiteFolder SubFolder(SiteFolder root, string path, List<Action> undo, int maxDepth)
    {
        if (string.IsNullOrWhiteSpace(path)) return root;
        var cur = root;
        foreach (var raw in path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(maxDepth))
        {
            var name = ImportText.SafeName(raw, "?");
            var f = cur.Folders.FirstOrDefault(fo => fo.Name == name);
            if (f is null)
            {
                f = new SiteFolder { Name = name };
                cur.Folders.Add(f);
                var parent = cur; var created = f;
                undo.Add(() => parent.Folders.Remove(created));
            }
            cur = f;
        }
        return cur;
    }

    /// <summary>
    /// Kullanıcının işaretlediği sunucu anahtarlarını ön-onay olarak yazar;
    /// anahtarı zaten bilinen sunucular atlanır.
    /// </summary>
    public static int ApplyHostKeys(IEnumerable<HostKeyCandidate> keys, Settings settings)
    {
        int n = 0;
        foreach (var k in keys)
        {
            // Skips any key that is unticked, conflicting, already known, ambiguous or has no
            // trust key.
            if (!k.Trust || k.Conflict || k.AlreadyKnown || k.Ambiguous || k.TrustKey is null) continue;
            var hk = k.TrustKey;
            // A non-empty known key for the same trust key wins over any pre-approval.
            if (settings.KnownHostKeys.TryGetValue(hk, out var existing) && !string.IsNullOrEmpty(existing)) continue;
            if (!settings.PreApprovedHostKeys.TryGetValue(hk, out var l) || l == null) settings.PreApprovedHostKeys[hk] = l = new List<string>();
            string ent = k.KeyType + " " + k.Fingerprint;
            // Entries are stored as "KeyType Fingerprint", at most 8 per trust key. Only new
            // entries are counted.
            if (!l.Contains(ent) && l.Count < 8) { l.Add(ent); n++; }
        }
        return n;
    }

    public static int ApplyHostKeysAndSave(IEnumerable<HostKeyCandidate> keys, Settings settings, Action? save = null)
    {
        // Each list is copied, so Adds made in place can be reverted.
        var before = settings.PreApprovedHostKeys.ToDictionary(kv => kv.Key, kv => kv.Value == null ? null : kv.Value.ToList(), StringComparer.Ordinal);
        var n = ApplyHostKeys(keys, settings);
        if (n == 0) return 0;
        // Defaults to settings.Save. If it throws, the snapshot replaces the whole map before the
        // exception is rethrown.
        try { (save ?? settings.Save).Invoke(); }
        catch
        {
            settings.PreApprovedHostKeys.Clear();
            foreach (var (hk, l) in before) settings.PreApprovedHostKeys[hk] = l;
            throw;
        }
        return n;
    }
}
