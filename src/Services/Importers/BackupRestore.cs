using ObnoTra.Models;

namespace ObnoTra.Services.Importers;

/// <summary>
/// Restoring the site tree from one of obnoTra's own exports (SiteStore.ExportTo). A backup file
/// may have been edited or come from another machine, so it is read like any import: every site
/// gets a new Id, passwords and local paths never come back, loosening flags are switched off, and
/// identity/route settings (jump host, proxy, gateway, OTP, HOST, post-login commands) return only
/// for the sites the user confirms one by one. Jump links inside the file are mapped to the new Ids.
/// </summary>
public static class BackupRestore
{
    public sealed class Plan
    {
        public List<Entry> Entries { get; } = new();
        /// <summary>Sites left out while reading, as "name: reason".</summary>
        public List<string> Rejected { get; } = new();
    }

    public sealed class Entry
    {
        /// <summary>The site as the file holds it; Apply works on a copy.</summary>
        public required Site Site { get; init; }
        /// <summary>'/'-separated folder path below the tree's root.</summary>
        public string FolderPath { get; init; } = "";
        public bool HasPassword { get; init; }
        /// <summary>The same site is already on this machine; such entries start unticked.</summary>
        public bool Exists { get; init; }
        /// <summary>Names of the loosening flags Apply switches off.</summary>
        public List<string> Loosened { get; } = new();
        /// <summary>The jump site is not in the file, so the link cannot be made.</summary>
        public bool JumpOutside { get; init; }
        /// <summary>The jump site jumps again; chains are not linked.</summary>
        public bool JumpChained { get; init; }
        public bool HasRoutes => RouteSettings.Any();
        public IEnumerable<string> RouteSettings
        {
            get
            {
                var names = SiteOptions.CredentialRouteSettings(Site);
                if (Site.Options?.PostLoginCommands is { Count: > 0 }) names.Add(L10n.T("giriş sonrası komutlar"));
                return names;
            }
        }
        /// <summary>Name of the jump site in the file, when it is there.</summary>
        public string? JumpTarget { get; init; }
        public bool Include { get; set; }
        public bool RestoreRoutes { get; set; }
    }

    public sealed record Summary(int Added, int PasswordsDropped, int RoutesRestored, int JumpsRemapped,
        int JumpsDropped, int Hardened, int NeedsSetup, List<SiteStore.ImportClearNote> Cleared);

    /// <summary>
    /// The values behind a site's route settings, so the user sees what a confirmation brings
    /// back. Every value is file text and is quoted.
    /// </summary>
    public static List<string> RouteValues(Site s)
    {
        var list = new List<string>();
        string Addr(string? user, string? host, int? port) =>
            ImportText.Quote((string.IsNullOrEmpty(user) ? "" : user + "@") + host + (port is > 0 ? ":" + port : ""), 120);
        var o = s.Options;
        if (o is null) return list;
        if (o.GatewayLogin is { } g && !string.IsNullOrWhiteSpace(g.Kind) && !string.Equals(g.Kind, "None", StringComparison.OrdinalIgnoreCase))
            list.Add(L10n.T("ağ geçidi") + ": " + ImportText.Quote(g.Kind, 20) + " " + Addr(g.User, g.Host, g.Port));
        if (o.ProxyOverride is { } p && !string.IsNullOrWhiteSpace(p.Mode))
            list.Add(L10n.T("siteye özel proxy") + ": " + ImportText.Quote(p.Mode, 20)
                + (string.IsNullOrWhiteSpace(p.Host) ? "" : " " + ImportText.Quote(p.Type, 20) + " " + Addr(p.User, p.Host, p.Port)));
        if (!string.IsNullOrWhiteSpace(o.OtpMode) && !string.Equals(o.OtpMode, "None", StringComparison.OrdinalIgnoreCase))
            list.Add(L10n.T("tek kullanımlık parola (OTP)") + ": " + ImportText.Quote(o.OtpMode, 40));
        foreach (var cmd in o.PostLoginCommands ?? new())
            list.Add(L10n.T("giriş sonrası komut") + ": " + ImportText.Quote(cmd, 120));
        return list;
    }

    /// <summary>Adds the included entries to the store, each in its folder path, and saves; a
    /// failed save leaves the tree as it was.</summary>
    public static Summary Apply(Plan plan, SiteStore store)
    {
        var chosen = plan.Entries.Where(e => e.Include).ToList();
        // New Ids first: a jump link may point at an entry later in the list.
        var newIds = chosen.ToDictionary(e => e.Site.Id, _ => Guid.NewGuid());
        int passwords = 0, routes = 0, remapped = 0, jumpsDropped = 0, hardened = 0, needsSetup = 0;
        var cleared = new List<SiteStore.ImportClearNote>();
        var undo = new List<Action>();
        foreach (var e in chosen)
        {
            var s = e.Site.Clone();
            s.Id = newIds[e.Site.Id];
            Guid? oldJump = s.JumpSiteId is { } j && j != Guid.Empty ? j : null;
            // Secrets never come back, whatever the route choice.
            if (SiteStore.DropImportedSecrets(s)) passwords++;
            if (s.AcceptAnyCertificate || s.AllowServerCommands || s.NoProxy) hardened++;
            s.AcceptAnyCertificate = false;
            s.AllowServerCommands = false;
            s.NoProxy = false;
            // A confirmed jump to another restored SFTP site is kept aside while the local
            // identity is cleared, so only an unlinked jump locks the site.
            Guid nj = Guid.Empty;
            bool link = oldJump is { } oj && e.RestoreRoutes && !e.JumpOutside && !e.JumpChained
                && s.Protocol == Protocol.Sftp && newIds.TryGetValue(oj, out nj);
            if (link) s.JumpSiteId = null;
            var identity = SiteShare.ClearLocalIdentity(s);
            if (!e.RestoreRoutes) SiteOptions.SanitizeUntrusted(s, out _, oldJump != null);
            else if (e.HasRoutes) routes++;
            if (link) { s.JumpSiteId = nj; remapped++; }
            else if (oldJump != null)
            {
                jumpsDropped++;
                if (s.Login == LoginMethod.Normal) s.Login = LoginMethod.Ask;
            }
            if (identity != SiteShare.IdentityCleared.None || s.IdentityNeedsSetup)
                cleared.Add(new SiteStore.ImportClearNote(s.Name, identity, s.IdentityNeedsSetup));
            if (s.IdentityNeedsSetup) needsSetup++;
            var folder = store.Root;
            foreach (var name in e.FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = folder.Folders.FirstOrDefault(x => x.Name == name);
                if (f is null)
                {
                    f = new SiteFolder { Name = name };
                    folder.Folders.Add(f);
                    var parent = folder; var created = f;
                    undo.Add(() => parent.Folders.Remove(created));
                }
                folder = f;
            }
            folder.Sites.Add(s);
            var target = folder;
            undo.Add(() => target.Sites.Remove(s));
        }
        if (chosen.Count > 0) store.SaveOrUndo(undo);
        return new Summary(chosen.Count, passwords, routes, remapped, jumpsDropped, hardened, needsSetup, cleared);
    }
}
