using ObnoTra.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObnoTra.Services;

/// <summary>
/// Owns the live site tree. Save writes the secret shadow first, then sites.json through a
/// temporary file, and raises Saved only after both succeed.
/// </summary>
public class SiteStore
{
    public SiteFolder Root { get; private set; } = new() { Name = "Siteler" };
    internal static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() } };
    /// <summary>Upper bound for files the importer reads: a corrupt or hostile
    /// multi-gigabyte export must not exhaust memory. No legitimate site
    /// export approaches this size.</summary>
    internal const int MaxImportBytes = 64 << 20;

    public void Load()
    {
        // A missing file is not an error: start empty and leave the disk untouched.
        if (!File.Exists(AppPaths.SitesFile)) { Root = new SiteFolder { Name = "Siteler" }; return; }
        try
        {
            string json = File.ReadAllText(AppPaths.SitesFile);
            Root = JsonSerializer.Deserialize<SiteFolder>(json, JsonOpts) ?? new SiteFolder { Name = "Siteler" };
            // One pass: legacy entries move to the local shadow; save once if any moved.
            if (SiteSecrets.MigrateAll(Root, SiteSecrets.ReadShadow()) > 0)
                try { Save(); } catch { }
        }
        catch (Exception)
        {
            // A file that cannot be read or parsed is copied aside with a ".bozuk-" plus
            // yyyyMMdd-HHmmss suffix before the tree is reset, so the next Save cannot overwrite
            // the only copy. Overwrite is on, so two failures within the same second do not throw.
            File.Copy(AppPaths.SitesFile, AppPaths.SitesFile + ".bozuk-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), true);
            Root = new SiteFolder { Name = "Siteler" };
        }
    }
    /// <summary>Run compensations in REVERSE order and rethrow: "couldn't
    /// save" must not leave the in-memory tree diverged from the disk.</summary>
    internal void SaveOrUndo(List<Action> undo)
    {
        try { Save(); }
        catch
        {
            // Undo runs newest first, and a failing step is swallowed so the rest still run. The
            // original save exception is what the caller sees.
            for (int i = undo.Count - 1; i >= 0; i--) { try { undo[i](); } catch { } }
            throw;
        }
    }

    /// <summary>Notifies that sites.json was written with this data, so a
    /// second window can pick up the change without restarting.</summary>
    public event Action<SiteStore>? Saved;

    public void Save()
    {
        // Writing ".tmp" and then moving it over the target means a crash mid-write leaves the
        // previous sites.json whole.
        string tmp = AppPaths.SitesFile + ".tmp";
        SiteSecrets.Stamp(Root);
        // The shadow holds the credentials: write it first and fail the whole
        // save if that is impossible.
        try { SiteSecrets.WriteShadow(Root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are rewrapped, naming just the shadow file name;
            // sites.json is then not written at all.
            throw new IOException(string.Format(L10n.T(
                "Site sır gölgesi yazılamadı ({0}); site kaydı yapılmadı."),
                Path.GetFileName(SiteSecrets.ShadowFile)), e);
        }
        File.WriteAllText(tmp, JsonSerializer.Serialize(Root, JsonOpts));
        File.Move(tmp, AppPaths.SitesFile, true);
        // A throwing handler reaches the caller of Save even though the disk is already updated.
        Saved?.Invoke(this);
    }

    public void ExportTo(string path) => ExportTo(path, includeSecrets: false);

    /// <summary>The caller decides on every export whether the credentials
    /// travel with the configuration. A secretless export drops only the
    /// secret-bearing members; site settings survive intact.</summary>
    public void ExportTo(string path, bool includeSecrets)
    {
        SiteSecrets.Stamp(Root);
        string json = JsonSerializer.Serialize(Root, JsonOpts);
        if (!includeSecrets)
        {
            // The JSON round trip yields a detached copy, so stripping secrets never touches the
            // live Root.
            var filtered = JsonSerializer.Deserialize<SiteFolder>(
                json, JsonOpts) ?? new SiteFolder();
            foreach (var s in filtered.AllSites())
            {
                s.PasswordProtected = null;
                s.ClientCertPasswordProtected = null;
                s.KeyPassphraseProtected = null;
                SiteOptions.StripSecrets(s);
            }
            json = JsonSerializer.Serialize(filtered, JsonOpts);
        }
        File.WriteAllText(path, json);
    }

    /// <summary>Result of an import. PasswordsDropped counts sites whose
    /// secret material the file claimed but that could not be carried over.</summary>
    public readonly record struct ImportSummary(int Added, int Hardened, int Insecure,
        IReadOnlyList<ImportClearNote> Cleared, int NeedsSetup,
        IReadOnlyList<string>? Rejected = null,
        int PasswordsDropped = 0);

    /// <summary>One cleared risk, named for the site it was decided on.</summary>
    public sealed record ImportClearNote(string Site, SiteShare.IdentityCleared What, bool NeedsSetup);

    /// <summary>Adds sites/folders from a file into Root without removing existing ones.</summary>
    public ImportSummary ImportMerge(string path)
    {
        // Nothing here touches the live tree and disk until both the structure
        // and every site were checked.
        var incoming = ParseTree(ImportReadLimited(path));
        var rejected = new List<string>();
        void Filter(SiteFolder f, bool folderOk)
        {
            // A site nobody can delete, rename, move or open is worse than a
            // rejected one — validate up front.
            foreach (var s in f.Sites.ToList())
            {
                // A bad folder name rejects every site below it, since folderOk stays false
                // downward. The folder itself is kept, emptied of sites.
                string? why = !folderOk ? L10n.T("klasör adı geçersiz") : Importers.ImportText.SiteFieldsProblem(s);
                if (why != null) { f.Sites.Remove(s); rejected.Add(Importers.ImportText.Quote(s.Name, 60) + ": " + why); }
            }
            foreach (var sub in f.Folders)
                Filter(sub, folderOk && Importers.ImportText.Clean(sub.Name, 200)
                                     && Importers.ImportText.IsNfc(sub.Name));
        }
        Filter(incoming, true);
        // Taken after rejection, so Added counts sites really merged: 10 before plus 3 accepted
        // gives 3.
        int before = Root.AllSites().Count();
        // Undo bookkeeping so a failed save leaves the in-memory tree equal to
        // its last committed state.
        var undo = new List<Action>();
        int insecure = 0, hardened = 0, needsSetup = 0, dropped = 0;
        var cleared = new List<ImportClearNote>();
        foreach (var s in incoming.AllSites())
        {
            // A transfer file is untrusted input: strip secret-bearing fields
            // before anything else looks at the site.
            if (DropImportedSecrets(s)) dropped++;
            // DropImportedSecrets runs first so dropped counts what the file carried. The repeat
            // call inside SanitizeIncoming then finds nothing.
            var result = SanitizeIncoming(s);
            if (result.Note != null) cleared.Add(result.Note);
            if (s.IdentityNeedsSetup) needsSetup++;
            if (result.Hardened) hardened++;
            // Fresh ids keep imports from colliding with existing sites or their id-named token
            // files.
            s.Id = Guid.NewGuid();
            if (s.Protocol == Protocol.Ftp) insecure++;
        }
        // Only top-level entries are attached; nested folders and sites come along with their
        // parent.
        foreach (var f in incoming.Folders)
        {
            Root.Folders.Add(f);
            undo.Add(() => Root.Folders.Remove(f));
        }
        foreach (var s in incoming.Sites)
        {
            Root.Sites.Add(s);
            undo.Add(() => Root.Sites.Remove(s));
        }
        SaveOrUndo(undo);
        return new ImportSummary(Root.AllSites().Count() - before,
                                 hardened, insecure, cleared,
                                 needsSetup,
                                 rejected,
                                 dropped);
    }

    internal static string ImportReadLimited(string path)
    {
        var info = new FileInfo(path);
        // Checked by byte length before reading: 64 << 20 is 67,108,864 bytes.
        if (info.Length > MaxImportBytes)
            throw new InvalidDataException(L10n.T("Site dosyası çok büyük."));
        return File.ReadAllText(path);
    }

    /// <summary>Parses a sites.json tree the way the live Load does, and makes
    /// sure every folder and site carries the collections the rest of the app
    /// walks unconditionally.</summary>
    internal static SiteFolder ParseTree(string json)
    {
        SiteFolder? tree;
        try { tree = JsonSerializer.Deserialize<SiteFolder>(json, JsonOpts); }
        catch (JsonException) { throw new InvalidDataException(L10n.T("Site dosyası okunamadı.")); }
        // A document that is just "null" is as unreadable as broken JSON.
        if (tree == null) throw new InvalidDataException(L10n.T("Site dosyası okunamadı."));
        void Fill(SiteFolder f)
        {
            // A null in the file would leave these null; the rest of the app walks them without
            // checks.
            f.Folders ??= new();
            f.Sites ??= new();
        }
        Fill(tree);
        foreach (var f in AllFolders(tree)) Fill(f);
        foreach (var s in tree.AllSites().ToList())
        {
            s.Bookmarks ??= new();
            s.Name ??= "";
            s.Host ??= "";
            s.Username ??= "";
            s.Notes ??= "";
        }
        SiteSecrets.MigrateAll(tree, null);
        return tree;
    }

    private static IEnumerable<SiteFolder> AllFolders(SiteFolder f)
    {
        // AllFolders is lazy: ParseTree fills each folder as it is yielded, before its children
        // are walked.
        foreach (var sub in f.Folders ?? new())
        {
            yield return sub;
            foreach (var d in AllFolders(sub)) yield return d;
        }
    }

    internal static (bool Hardened, ImportClearNote? Note) SanitizeIncoming(Site s)
    {
        DropImportedSecrets(s);
        // Hardened reports whether any of the three flags was on; all three are forced off either
        // way.
        var hardened = s.AcceptAnyCertificate || s.AllowServerCommands || s.NoProxy;
        s.AcceptAnyCertificate = false;
        s.AllowServerCommands = false;
        s.NoProxy = false;
        // An imported site must never arrive with a local identity to use.
        var identity = SiteShare.ClearLocalIdentity(s);
        var jumpWasSet = identity.HasFlag(SiteShare.IdentityCleared.Jump);
        bool adviceDemoted = SiteOptions.SanitizeUntrusted(s, out var secretDemoted,
            jumpWasSet);
        if (adviceDemoted) hardened = true;
        // No note when nothing was cleared and no setup is needed.
        var cleared = identity != SiteShare.IdentityCleared.None || s.IdentityNeedsSetup
            ? new ImportClearNote(s.Name, identity, s.IdentityNeedsSetup) : null;
        return (hardened, cleared);
    }

    /// <summary>Secret material an import claims is not this machine's to
    /// use: drops the protected fields and the other secret slots. Returns
    /// true when the site had secret material; an Auto login is then turned
    /// back to Ask.</summary>
    internal static bool DropImportedSecrets(Site s)
    {
        // Computed before clearing; empty strings count as no material.
        bool hadMaterial = !string.IsNullOrEmpty(s.PasswordProtected)
                        || !string.IsNullOrEmpty(s.KeyPassphraseProtected)
                        || !string.IsNullOrEmpty(s.ClientCertPasswordProtected)
                        || SiteOptions.SecretSlots(s).Any(slot => !string.IsNullOrEmpty(slot.Get()));
        s.PasswordProtected = null;
        s.KeyPassphraseProtected = null;
        s.ClientCertPasswordProtected = null;
        SiteOptions.StripSecrets(s);
        // Without its secret the login cannot run unattended.
        if (hadMaterial && s.Login == LoginMethod.Normal) s.Login = LoginMethod.Ask;
        return hadMaterial;
    }

    /// <summary>Returns the child folder of Root with this name (case-insensitive),
    /// creating it on demand.</summary>
    public SiteFolder GetOrCreateFolder(string name)
    {
        // "Work" and "WORK" resolve to the same folder. Only direct children of Root are searched.
        var existing = Root.Folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;
        var nf = new SiteFolder { Name = name };
        Root.Folders.Add(nf);
        return nf;
    }

    public void Remove(Site s)
    {
        var parent = Root.FindParentFolder(s);
        // The token is deleted before the site leaves the tree; if the delete throws, the site
        // stays.
        if (parent == null) return;                   // never half-remove (orphan token)
        RemoveOAuthToken(s);
        parent?.Sites.Remove(s);
    }
    public void Remove(SiteFolder f)
    {
        var parent = Root.FindParentFolder(f);
        if (parent == null) return;
        // A failing delete keeps the folder in place, but tokens already deleted stay gone.
        foreach (var s in f.AllSites()) RemoveOAuthToken(s);
        parent?.Folders.Remove(f);
    }

    private static void RemoveOAuthToken(Site s)
    {
        // "N" gives 32 hex digits without hyphens. File.Delete ignores a missing file; only a
        // missing directory throws.
        try { File.Delete(Path.Combine(AppPaths.DataDir, "oauth", s.Id.ToString("N") + ".tok")); }
        catch (DirectoryNotFoundException) { }   // no folder at all is a clean nothing
        // Any other failure (read-only data, permission) propagates.
    }
    public void Move(Site s, SiteFolder target)
    {
        // A site not found in the tree is still added to target.
        Root.FindParentFolder(s)?.Sites.Remove(s);
        target.Sites.Add(s);
    }
    public void Move(SiteFolder f, SiteFolder target)
    {
        // No-op moves (onto self / into own subtree) would create a folder cycle
        // and recursion in AllSites()/FindFolder() would then throw on every save.
        if (ReferenceEquals(f, target) || IsDescendant(f, target)) return;
        Root.FindParentFolder(f)?.Folders.Remove(f);
        target.Folders.Add(f);
    }
    /// <summary>
    /// True when maybeChild lies anywhere in ancestor's subtree, searched depth first.
    /// </summary>
    private static bool IsDescendant(SiteFolder ancestor, SiteFolder maybeChild) =>
        ancestor.Folders.Any(x => ReferenceEquals(x, maybeChild) || IsDescendant(x, maybeChild));
}
