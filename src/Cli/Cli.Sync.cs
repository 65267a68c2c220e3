/*
 * Implements the command-line handlers for server-to-server migration, whole-folder get/put and
 * difference sync, along with the small parsers and prompts they share. Each handler reads its
 * positional arguments and flags first and rejects bad combinations with UsageException before any
 * connection opens. It then connects, builds a plan, prints a summary and stops there under
 * --dry-run. Otherwise it executes the plan and folds plan warnings, blocked or incomplete items
 * and failures into the exit code. Sync can also run a timestamp-only pass or a confirmed
 * mirror-delete pass, and deletes run only after a transfer stage with no failures.
 */
using System.Globalization;
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using ObnoTra.Models;
using ObnoTra.Services.Migrate;
using ObnoTra.Services.Vault;

namespace ObnoTra.Cli;

/// <summary>
/// Headless komut satırı kullanımı. Aynı çekirdeği (FTP/FTPS/SFTP/WebDAV, kuyruk, kullanıcı
/// betiği) GUI açmadan, terminalden ya da komut dosyasından kullanmak için.
/// Çıkış kodları: 0 hata yok · 1 kullanım hatası · 2 genel hata · 3 bazı öğeler aktarılamadı.
/// </summary>
public static partial class Cli
{
    /// <summary>Sunucudan sunucuya göç (tek bilgisayarda iki bağlantı).</summary>
    private static async Task<int> MigrateAsync(Args a, CancellationToken ct)
    {
        // Both endpoints are parsed before anything connects, so a malformed address fails as a
        // usage error without touching either server.
        var (src, sp) = ParseUrl(a.Need(1, "KAYNAK_ADRES"), a, 1);
        var (dst, dp) = ParseUrl(a.Need(2, "HEDEF_ADRES"), a, 2);
        // The ordinal prefix test refuses a destination root that equals the source root or lies
        // beneath it. For example, a source key X with a destination key of X plus a subfolder is
        // refused, because each run would copy the previous copy again.
        var sd = SiteRootKey(src, sp);
        var dd = SiteRootKey(dst, dp);
        if (dd.StartsWith(sd, StringComparison.Ordinal))
            throw new UsageException(L10n.T("Hedef, kaynakla aynı yer ya da kaynağın içinde; taşıma her çalıştırmada kendini kopyalar."));
        // The comma list becomes newline-separated ignore rules, with blanks dropped and entries
        // trimmed. For example, "a, ,b" becomes "a\nb".
        var ex = a.Opt("--exclude");
        var opt = new MigrateOptions
        {
            FullVerify = a.Flag("--verify"),
            SkipSameSize = !a.Flag("--no-skip"),
            DestCaseInsensitive = MigrateOptions.IsCaseInsensitive(dst.Protocol),
            Exclude = ex is null ? null
                : GalnozoIgnore.Parse(string.Join("\n", ex.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))),
        };
        // Both connections are disposed when the method exits, including on exceptions, and the
        // destination is opened only after the source connected.
        await using var source = await ConnectAsync(src, ct);
        await using var dest = await ConnectAsync(dst, ct);
        var m = new CloudMigrator(source, dest, Log);
        MigratePlan plan = await m.PlanAsync(sp, dp, opt, ct);
        // Planning warnings are logged here and also make the run partial below, even if every
        // copy later succeeds.
        foreach (string w in plan.Warnings) Log(LogLevel.Warn, w);
        Out(string.Format(L10n.T("{0} dosya taşınacak ({1}), {2} dosya hedefte zaten var, {3} klasör."),
            plan.Copy.Count, Format.Size(plan.CopyBytes), plan.Skip.Count, plan.Dirs.Count));
        bool partial = plan.Warnings.Count > 0;
        // Dry run lists only the files that would be copied, not the skipped ones or folders.
        if (a.Flag("--dry-run"))
        {
            foreach (MigrateItem it in plan.Copy) Out("  → " + it.Rel);
            return partial ? 3 : 0;
        }
        // Per-item progress messages reach the log only in verbose mode.
        var prog = new Progress<string>(msg => { if (_verbose) Log(LogLevel.Info, msg); });
        MigrateResult r = await m.RunAsync(plan, sp, dp, opt, ct, prog);
        foreach (string e in r.Errors) Out("✖ " + e);
        foreach (string mm in r.Mismatches) Out("≠ " + mm);
        Out(string.Format(L10n.T("Taşıma bitti: {0} dosya ({1}) taşındı, {2} zaten vardı, {3} hata, {4} doğrulanamadı."),
            r.Copied, Format.Size(r.Bytes), r.Skipped, r.Failed, r.Mismatches.Count));
        // Exit is 0 only when the run reports Ok and planning raised no warnings; every other
        // outcome gives 3, never 2.
        return r.Ok && !partial ? 0 : 3;
    }

    /// <summary>Parola: ortam değişkeni → (girdi yönlendirilmemişse) sessiz istem. İstem stderr'e
    /// yazılır — komut satırı argümanı olarak alınmaz (süreç listesinde görünür).</summary>
    private static string VaultPassword(bool confirm)
    {
        // The environment variable takes precedence over any prompt.
        string? env = Environment.GetEnvironmentVariable("OBNOTRA_VAULT_PASSWORD");
        if (!string.IsNullOrEmpty(env)) return env;
        // With redirected input there is no console to read keys from, so the method fails rather
        // than blocking on ReadKey.
        if (Console.IsInputRedirected)
            throw new UsageException(L10n.T("Kasa parolası yok: OBNOTRA_VAULT_PASSWORD ortam değişkenini verin."));
        string p = ReadHidden(L10n.T("Kasa parolası: "));
        if (confirm)
        {
            // The 10-character minimum and the second entry are enforced only when confirming, so
            // an existing password of any length is still accepted when confirm is false.
            if (p.Length < 10) throw new UsageException(L10n.T("Parola en az 10 karakter olmalı."));
            if (ReadHidden(L10n.T("Parolayı yeniden yazın: ")) != p) throw new UsageException(L10n.T("Parolalar aynı değil."));
        }
        return p;
    }

    /// <summary>
    /// Reads keys without echo. Backspace removes the last character, other control keys are
    /// ignored and Enter ends input. Both the prompt and the newline go to stderr so stdout stays
    /// usable for piping.
    /// </summary>
    private static string ReadHidden(string prompt)
    {
        Console.Error.Write(prompt);
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            ConsoleKeyInfo k = Console.ReadKey(intercept: true);
            if (k.Key == ConsoleKey.Enter) break;
            if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; }
            else if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar);
        }
        Console.Error.WriteLine();
        return sb.ToString();
    }

    private static int IntOpt(Args a, string name, int min, int max, int def)
    {
        string? v = a.Opt(name);
        if (v is null) return def;
        // NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" all
        // fail. With range 0–100000, "7" yields 7, and an absent option returns def.
        if (!int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < min || n > max)
            throw new UsageException(string.Format(L10n.T("{0}: {1}–{2} arasında bir tam sayı olmalı: {3}"), name, min, max, v));
        return n;
    }

    /// <summary>
    /// Each keep rule defaults to 0 when its option is absent.
    /// </summary>
    private static RetentionPolicy Policy(Args a) => new()
    {
        Last = IntOpt(a, "--keep-last", 0, 100000, 0),
        Daily = IntOpt(a, "--keep-daily", 0, 100000, 0),
        Weekly = IntOpt(a, "--keep-weekly", 0, 100000, 0),
        Monthly = IntOpt(a, "--keep-monthly", 0, 100000, 0),
        WithinDays = IntOpt(a, "--keep-within-days", 0, 100000, 0),
    };

    /// <summary>get/put -r: hedefte var olan dosya için davranış (varsayılan replace).</summary>
    private static ExistPolicy OverwriteForTree(Args a) => (a.Opt("--overwrite") ?? "replace").ToLowerInvariant() switch
    {
        "replace" => ExistPolicy.Replace,
        "skip" => ExistPolicy.Skip,
        var v => throw new UsageException(string.Format(L10n.T("--overwrite (get/put -r) skip ya da replace olmalı: {0}"), Clean(v))),
    };

    /// <summary>sync karşılaştırma kipi (varsayılan time = boyut + tarih).</summary>
    private static CompareMode CompareOpt(Args a) => (a.Opt("--compare") ?? "time").ToLowerInvariant() switch
    {
        "size" => CompareMode.Size,
        "hash" => CompareMode.Hash,
        "time" => CompareMode.SizeAndTime,
        var v => throw new UsageException(L10n.T("--compare size, time ya da hash olmalı:") + " " + Clean(v)),
    };

    /// <summary>
    /// Both the bare-flag form and the value form are checked, so "--overwrite skip" is rejected
    /// just like "--dry-run" when -r is not given.
    /// </summary>
    private static void RejectTreeFlagsWithoutR(Args a, string cmd)
    {
        foreach (string f in new[] { "--include", "--exclude", "--case", "--overwrite", "--dry-run", "--name-case" })
            if (a.Flag(f) || a.Opt(f) is not null)
                throw new UsageException(string.Format(L10n.T("{0} yalnız {1} -r (klasör) ile kullanılır."), f, cmd));
    }

    /// <summary>Yerel ve uzak taramanın notlarından ilk 20'sini uyarı olarak yazar.</summary>
    private static void ReportNotes(SyncPlan plan)
    {
        // Local notes come before remote ones. With 25 notes, the first 20 are printed, followed
        // by one "5 more" line.
        var notes = plan.Local.Notes.Concat(plan.Remote.Notes).ToList();
        foreach (string n in notes.Take(20)) Log(LogLevel.Warn, n);
        if (notes.Count > 20) Log(LogLevel.Warn, string.Format(L10n.T("… {0} uyarı daha"), notes.Count - 20));
    }

    /// <summary>get -r / put -r: bir klasörü bütün olarak indirir ya da yükler.</summary>
    private static async Task<int> TreeCopyAsync(Args a, bool upload, CancellationToken ct)
    {
        string local, url;
        // Argument order follows the direction: put takes the local folder first and get takes the
        // address first, so the source always comes before the destination.
        if (upload)
        {
            local = a.Need(1, "YEREL_KLASÖR");
            url = a.Need(2, "ADRES");
        }
        else
        {
            url = a.Need(1, "ADRES");
            local = a.Need(2, "YEREL_KLASÖR");
        }
        var (site, sitePath) = ParseUrl(url, a, 1);
        string remote = Nz(CleanRemote(sitePath, upload ? "put -r" : "get -r"));
        ExistPolicy pol = OverwriteForTree(a);
        // An upload needs an existing local folder. A download refuses only a path that is an
        // existing file, so a missing folder is allowed.
        if (upload && !Directory.Exists(local))
            throw new UsageException(L10n.T("Yerel klasör bulunamadı (put -r bir klasör bekler):") + " " + local);
        if (!upload && File.Exists(local))
            throw new UsageException(L10n.T("YEREL_KLASÖR bir dosya:") + " " + local);
        // This switches the global setting off for the rest of the process, not just for this
        // command.
        if (a.Flag("--no-safe-upload")) App.Settings.SafeUpload = false;
        local = LocalRootChecked(local);
        TransferFilter filter = TransferFilter.For(site);
        // Only uploads apply the site's name-case rule; downloads keep names as they are.
        string nameCase = upload ? UploadNaming.NameCaseFor(site) : "AsIs";
        await using var conn = await Conn.OpenAsync(site, ct, false);
        bool rootCreated = await EnsureRemoteRootAsync(conn.Client, remote, upload, ct, false);
        // Tree copy always compares size and time, uses the --overwrite policy and never mirrors
        // or syncs timestamps.
        SyncPlan plan = await PlanAsync(conn.Client, upload, local, remote, filter, CompareMode.SizeAndTime, pol, false, false, true, ct, nameCase, rootCreated);
        ReportNotes(plan);
        Out(PlanSummary(plan));
        // Blocked items or an incomplete scan make the result partial even when every attempted
        // transfer succeeds.
        bool partial = plan.Blocked > 0 || plan.Incomplete;
        if (a.Flag("--dry-run"))
        {
            PrintPlan(plan, upload);
            Out(L10n.T("Deneme kipi (--dry-run): hiçbir şey aktarılmadı."));
            return partial ? 3 : 0;
        }
        ExecResult res = await ExecTransfersAsync(conn, plan, upload, local, remote, nameCase, ct);
        Out(string.Format(L10n.T("Tamam: {0} dosya aktarıldı · {1} hata · {2} atlandı/aynı · {3} engellendi"),
                res.Done, res.Failed, plan.Same + plan.Filtered, plan.Blocked)
            + (plan.Uncertain > 0 ? " · " + string.Format(L10n.T("{0} belirsiz (aktarılmadı)"), plan.Uncertain) : ""));
        // Failures give 3 if anything was transferred, else 2. For example, 5 done and 1 failed
        // gives 3, while 0 done and 4 failed gives 2.
        if (res.Failed > 0) return res.Done > 0 ? 3 : 2;
        return partial ? 3 : 0;
    }

    /// <summary>sync upload|download: fark aktarımı; --mirror fazlalıkları siler, --timestamps
    /// yalnız tarihleri eşitler.</summary>
    private static async Task<int> SyncAsync(Args a, CancellationToken ct)
    {
        // The direction is lowercased, so "Upload" is accepted.
        string dir = a.Need(1, "upload|download").ToLowerInvariant();
        if (dir is not ("upload" or "download"))
            throw new UsageException(L10n.T("sync yönü upload ya da download olmalı:") + " " + Clean(dir));
        bool upload = dir == "upload";
        string local = a.Need(2, "YEREL_KLASÖR");
        var (site, sitePath) = ParseUrl(a.Need(3, "ADRES"), a, 1);
        string remote = Nz(CleanRemote(sitePath, "sync"));
        // --delete is treated exactly like --mirror.
        bool mirror = a.Flag("--mirror") || a.Flag("--delete");
        bool times = a.Flag("--timestamps");
        bool dry = a.Flag("--dry-run");
        CompareMode mode = CompareOpt(a);
        if (mirror && times)
            throw new UsageException(L10n.T("--timestamps ile --mirror birlikte kullanılamaz."));
        if (times && a.Opt("--compare") is null) mode = CompareMode.SizeAndTime;
        // Confirmation requirements for destructive modes are checked before connecting.
        if (mirror) RequireYesUpfront(a, "sync --mirror (hedefte fazla dosyaları siler)");
        // Timestamp sync in hash mode needs no upfront confirmation, since content is actually
        // compared there.
        if (times && mode != CompareMode.Hash)
            RequireYesUpfront(a, "sync --timestamps (içerik karşılaştırılmıyor; --compare hash ile içeriği doğrulayın)");
        // Mirroring an upload onto the server root needs an explicit --allow-root; a mirrored
        // download deletes only local files and is not gated here.
        if (mirror && remote == "/" && upload && !a.Flag("--allow-root"))
            throw new UsageException(L10n.T("Ayna eşitleme sunucunun kökünde (/) bilerek isteniyorsa --allow-root ekleyin."));
        if (upload && !Directory.Exists(local))
            throw new UsageException(L10n.T("Yerel klasör bulunamadı:") + " " + local);
        if (!upload && File.Exists(local))
            throw new UsageException(L10n.T("YEREL_KLASÖR bir dosya:") + " " + local);
        if (a.Flag("--no-safe-upload")) App.Settings.SafeUpload = false;
        local = LocalRootChecked(local);
        TransferFilter filter = TransferFilter.For(site);
        await using var conn = await Conn.OpenAsync(site, ct, false);
        bool rootCreated = await EnsureRemoteRootAsync(conn.Client, remote, upload, ct, false);
        // Sync always uses Compare for existing files and keeps names unchanged, unlike put -r.
        SyncPlan plan = await PlanAsync(conn.Client, upload, local, remote, filter, mode, ExistPolicy.Compare, mirror, times, false, ct, "AsIs", rootCreated);
        ReportNotes(plan);
        if (times)
            Out(string.Format(L10n.T("Tarih planı: {0} dosyanın yalnız tarihi eşitlenecek (veri aktarılmaz) · {1} süzgeç/bağlantıyla atlandı · {2} engellendi"),
                plan.Times.Count(), plan.Filtered, plan.Blocked));
        else
            Out(PlanSummary(plan));
        if (plan.HiddenKept > 0) Out(UploadDeletePolicy.KeptMessage(plan.HiddenKept));
        if (plan.DeleteRefused is not null) Log(LogLevel.Warn, L10n.T("Silme yapılmayacak: ") + plan.DeleteRefused);
        if (plan.Undecided > 0)
            Log(LogLevel.Warn, string.Format(L10n.T("{0} dosyanın içeriği doğrulanamadı; güvenli tarafta kalmak için 'farklı' sayıldı."), plan.Undecided));
        // A delete refused by the planner also counts as partial.
        bool partial = plan.Blocked > 0 || plan.DeleteRefused is not null || plan.Incomplete;
        if (dry)
        {
            PrintPlan(plan, upload);
            Out(L10n.T("Deneme kipi (--dry-run): hiçbir şey değişmedi."));
            return partial ? 3 : 0;
        }
        if (times)
        {
            // The list is materialised once so that the count, the confirmation text and the
            // applied changes all use the same items.
            List<SyncAct> acts = plan.Times.ToList();
            if (acts.Count == 0)
            {
                Out(L10n.T("Tarihi farklı, boyutu aynı dosya yok."));
                return partial ? 3 : 0;
            }
            // Only size-based timestamp sync asks for confirmation. A refusal returns 1 and
            // changes nothing.
            if (mode != CompareMode.Hash)
            {
                PrintPlan(plan, upload);
                if (!ConfirmDestructive(a, string.Format(L10n.T("{0} dosyanın {1} tarihi, içerik karşılaştırılmadan (yalnız boyut) eşitlenecek; boyutu aynı ama içeriği farklı dosya sonraki eşitlemelerde güncel görünür."),
                        acts.Count, upload ? L10n.T("uzak") : L10n.T("yerel"))))
                {
                    Log(LogLevel.Warn, L10n.T("Onaylanmadı; hiçbir tarih değişmedi."));
                    return 1;
                }
            }
            // An upload sets remote times through the client, while a download sets local times.
            // Relative paths use '/' and are converted to the OS separator for local files.
            TimestampSync.Result ts = upload
                ? await TimestampSync.ApplyRemoteAsync(conn.Client, acts.Select(x => (RemotePath.Combine(remote, x.Rel), x.SrcTime!.Value)), null, ct)
                : TimestampSync.ApplyLocal(local, acts.Select(x => (Path.Combine(local, x.Rel.Replace('/', Path.DirectorySeparatorChar)), x.SrcTime!.Value)), ct);
            Out(ts.Summary());
            foreach (string err in ts.Errors.Take(20)) Log(LogLevel.Error, Clean(err));
            // Returns 2 when nothing succeeded but something failed or was unsupported; otherwise
            // any failure or partial plan gives 3.
            if (ts.Done == 0 && (ts.Failed > 0 || ts.Unsupported > 0)) return 2;
            return ts.Failed > 0 || ts.Unsupported > 0 || partial ? 3 : 0;
        }
        ExecResult res = await ExecTransfersAsync(conn, plan, upload, local, remote, "AsIs", ct);
        // The transfer line is printed only when there were transfers or uncertain items.
        if (plan.Transfers.Any() || plan.Uncertain > 0)
            Out(string.Format(L10n.T("Aktarım: {0} dosya · {1} hata"), res.Done, res.Failed)
                + (plan.Uncertain > 0 ? " · " + string.Format(L10n.T("{0} belirsiz (aktarılmadı)"), plan.Uncertain) : ""));
        bool fail = res.Failed > 0;
        List<SyncAct> dels = plan.Deletes.ToList();
        if (mirror && dels.Count > 0 && plan.DeleteRefused is null)
        {
            // Any transfer failure cancels the whole delete stage, because deleting after an
            // incomplete copy could lose data; the method still exits through the failure code
            // below.
            if (fail)
            {
                Log(LogLevel.Error, string.Format(L10n.T("{0} aktarım hatası var → silme aşaması İPTAL edildi (eksik aktarımdan sonra silmek veri kaybına yol açar)."), res.Failed));
            }
            else if (!ConfirmDestructive(a, string.Format(!upload
                         ? L10n.T("{0} yerel dosya KALICI olarak silinecek (ayna fazlalıkları; geri alınamaz).")
                         : RecycleConfig.For(site, null).Enabled
                             ? L10n.T("{0} dosya SUNUCUDAN silinecek (ayna fazlalıkları); çöp klasörüne taşınır.")
                             : L10n.T("{0} dosya SUNUCUDAN KALICI olarak silinecek (ayna fazlalıkları; geri alınamaz)."), dels.Count)))
            {
                Log(LogLevel.Warn, L10n.T("Onaylanmadı; hiçbir şey silinmedi."));
                // A declined delete makes the exit 3, not 1 as in the timestamp branch, because
                // transfers may already have run.
                partial = true;
            }
            else
            {
                int deleted = 0, failed = 0;
                RemoteRecycler? rc = null;
                string? batch = null;
                // If the trash batch cannot start, every pending delete is counted as failed and
                // the list is cleared, so nothing is removed permanently instead.
                if (upload && RecycleConfig.For(site, null).Enabled)
                {
                    rc = RemoteRecycler.For(conn.Client, site, Log);
                    try
                    {
                        batch = await rc.BeginBatchAsync(ct);
                    }
                    catch (RecycleException rex)
                    {
                        Log(LogLevel.Error, L10n.T("Çöp kutusu kullanılamadı, HİÇBİR ŞEY SİLİNMEDİ: ") + rex.Message);
                        rc = null;
                        failed = dels.Count;
                        dels.Clear();
                    }
                }
                // The trash root is computed for both directions but used only by the upload
                // branch.
                string trash = RecycleBin.TrashRootFor(site);
                foreach (SyncAct d in dels)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        if (upload)
                        {
                            // Items the delete policy disallows are skipped without being counted
                            // as deleted or failed.
                            if (!UploadDeletePolicy.Allows(conn.Client, d.Rel, true)) continue;
                            string rp = RemotePath.Combine(remote, d.Rel);
                            // The server root and anything already inside the trash are never
                            // deleted; each such item counts as a failure.
                            if (rp == "/" || RecycleBin.IsInTrash(trash, rp)) { failed++; continue; }
                            if (rc is not null)
                            {
                                // A failed move leaves the file in place, counts as a failure and
                                // skips the success output.
                                RecycleOutcome moved = await rc.MoveAsync(batch, rp, ct, null, null);
                                if (!moved.Moved)
                                {
                                    failed++;
                                    Log(LogLevel.Error, string.Format(L10n.T("{0} çöpe taşınamadı, SİLİNMEDİ ({1})."), Clean(rp), moved.Error));
                                    continue;
                                }
                            }
                            else
                            {
                                // Without a recycler, the file is deleted permanently through the
                                // guarded destructive call.
                                await conn.DestructiveAsync(remote, new[] { rp }, (cl, t) => cl.DeleteFileAsync(rp, t), ct, null);
                            }
                            Out("- " + Clean(rp));
                        }
                        else
                        {
                            string full = Path.Combine(local, d.Rel.Replace('/', Path.DirectorySeparatorChar));
                            // A path escaping the local root throws, and the general catch below
                            // counts it as a failure.
                            string safe = LocalPathSafety.Validate(local, full, out string? why)
                                ?? throw new IOException(L10n.T("Yerel hedef reddedildi: ") + why);
                            // A file that is already gone is skipped without being counted.
                            if (!File.Exists(safe)) continue;
                            File.Delete(safe);
                            Out("- " + Clean(d.Rel));
                        }
                        deleted++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the whole sync stops instead of counting it
                        // as one failed delete.
                        throw;
                    }
                    catch (Exception dex)
                    {
                        failed++;
                        Log(LogLevel.Error, Clean(d.Rel) + ": " + dex.Message);
                    }
                }
                Out(string.Format(L10n.T("Silme: {0} dosya silindi · {1} hata"), deleted, failed));
                // Any delete failure makes the exit code 3 unless transfer failures decide it
                // first.
                if (failed > 0) partial = true;
            }
        }
        // Transfer failures take precedence: 3 if some files moved, 2 if none did.
        if (fail) return res.Done > 0 ? 3 : 2;
        return partial ? 3 : 0;
    }
}
