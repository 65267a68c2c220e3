/*
 * Runs an unattended publish or rollback from the command line and returns an exit code. It first
 * applies --data-dir, loads settings and sites, and rejects any option that does not belong to the
 * chosen mode. It then resolves exactly one site by folded name, connects, and either rolls back
 * or builds a plan, prints it and publishes it. Every message goes to the console and to a daily
 * log file with secrets masked. Exit code 2 means the site was not touched, and 3 means a partial
 * change or blocked items.
 */
using System.Globalization;
using System.IO;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Publish;

/// <summary>
/// --publish "Site adı" [--local "C:\…"] [--remote /yol] [--keep n] [--delete] [--dry-run] [--compare size|time|hash] [--data-dir "…"]
/// --rollback "Site adı" [--remote /yol] [--id kimlik]
/// </summary>
public static class PublishCli
{
    /// <summary>
    /// Ad karşılaştırması; büyük/küçük harf ve Türkçe I/İ/ı ayrımı gözetmez, baştaki ve sondaki boşlukları yok sayar.
    /// </summary>
    internal static bool SameName(string? a, string? b) { return Fold(a) == Fold(b); }

    private static string Fold(string? s)
    {
        // "İ", "I" and "ı" are all mapped to "i" before lowercasing, so "İZMİR", "Izmir" and
        // "ızmır" all fold to "izmir".
        return (s ?? "").Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant().Trim();
    }

    public static bool Wants(string[] args) { return args.Any(a => a.Equals("--publish", StringComparison.OrdinalIgnoreCase) || a.Equals("--rollback", StringComparison.OrdinalIgnoreCase)); }

    /// <summary>Çıkış kodu: 0 güncellendi (ya da kuru çalıştırma), 1 kullanım hatası, 2 sunucu dokunulmadan başarısız, 3 kısmen başarısız ya da engellenen öğe var.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // Portable mode: --data-dir must be in force before the log folder, the settings and the
        // saved sites are read; the sites are read here, since this run starts no window.
        AppPaths.UseDataDir(Opt(args, "--data-dir"));
        App.Settings = Settings.Load();
        App.Sites.Load();
        // The log file is named after the local date, and lines from every run that day are
        // appended to it.
        var logFile = Path.Combine(AppPaths.LogDir, "yayin-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        // Console and file writes each have their own try block, so a closed console or a locked
        // log file does not stop the run. Secrets are masked before either write.
        void Msg(LogLevel l, string m) { var line = $"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)} [{l}] {SessionSecretMask.MaskAll(m)}"; try { Console.WriteLine(line); } catch { } try { File.AppendAllText(logFile, line + Environment.NewLine); } catch { } }

        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
        bool rollback = Has(args, "--rollback");
        string[] valueOptions = rollback ? new[] { "--rollback", "--remote", "--id", "--data-dir" } : new[] { "--publish", "--local", "--remote", "--keep", "--compare", "--data-dir" };
        string[] flags = rollback ? Array.Empty<string>() : new[] { "--delete", "--dry-run" };
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // A value option also consumes the next argument. For "--publish Site --dry-run",
            // index 1 is skipped and only "--dry-run" is checked as a flag, while "--local" in
            // rollback mode is rejected.
            if (valueOptions.Contains(a, StringComparer.OrdinalIgnoreCase)) { i++; continue; }
            if (!flags.Contains(a, StringComparer.OrdinalIgnoreCase)) { Msg(LogLevel.Error, string.Format(L10n.T("Bu kipte geçersiz seçenek ya da argüman: {0}"), a)); return 1; }
        }

        int keep = -1;
        var keepArg = Opt(args, "--keep");
        // NumberStyles.None rejects signs and spaces. Without --keep, keep stays -1, and the
        // site's saved value is used later.
        if (keepArg != null && (!int.TryParse(keepArg, NumberStyles.None, CultureInfo.InvariantCulture, out keep) || keep is < 1 or > 50)) { Msg(LogLevel.Error, string.Format(L10n.T("{0}: {1}–{2} arasında bir tam sayı olmalı: {3}"), "--keep", 1, 50, keepArg)); return 1; }
        // The default is "time", which maps to CompareMode.SizeAndTime below.
        var cmpArg = (Opt(args, "--compare") ?? "time").ToLowerInvariant();
        if (cmpArg is not ("size" or "time" or "hash")) { Msg(LogLevel.Error, L10n.T("--compare size, time ya da hash olmalı:") + " " + cmpArg); return 1; }

        var siteName = Opt(args, rollback ? "--rollback" : "--publish");
        if (string.IsNullOrWhiteSpace(siteName)) { Msg(LogLevel.Error, L10n.T("Kullanım: --publish \"Site adı\" [--local klasör] [--remote /yol] [--delete] [--dry-run]  |  --rollback \"Site adı\" [--remote /yol] [--id kimlik]")); return 1; }
        var matches = App.Sites.Root.AllSites().Where(s => SameName(s.Name, siteName)).ToList();
        if (matches.Count != 1) { Msg(LogLevel.Error, string.Format(L10n.T(matches.Count == 0 ? "Site bulunamadı: {0}" : L10n.T("Bu adla birden çok site var: {0}")), siteName)); return 1; }
        var site = matches[0];
        // A site that asks for its password at each connection cannot run without a person
        // present, so it is refused here.
        if (site.Login == LoginMethod.Ask) { Msg(LogLevel.Error, L10n.T("Bu site parolayı her bağlanışta soruyor; gözetimsiz yayın için parolanın kayıtlı olması gerekir.")); return 1; }
        var remote = PublishPaths.Norm(Opt(args, "--remote") ?? (string.IsNullOrEmpty(site.PublishRemote) ? "" : site.PublishRemote));
        // When neither --remote nor a saved target is given, a normalized target of "/" is
        // refused. An explicit "--remote /" still passes.
        if (remote == "/" && Opt(args, "--remote") == null && string.IsNullOrEmpty(site.PublishRemote)) { Msg(LogLevel.Error, L10n.T("Sitedeki hedef verilmedi (--remote) ve bu site için kayıtlı bir hedef yok.")); return 1; }

        try
        {
            // "await using" disposes the client on every return and on every exception below.
            await using var client = RemoteClientFactory.Create(site, Secrets.Unprotect(site.PasswordProtected) ?? "");
            // Only warnings and errors from the client reach the log.
            client.Log += (l, m) => { if (l is LogLevel.Error or LogLevel.Warn) Msg(l, m); };
            await client.ConnectAsync(CancellationToken.None);
            var safe = new SafePublisher(client, Msg);
            if (rollback)
            {
                var m = await safe.RollbackAsync(remote, Opt(args, "--id"), CancellationToken.None);
                Msg(LogLevel.Info, string.Format(L10n.T("Geri alındı: {0} ({1} dosya)."), m.RollbackOf, m.Items.Count));
                return 0;
            }
            var local = Opt(args, "--local") ?? site.PublishLocal;
            if (string.IsNullOrWhiteSpace(local) || !Directory.Exists(local)) { Msg(LogLevel.Error, L10n.T("Proje klasörü bulunamadı:") + " " + local); return 1; }

            // "--delete" always turns deletion on. The saved delete setting applies only when
            // --local is absent, so an ad hoc folder deletes only when asked. Keep comes from the
            // command line, or else from the saved value clamped to 1–50. The recycle bin folder
            // is always excluded.
            var options = new PublishOptions
            {
                DeleteExtraneous = Has(args, "--delete") || (Opt(args, "--local") == null && site.PublishDeleteExtraneous),
                Keep = keep > 0 ? keep : Math.Clamp(site.PublishKeep, 1, 50),
                Compare = cmpArg switch { "size" => CompareMode.Size, "hash" => CompareMode.Hash, _ => CompareMode.SizeAndTime },
                ExcludedRemotePaths = new[] { RecycleBin.TrashRootFor(site) },
            };
            var plan = await PublishPlanner.BuildAsync(client, local, remote, GalnozoIgnore.Load(local), options, default, Msg);
            Msg(LogLevel.Info, string.Format(L10n.T("Plan: {0} yeni, {1} değişen, {2} kaldırılacak · {3} aynı · {4} yok sayıldı"), plan.Adds, plan.Changes, plan.Deletes, plan.Unchanged, plan.Ignored));
            foreach (var item in plan.Items) Msg(LogLevel.Info, "  " + (item.Action == PublishAction.Add ? "+" : item.Action == PublishAction.Change ? "~" : "-") + " " + item.Rel);
            if (!plan.IsEmpty) Msg(LogLevel.Info, SafePublisher.BinaryNote);
            foreach (var note in plan.BlockNotes()) Msg(LogLevel.Warn, note);
            // An unsafe target stops the run before anything is uploaded, with exit code 2.
            if (plan.RootBlocked) return 2;
            // An empty plan changes nothing on the server. The exit code is 3 if any item was
            // blocked, and 0 otherwise.
            if (plan.IsEmpty) { Msg(LogLevel.Info, plan.Unchanged == 0 ? L10n.T("Kaynak klasörde yayınlanacak dosya yok (boş ya da hepsi .ciciignore ile dışlanmış); sunucuda hiçbir şey değiştirilmedi ya da silinmedi.") : plan.Blocked > 0 ? L10n.T("Yayınlanacak değişiklik yok; bazı öğeler engellendi (yukarıda).") : L10n.T("Site güncel; yayınlanacak bir şey yok.")); return plan.Blocked > 0 ? 3 : 0; }
            // A dry run still connects and builds the full plan, but it stops right after printing
            // it.
            if (Has(args, "--dry-run")) { Msg(LogLevel.Info, L10n.T("Deneme kipi (--dry-run): sitede hiçbir şey değişmedi.")); return plan.Blocked > 0 ? 3 : 0; }
            await safe.PublishAsync(plan, options, CancellationToken.None);
            return plan.Blocked > 0 ? 3 : 0;
        }
        catch (PublishException ex)
        {
            Msg(LogLevel.Error, ex.Message);
            // A publish failure gives 2 when the site was left unchanged or fully restored, and 3
            // otherwise.
            return ex.SiteUnchanged ? 2 : 3;
        }
        catch (Exception ex)
        {
            Msg(LogLevel.Error, ex.Message);
            // Any other failure, such as a failed connection, is reported with exit code 2.
            return 2;
        }
    }

    /// <summary>
    /// Only the first occurrence counts. A name given as the last argument has no value and yields
    /// null, so "--keep" at the end quietly falls back to the site setting.
    /// </summary>
    private static string? Opt(string[] a, string name) { int i = Array.FindIndex(a, s => s.Equals(name, StringComparison.OrdinalIgnoreCase)); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }
    private static bool Has(string[] a, string name) { return a.Any(s => s.Equals(name, StringComparison.OrdinalIgnoreCase)); }
}
