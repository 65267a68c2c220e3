/*
 * Runs the vault subcommands from parsed command-line arguments. The subcommand name and its
 * numeric and retention options are checked before any connection is made, so bad input fails
 * without network work. It then connects to the vault's site and either creates a new
 * password-protected vault or opens an existing one. The opened vault lists snapshots, backs up,
 * restores, checks or forgets. Exit codes are 0 on success, 3 when some files failed and 2 when a
 * check is not ok.
 */
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Vault;
using static ObnoTra.Services.L10n;

namespace ObnoTra.Cli;

public static partial class Cli
{
    public static async Task<int> VaultAsync(Args a, CancellationToken ct)
    {
        string cmd = a.Need(1, "init|backup|snapshots|restore|check|forget");
        if (cmd is not ("init" or "backup" or "snapshots" or "restore" or "check" or "forget"))
            throw new UsageException(T("Bilinmeyen kasa komutu:") + " " + cmd);
        // Policy is parsed here only to reject bad retention options early; the result is
        // discarded and parsed again in the case that uses it.
        if (cmd is "backup" or "forget")
            Policy(a);
        // Validates --sample in the range 0 to 1000000 (default 30) before connecting; the value
        // is read again in the check case.
        if (cmd == "check")
            IntOpt(a, "--sample", 0, 1000000, 30);
        var (site, path) = ParseUrl(a.Need(2, "KASA_ADRESİ"), a, 1);
        await using var c = await ConnectAsync(site, ct);
        if (cmd == "init")
        {
            string pw = VaultPassword(true);
            var (created, key) = await Vault.CreateAsync(c, path, pw, !a.Flag("--no-recovery"), Log, ct);
            // The init command only creates the vault, so the returned handle is released at once.
            created.Dispose();
            Out($"{T("Şifreli kasa oluşturuldu:")} {path}");
            // The recovery key is printed only when CreateAsync returns one and is not stored
            // anywhere by this code.
            if (key != null)
            {
                Out(T("Kurtarma anahtarı (yalnız şimdi gösterilir; kâğıda yazıp güvenli yerde saklayın):"));
                Out("    " + key);
            }
            return 0;
        }
        using var vlt = await Vault.OpenAsync(c, path, VaultPassword(false), Log, ct);
        switch (cmd)
        {
            case "snapshots":
            {
                foreach (var d in await vlt.SnapshotsAsync(ct))
                    Out($"{d.Id}  {d.TimeUtc.ToLocalTime():g}  {d.Stats.Files,7} {Format.Size(d.Stats.Bytes),10}  {d.Source}");
                return 0;
            }
            case "backup":
            {
                // The --exclude value is split on commas, trimmed, stripped of empty entries and
                // joined with newlines into pattern text, e.g. "bin, obj,,*.tmp" becomes
                // "bin\nobj\n*.tmp"; without --exclude the filter is null.
                string src = a.Need(3, "KAYNAK"); string ex = a.Opt("--exclude"); var ci = ex == null ? null : GalnozoIgnore.Parse(string.Join("\n", ex.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
                IVaultSource vs; IRemoteClient? ses = null;
                try
                {
                    // A source containing "://" is read over a second connection, which this
                    // method owns and disposes in the finally block.
                    if (src.Contains("://"))
                    {
                        var (sv, rv) = ParseUrl(src, a, 2); ses = await ConnectAsync(sv, ct);
                        vs = new RemoteFolderSource(ses, rv, sv.Host + ": " + PublishPaths.Norm(rv), ci);
                    }
                    else
                    {
                        if (!Directory.Exists(src)) throw new UsageException(T("Kaynak klasör bulunamadı:") + " " + src);
                        vs = new LocalFolderSource(src, ci);
                    }
                    var d = await vlt.BackupAsync(vs, new BackupOptions(), null, ct);
                    Out(d.Id);
                    var pol = Policy(a);
                    // Retention runs for real after every backup that has a non-empty policy, and
                    // pruning follows only if at least one snapshot was forgotten.
                    if (!pol.IsEmpty && (await vlt.ForgetAsync(pol, false, ct)).Count > 0) await vlt.PruneAsync(null, ct);
                    // Exit code 3 reports a backup that finished but skipped failed files.
                    return d.Stats.Failed > 0 ? 3 : 0;
                }
                finally { if (ses != null) await ses.DisposeAsync(); }
            }
            case "restore":
            {
                var r = await vlt.RestoreAsync(a.Opt("--snapshot"), a.Need(3, "YEREL_KLASÖR"),
                    new RestoreOptions { Include = a.Opt("--include")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), Overwrite = !a.Flag("--no-overwrite") }, null, ct);
                foreach (var e in r.Errors) Out("✖ " + e);
                return r.Failed > 0 ? 3 : 0;
            }
            case "check":
            {
                var r = await vlt.CheckAsync(new CheckOptions { ReadAllData = a.Flag("--full"), SampleFiles = IntOpt(a, "--sample", 0, 1000000, 30) }, null, ct);
                foreach (var e in r.Errors) Out("✖ " + e);
                foreach (var w in r.Warnings) Out("! " + w);
                // Errors and warnings are both printed, but only r.Ok decides the exit code.
                return r.Ok ? 0 : 2;
            }
            case "forget":
            {
                var pol = Policy(a);
                // An empty policy is rejected so forget never runs without a rule.
                if (pol.IsEmpty) throw new UsageException(T("Saklama kuralı boş: hiçbir yedek silinmez."));
                var fg = await vlt.ForgetAsync(pol, a.Flag("--dry-run"), ct);
                foreach (var d in fg) Out($"- {d.Id}  {d.TimeUtc.ToLocalTime():g}  {d.Source}");
                // Pruning is skipped on --dry-run and when nothing was forgotten.
                if (!a.Flag("--dry-run") && fg.Count > 0)
                {
                    var pr = await vlt.PruneAsync(null, ct);
                    Out(string.Format(T("Budama: {0} paket silindi, {1} yeniden paketlendi, {2} boşaldı."), pr.PacksDeleted, pr.PacksRepacked, Format.Size(pr.BytesFreed)));
                }
                return 0;
            }
            default: throw new UsageException(T("Bilinmeyen kasa komutu:") + " " + cmd);
        }
    }

    internal enum ActKind
    {
        Add,
        Change,
        Delete,
        Time
    }

    internal enum ExistPolicy
    {
        Compare,
        Replace,
        Skip
    }

    internal enum Presence
    {
        Exists,
        Absent,
        Unknown
    }
}

/// <summary>
/// Thrown for invalid arguments, such as an unknown subcommand, a missing source folder or an empty
/// retention policy.
/// </summary>
public sealed class UsageException : Exception
{
    public UsageException(string message) : base(message)
    {
    }
}
