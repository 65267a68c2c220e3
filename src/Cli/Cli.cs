/*
 * Builds and runs synchronisation plans for the command line. ScanLocalTree and
 * ScanRemoteTreeAsync each walk a tree into a TreeScan, a map of slash-separated relative paths to
 * size and time, while skipping links, filtered items and names that are unsafe as remote paths.
 * PlanAsync runs both scans first, then compares source against destination to produce add,
 * change, delete or timestamp acts plus folders to create. It holds back anything whose state on
 * the other side cannot be proven. PrintPlan and PlanSummary render a finished plan, and
 * UploadOneAsync and DownloadOneAsync carry out single-file transfers. The static _mfmtNoted flag
 * is shared across uploads so that the timestamp warning appears only once per process.
 */
using System.IO;
using System.Text.Json;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Cli;

/// <summary>
/// Komut satırı arabirimi: headless (pencere yok) çalışan CLI build'inin görevleri.
/// Aynı Services'i kullanır.
///   obnotra ls   ADRES
///   obnotra get  ADRES YEREL_DOSYA
///   obnotra put  YEREL_DOSYA ADRES [--no-safe-upload]
///   obnotra publish YEREL_KLASÖR ADRES [--delete] [--keep N] [--compare ad] [--dry-run]
///   obnotra rollback ADRES [--id KİMLİK]
///   obnotra scan ADRES [--site-url URL] [--no-content] [--no-wordpress]
///   obnotra vault init|backup|snapshots|restore|check|forget …
///   obnotra trust ADRES            (sunucu anahtarını göster ve kaydet — betik dostu)
///   obnotra mkdir ADRES [-p]
///   obnotra rm ADRES [-r]
///   obnotra mv ADRES HEDEF_YOL
///   obnotra chmod ADRES [-r] [--files 644] [--dirs 755] [--dry-run]
///   obnotra get -r ADRES YEREL_KLASÖR [--include …] [--exclude …] [--overwrite skip|replace]
///   obnotra put -r YEREL_KLASÖR ADRES [--include …] [--exclude …] [--name-case lower]
///   obnotra sync upload|download YEREL_KLASÖR ADRES [--mirror] [--dry-run] [--yes]
///
/// ADRES: ftp://kullanıcı@sunucu[:port]/yol (ftps ya da sftp de olur).
/// Parola: OBNOTRA_PASSWORD ortam değişkeninden.
/// </summary>
public static partial class Cli
{
    /// <summary>
    /// Set the first time SetModifiedTimeAsync returns false in UploadOneAsync, so later uploads
    /// skip the warning.
    /// </summary>
    static bool _mfmtNoted;
    static bool _verbose;

    /// <summary>
    /// Help text covering commands, address schemes, environment variables and exit codes 0–3; as a
    /// raw string literal closed at column zero, its indentation and quotes are kept exactly as
    /// written.
    /// </summary>
    const string UsageTr = """
obnotra — FTP / FTPS / SFTP / WebDAV / S3 / Azure / Dropbox / OneDrive / Box komut satırı

  obnotra ls ADRES
  obnotra get ADRES YEREL_DOSYA            obnotra put YEREL_DOSYA ADRES [--no-safe-upload]
  obnotra publish YEREL_KLASÖR ADRES [--delete] [--keep 5] [--compare size|time|hash] [--dry-run]
  obnotra rollback ADRES [--id KİMLİK]
  obnotra scan ADRES [--site-url https://ornek.com] [--no-content] [--no-wordpress]
  obnotra migrate KAYNAK_ADRES HEDEF_ADRES [--verify] [--exclude "cache/,*.log"] [--dry-run]
  obnotra vault init KASA_ADRESİ
  obnotra vault backup KASA_ADRESİ KAYNAK (yerel klasör ya da ADRES) [--exclude ...] [--keep-daily 7 --keep-weekly 4 --keep-monthly 6]
                        (uzak KAYNAK ikinci adres sayılır: OBNOTRA_PASSWORD2, --host-key2, --key2 …)
  obnotra vault snapshots KASA_ADRESİ
  obnotra vault restore KASA_ADRESİ YEREL_KLASÖR [--snapshot KİMLİK] [--include yol] [--no-overwrite]
  obnotra vault check KASA_ADRESİ [--full] [--sample 30]
  obnotra vault forget KASA_ADRESİ --keep-daily 7 [--keep-weekly 4] [--keep-monthly 6] [--keep-last N] [--dry-run]
  obnotra trust ADRES                      (sunucu anahtarını/sertifikasını göster ve kaydet)
  obnotra mkdir ADRES [-p]
  obnotra rm ADRES [-r] [--recycle] [--dry-run] [--yes]
  obnotra mv ADRES HEDEF_YOL [--overwrite ask|skip|replace] [--recycle] [--dry-run] [--yes]
  obnotra chmod ADRES [-r] [--files 644] [--dirs 755] [--dry-run]
  obnotra get -r ADRES YEREL_KLASÖR [--include MASKE] [--exclude MASKE] [--case] [--overwrite skip|replace] [--dry-run]
  obnotra put -r YEREL_KLASÖR ADRES [--include …] [--exclude …] [--name-case asis|lower|upper] [--default-perm 644:755]
  obnotra sync upload|download YEREL_KLASÖR ADRES [--mirror] [--timestamps] [--compare size|time|hash] [--dry-run] [--yes] [--recycle]
  obnotra watch YEREL_KLASÖR ADRES [--delete --yes] [--initial] [--no-subdirs] [--duration SANİYE]
  obnotra queue export DOSYA [--from queue.json] · queue import DOSYA [--to queue.json] · queue run DOSYA --map SİTE=ADRES [--dry-run]

ADRES: ftp://kullanıcı@sunucu[:port]/yol · ftps:// (açık TLS) · ftpsi:// (örtük TLS) · sftp:// · dav:// davs:// (WebDAV)
       s3://ERİŞİM_ANAHTARI@uç.nokta/kova/yol?region=eu-central-1[&path-style=1][&tls=0 (yerel, düz HTTP)]
       azure://hesap@hesap.blob.core.windows.net/kapsayıcı/yol · dropbox:///yol · onedrive:///yol · box:///yol
Parola / gizli anahtar / refresh token: OBNOTRA_PASSWORD (ikinci adres: OBNOTRA_PASSWORD2) ya da --password-env AD
Dropbox/OneDrive/Box refresh token dosyası: --token-file DOSYA (--token2-file) — yenilenen token dosyaya geri yazılır
SFTP anahtarı: --key dosya · Sabitleme: --host-key SHA256:… (SFTP) --cert SHA256_ONALTILI (FTPS)
SSH agent (SFTP): --agent [--agent-key SHA256:…] [--agent-source auto|openssh|pageant] (ikinci adres: --agent2 --agent-key2)
                  Linux/macOS: SSH_AUTH_SOCK · Windows: OpenSSH agent hizmeti ya da Pageant. Parola/anahtar dosyasına geri dönülmez.
Atlama sunucusu (SFTP, ssh -J): --jump kullanıcı@bastion[:port] [--jump-key dosya | --jump-agent] [--jump-host-key SHA256:…]
                  Bastion parolası: OBNOTRA_JUMP_PASSWORD ya da --jump-password-env AD (ikinci adres: --jump2 … / OBNOTRA_JUMP_PASSWORD2)
Site seçenekleri (ilk adrese): --passive|--active|--epsv|--eprt · --ascii|--binary · --encoding AD · --list-flags -a
                  --retry N --retry-delay SN · --server-type TÜR · --ipv4|--ipv6 · --default-perm 644[:755] · --safe-upload-ftp
Süzgeç (get/put -r, sync, watch): --include "*.php;*.css" --exclude "*.log>10M;<7D" [--case]  (boyut/tarih koşullu maske)
Yıkıcı komutlar (rm, sync --mirror, watch --delete, mv --overwrite replace) etkileşimsizde açık --yes ister; önce --dry-run.
Kasa parolası: OBNOTRA_VAULT_PASSWORD · Ayar klasörü: OBNOTRA_HOME · Dil: OBNOTRA_LANG=en
Çıkış kodu: 0 tamam · 1 kullanım · 2 başarısız · 3 kısmen tamamlandı
""";

    // ---------------------------------------------------------------- taramalar

    /// <summary>
    /// Yerel ağaç — sembolik-bağlantı ve hatalı-ad korumalı. Asla bilgisayarın her yerine inilmez:
    /// kullanıcının verdiği köke göre. Bağlantılı öğeler ATLANIR.
    /// </summary>
    internal static TreeScan ScanLocalTree(string root, TransferFilter f, System.Threading.CancellationToken ct)
    {
        // Shared by every recursive Walk call: Files maps a relative path to (size, last write
        // time), Dirs lists relative folders, and the counters and Notes accumulate across the
        // whole tree.
        var t = new TreeScan();
        // rel is slash-separated and relative to root (empty for root itself) whatever the OS
        // separator, so keys line up with remote relative paths; depth is 0 at root.
        void Walk(string dir, string rel, int depth)
        {
            // Cancellation is checked once per folder entered, not per file.
            ct.ThrowIfCancellationRequested();
            List<string> files, dirs;
            // Both listings are materialised with ToList so an enumeration error surfaces inside
            // this try rather than midway through the loops below.
            try { files = Directory.EnumerateFiles(dir).ToList(); dirs = Directory.EnumerateDirectories(dir).ToList(); }
            catch (Exception ex)
            {
                // Kök okunamazsa DÜRÜST bir hatadır (sessiz tamama dönmez); alt dal ise atlanır
                // ve plan bunu gösterir — o dala değen silme onaylanmaz.
                if (rel.Length == 0) throw new IOException(string.Format(L10n.T("Yerel klasör okunamadı: {0} ({1})"), dir, ex.Message));
                // A failed subfolder marks the whole scan not Ok, which PlanAsync uses to refuse
                // mirror deletions; the folder is recorded as skipped and the error kept as a
                // note.
                t.Ok = false; t.Skip(rel); t.Notes.Add(dir + ": " + ex.Message);
                return;
            }
            foreach (var p in files)
            {
                // Example: rel "css" and file "site.css" give "css/site.css"; at the root rel is
                // empty, so the key is just "site.css".
                var fi = new FileInfo(p); var relp = rel.Length == 0 ? fi.Name : rel + "/" + fi.Name;
                // Checks run in order (filter, link, unsafe name); filter and link hits count as
                // Filtered, unsafe names as Blocked, and every case goes through Skip.
                if (f.Skip(fi)) { t.Skip(relp); t.Filtered++; continue; }
                if (LocalPathSafety.IsLink(fi)) { t.Skip(relp); t.Filtered++; t.Notes.Add(string.Format(L10n.T("{0}: yerel bağlantı (symlink), atlandı"), relp)); continue; }
                // A name with command-break characters or a traversal name cannot become a remote
                // path; the note swaps CR and LF for '?' so the log line is not split.
                if (UploadPolicy.HasCommandBreak(fi.Name) || RemotePath.IsTraversalName(fi.Name))
                {
                    t.Skip(relp); t.Blocked++;
                    t.Notes.Add(string.Format(L10n.T("{0}: adı uzak yol olarak güvenli değil (satır sonu, NUL ya da ters bölü), engellendi"), relp.Replace('\r', '?').Replace('\n', '?')));
                    continue;
                }
                // Indexer assignment, so a repeated key overwrites instead of throwing.
                t.Files[relp] = (fi.Length, fi.LastWriteTime);
            }
            foreach (var d in dirs)
            {
                var name = Path.GetFileName(d); var relp = rel.Length == 0 ? name : rel + "/" + name;
                // Folders are filtered by name only, unlike files, which pass their FileInfo to
                // the filter.
                if (f.SkipFolder(name)) { t.Skip(relp); t.Filtered++; continue; }
                // The path is tested rather than the name, so symlinked or junction folders are
                // never descended into and the walk cannot leave root through them.
                if (LocalPathSafety.IsLinkPath(d)) { t.Skip(relp); t.Filtered++; t.Notes.Add(string.Format(L10n.T("{0}: yerel bağlantı (symlink/junction), içine inilmedi"), relp)); continue; }
                // Depth limit: root's children are checked at depth 0, so folders down to 64
                // levels below root are entered and a folder at the 65th level is blocked.
                if (UploadPolicy.HasCommandBreak(name) || RemotePath.IsTraversalName(name) || depth >= 64)
                {
                    t.Skip(relp); t.Blocked++;
                    t.Notes.Add(string.Format(L10n.T("{0}: klasör adı geçersiz ya da çok derin, engellendi"), relp.Replace('\r', '?').Replace('\n', '?')));
                    continue;
                }
                // A folder is added before recursing, so a parent always precedes its children in
                // Dirs.
                t.Dirs.Add(relp);
                Walk(d, relp, depth + 1);
            }
        }
        // A missing root returns the TreeScan as created instead of throwing; only an existing but
        // unreadable root raises an IOException.
        if (Directory.Exists(root)) Walk(root, "", 0);
        return t;
    }

    /// <summary>
    /// Uzak ağacın TAMAMI — eşgüdümlü yineleme muhafızıyla.
    /// </summary>
    internal static async Task<bool> ScanRemoteTreeAsync(IRemoteClient c, string root, TransferFilter f, TreeScan t, CancellationToken ct)
    {
        // The guard gets the client and a listing delegate; every folder, root included, must pass
        // it before being listed.
        var guard = new WalkGuard(c, (p, token) => c.ListAsync(p, token));
        // Becomes false only when the root itself fails the guard or cannot be listed; subfolder
        // failures only clear t.Ok.
        var rootOk = true;
        async Task Walk(string dir, string rel, RemoteEntry? entry)
        {
            // The root has no parent entry, so it uses CheckRootAsync; subfolders are checked
            // against their parent path and the entry seen in the parent's listing.
            var check = entry is null ? await guard.CheckRootAsync(dir, ct).ConfigureAwait(false)
                : await guard.CheckAsync(RemotePath.Parent(dir), entry, ct).ConfigureAwait(false);
            if (!check.Safe)
            {
                t.Ok = false; t.Skip(rel);
                t.Notes.Add(check.Describe(dir));
                if (rel.Length == 0) rootOk = false; // listelenemeyen kök: üzerine pervasız yazmak YASAK
                return;
            }
            IReadOnlyList<RemoteEntry> list;
            // Cancellation is rethrown so it aborts the scan instead of becoming a note.
            try { list = await c.ListAsync(dir, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Kök listelenemediyse karşı tarafın durumu BİLİNMİYOR: üzerine yükleme de,
                // "zaten aynı" varsayarak atlama da güvenli değil — komutu BAŞTAN başarısız say.
                t.Ok = false; t.Skip(rel);
                // The exception text is passed through Clean before it is stored.
                t.Notes.Add(dir + ": " + Clean(DiagInfo.Describe(ex)));
                if (rel.Length == 0) rootOk = false;
                return;
            }
            foreach (var e in list)
            {
                var relp = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                // Remote links are neither followed nor recorded as files.
                if (e.IsLink) { t.Skip(relp); t.Filtered++; t.Notes.Add(string.Format(L10n.T("{0}: uzak bağlantı, atlandı"), relp)); continue; }
                // One combined test: here unsafe names count as Filtered, whereas the local scan
                // counts them as Blocked.
                if (f.Skip(e) || f.SkipFolder(e.Name) || UploadPolicy.HasCommandBreak(e.Name) || RemotePath.IsTraversalName(e.Name))
                { t.Skip(relp); t.Filtered++; continue; }
                // The entry is passed down so the guard can validate this subfolder against its
                // parent's listing; this walk keeps no depth counter of its own.
                if (e.IsDirectory) { t.Dirs.Add(relp); await Walk(RemotePath.Combine(dir, e.Name), relp, e).ConfigureAwait(false); }
                else t.Files[relp] = (e.Size, e.Modified);
            }
        }
        await Walk(root, "", null).ConfigureAwait(false);
        // The caller decides what an unlistable root means; PlanAsync turns false into an
        // IOException.
        return rootOk;
    }

    // ---------------------------------------------------------------- mirror eylem planı

    internal static async Task<SyncPlan> PlanAsync(IRemoteClient c, bool upload, string localRoot, string remoteRoot,
        TransferFilter f, CompareMode mode, ExistPolicy pol, bool mirror, bool timesOnly, bool wantDirs, CancellationToken ct, string nameCase = "AsIs",
        bool remoteExists = true /* uzak KÖK var mı */)
    {
        // The order of steps is fixed: scan both sides, handle the times-only mode, then files,
        // folders and mirror deletions.
        var plan = new SyncPlan();
        // The local scan does blocking file I/O, so it runs on the thread pool.
        plan.Local = await Task.Run(() => ScanLocalTree(localRoot, f, ct), ct).ConfigureAwait(false);
        plan.Remote = new TreeScan();
        // When the caller reports the remote root as absent, no remote scan runs, R stays empty,
        // and presence probes for adds are skipped further down.
        if (!remoteExists) plan.RemoteRootMissing = true;
        else if (!await ScanRemoteTreeAsync(c, remoteRoot, f, plan.Remote, ct).ConfigureAwait(false))
            throw new IOException(string.Format(L10n.T("Uzak klasör listelenemedi: {0} ({1}); hedefteki durum bilinmeden aktarım yapılmadı."), Clean(remoteRoot), plan.Remote.Notes.FirstOrDefault() ?? ""));
        var L = plan.Local; var R = plan.Remote;
        // src is the side copied from and dst the side copied to; for a download src is R and dst
        // is L.
        var src = upload ? L : R; var dst = upload ? R : L;

        // YALNIZ zaman: eşleşen dosyalar arasında zaman damgası eşitlenir — ayna SİLMEZ.
        // Hash kipinde içeriği aynı olmayan dosya atlanır.
        if (timesOnly)
        {
            // Times-only mode walks local files in ordinal order whatever the direction and acts
            // only on files present on both sides, outside skipped remote paths, that
            // TimestampSync accepts as candidates.
            foreach (var (rel, lf) in L.Files.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (R.Files.TryGetValue(rel, out var rf) && !R.UnderSkipped(rel) && TimestampSync.IsCandidate(lf.Size, lf.Time, rf.Size, rf.Time))
                {
                    if (mode == CompareMode.Hash)
                    {
                        // In hash mode a file whose content differs is dropped, and an undecided
                        // comparison is also counted in Undecided.
                        var (same, und) = await SameContentHash(c, remoteRoot, localRoot, rel, rf.Size, ct).ConfigureAwait(false);
                        if (und) plan.Undecided++;
                        if (!same) continue;
                    }
                    // The time comes from the source side: local time for an upload, remote time
                    // for a download.
                    plan.Acts.Add(new SyncAct(ActKind.Time, rel, lf.Size, upload ? lf.Time : rf.Time));
                }
            }
            // Returns early, so this mode never adds, changes, creates folders or deletes.
            return plan;
        }

        // Uzak taraftan indirmede aynı klasöre büyük/küçük harf (veya NFC/NFD) farkıyla gelen iki
        // uzak öğe varsa biri ÜZERİNE YAZILIR. Çakışan grup aktarım planına girmez.
        var gated = new HashSet<string>(StringComparer.Ordinal);
        // Only for downloads on Windows or macOS; e.g. remote "a/Readme.txt" and "a/README.txt"
        // fold to one key, so both are gated and counted as Blocked on the remote scan.
        if (!upload && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()))
            foreach (var grp in R.Files.Keys.GroupBy(FoldName, StringComparer.Ordinal).Where(g => g.Count() > 1))
                foreach (var rel in grp) { gated.Add(rel); R.Blocked++; R.Notes.Add(string.Format(L10n.T("{0}: yerel dosya sisteminde harf farkıyla çakışıyor, indirilmedi"), Clean(rel))); }

        // Hedefin harf/Unicode katlanmış ad kümesi bir kez hesaplanır.
        var dstFold = new HashSet<string>(dst.Files.Keys.Select(FoldName), StringComparer.Ordinal);
        // Yokluk kanıtlarının tüm planda paylaştığı klasör listeleme önbelleği.
        var proof = new ObnoTra.Services.Remote.RemoteExistence.ListingCache();
        // Hedefteki anahtar: yüklemede her ad parçası sitenin ad kipine (AsIs/Lower/Upper) çevrilir.
        string DestKey(string rel) => upload && nameCase != "AsIs"
            ? string.Join("/", rel.Split('/').Select(seg => UploadNaming.Apply(seg, nameCase))) : rel;
        // Holds an item back: it is neither transferred nor deleted, and the reason is reported.
        void Gate(string rel, string why) { dst.Blocked++; dst.Notes.Add(Clean(rel) + ": " + why); }
        // Resolves rel against remoteRoot and passes the shared proof cache to every probe.
        Task<PresenceProbe> ProveAbsentAsync(string rel) =>
            RemoteExistence.PresenceAsync(c, RemotePath.Combine(remoteRoot, rel), ct, proof);
        // Local data is looked up by rel and remote data by DestKey(rel); both keys are known to
        // exist because this runs only after the destination lookup succeeded.
        async Task<(bool Same, bool Undecided)> Compare(string rel)
        {
            var remoteRel = DestKey(rel);
            var lf = L.Files[rel]; var rf = R.Files[remoteRel];
            if (mode == CompareMode.Hash)
                return await SyncCompare.SameContentAsync(c, RemotePath.Combine(remoteRoot, remoteRel), rf.Size,
                    Path.Combine(localRoot, rel.Replace('/', Path.DirectorySeparatorChar)), ct).ConfigureAwait(false);
            // Size/time comparison never reports undecided.
            return (SyncCompare.LooksSame(mode, lf.Size, lf.Time, rf.Size, rf.Time), false);
        }

        // Ordinal ordering keeps the act list deterministic across runs.
        foreach (var (rel, sf) in src.Files.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // gated is filled only in the download case above.
            if (gated.Contains(rel)) continue;
            var dstKey = DestKey(rel);

            // A file missing at the destination is either gated as uncertain or added.
            if (!dst.Files.TryGetValue(dstKey, out var df))
            {
                if (dst.UnderSkipped(dstKey)) Gate(rel, L10n.T("hedef tarafta taranmayan/süzülen/okunamayan yolun altında"));
                else if (dstFold.Contains(FoldName(dstKey))) Gate(rel, L10n.T("hedefte yalnız harf/Unicode farkıyla eşleşen ad var"));
                else
                {
                    // Yüklemede eksik görünen hedef kanıtsız kabul edilmez: uzak listeleme tam olmayabilir;
                    // yokluk kanıtlanamazsa aktarılmaz.
                    var presence = upload && !plan.RemoteRootMissing ? await ProveAbsentAsync(dstKey).ConfigureAwait(false) : null;
                    // A null presence (a download, or a missing remote root) means no probe was
                    // needed; otherwise only a proven Absent lets the add through.
                    if (presence is null || presence.State == PresenceState.Absent)
                        plan.Acts.Add(new SyncAct(ActKind.Add, rel, sf.Size, sf.Time));
                    else Gate(rel, presence.State == PresenceState.Unknown ? L10n.T("uzak listede görünmedi ama sunucuda var (liste eksik)") : presence.Why);
                }
                continue;
            }

            // Existing files follow the policy: Skip counts them as the same without comparing,
            // Replace always changes them, and any other policy compares.
            if (pol == ExistPolicy.Skip) plan.Same++;
            else if (pol == ExistPolicy.Replace)
                plan.Acts.Add(new SyncAct(ActKind.Change, rel, sf.Size, sf.Time));
            else
            {
                var (same, und) = await Compare(rel).ConfigureAwait(false);
                if (und) plan.Undecided++;
                if (same) plan.Same++;
                else plan.Acts.Add(new SyncAct(ActKind.Change, rel, sf.Size, sf.Time));
            }
        }
        // Folders are planned only on request, when missing at the destination and not under a
        // skipped path.
        if (wantDirs)
        {
            // Yüklemede hedefte yalnız harf farkıyla eşleşen klasör yeniden oluşturulmaz.
            var dstDirsFold = new HashSet<string>(dst.Dirs.Select(FoldName), StringComparer.Ordinal);
            // In an upload a folder that matches an existing one only after case or Unicode
            // folding is not created again.
            foreach (var d in src.Dirs.OrderBy(x => x, StringComparer.Ordinal))
                if (!dst.Dirs.Contains(DestKey(d)) && !dst.UnderSkipped(DestKey(d))) if (!upload || !dstDirsFold.Contains(FoldName(DestKey(d)))) plan.MakeDirs.Add(d);
        }
        if (mirror)
        {
            // Mirror deletion needs both scans complete; any unreadable folder refuses all
            // deletions rather than some.
            if (!plan.Local.Ok || !plan.Remote.Ok)
                plan.DeleteRefused = L10n.T("tarama eksik/hatalı (bir klasör listelenemedi); okunamayan dosyalar yanlışlıkla silinmesin diye ayna silmesi yapılmadı");
            else
            {
                // Deletes yields destination keys absent from the source plus a refusal flag,
                // which per the message is raised when the source looks empty.
                var (dels, refused) = MirrorPlan.Deletes(src.Files.Keys, dst.Files.Keys);
                if (refused) plan.DeleteRefused = L10n.T("kaynak taraf BOŞ görünüyor (bağlantı/yol hatası olasılığı); hedefteki her şeyi silmemek için ayna silmesi yapılmadı");
                else
                {
                    // Lookups use the MirrorPlan.Equivalent comparer, so a destination name
                    // equivalent to a source name is kept.
                    var srcEq = new HashSet<string>(src.Files.Keys, MirrorPlan.Equivalent);
                    foreach (var rel in dels.OrderBy(x => x, StringComparer.Ordinal))
                    {
                        // In an upload, UploadDeletePolicy can veto a deletion; the file is then
                        // counted as Filtered and HiddenKept instead.
                        if (upload && !UploadDeletePolicy.Allows(c, rel, true)) { plan.Remote.Filtered++; plan.HiddenKept++; continue; }
                        if (srcEq.Contains(rel) || src.UnderSkipped(rel) || dst.UnderSkipped(rel)) continue;
                        // İndirmede yerel dosya yalnız uzakta yokluğu kanıtlanınca silinir; belirsiz durum silmez.
                        var missing = !upload ? await ProveAbsentAsync(rel).ConfigureAwait(false) : null;
                        // Each file kept this way raises Uncertain, which PlanSummary reports.
                        if (missing is not null && missing.State != PresenceState.Absent)
                        { plan.Uncertain++; src.Notes.Add(string.Format(L10n.T("{0}: uzakta yokluğu kanıtlanamadı ({1}); yerelde silinmedi"), Clean(rel), missing.State == PresenceState.Unknown ? L10n.T("sunucuda var, liste eksik") : missing.Why)); continue; }
                        // A delete act takes its size from the destination file and carries no
                        // time.
                        plan.Acts.Add(new SyncAct(ActKind.Delete, rel, dst.Files[rel].Item1, null));
                    }
                }
            }
        }
        return plan;
    }

    /// <summary>Uzak ve yerel dosyanın içeriğini hash ile karşılaştırır; karar verilemezse Undecided döner.</summary>
    static Task<(bool Same, bool Undecided)> SameContentHash(IRemoteClient c, string remoteRoot, string localRoot, string rel, long size, CancellationToken ct)
        => SyncCompare.SameContentAsync(c, RemotePath.Combine(remoteRoot, rel), size, Path.Combine(localRoot, rel.Replace('/', Path.DirectorySeparatorChar)), ct);

    /// <summary>
    /// OrderBy on a bool puts false first, so deletions print after all other acts; time-only acts
    /// show as "t", and planned folders follow with a trailing slash.
    /// </summary>
    internal static void PrintPlan(SyncPlan p, bool upload)
    {
        foreach (var a in p.Acts.OrderBy(a => a.Kind == ActKind.Delete).ThenBy(a => a.Rel, StringComparer.Ordinal))
            Out("  " + a.Kind switch { ActKind.Add => "+", ActKind.Change => "~", ActKind.Delete => "-", _ => "t" } + " " + Clean(a.Rel));
        foreach (var d in p.MakeDirs) Out("  + " + Clean(d) + "/");
    }

    internal static string PlanSummary(SyncPlan p)
    {
        // Counts are derived from the act kinds at call time, while Same, Filtered and Blocked are
        // read from the plan's own fields.
        var s = string.Format(L10n.T("Plan: {0} yeni, {1} değişen, {2} kaldırılacak · {3} aynı · {4} süzgeç/bağlantıyla atlandı · {5} engellendi"),
            p.Acts.Count(a => a.Kind == ActKind.Add), p.Acts.Count(a => a.Kind == ActKind.Change),
            p.Acts.Count(a => a.Kind == ActKind.Delete), p.Same, p.Filtered, p.Blocked);
        // The uncertain segment is appended only when at least one file was held back.
        return s + (p.Uncertain > 0 ? " · " + string.Format(L10n.T("{0} belirsiz (aktarılmadı)"), p.Uncertain) : "");
    }

    /// <summary>
    /// Uploads one file, then optionally copies the local modification time to the remote file.
    /// </summary>
    internal static async Task UploadOneAsync(IRemoteClient c, string local, string remote, CancellationToken ct)
    {
        // The timestamp is set only after the locked upload has finished, so it is never applied
        // to a partly written file.
        await RemoteWriteLocks.UploadLockedAsync(c, local, remote, null, ct).ConfigureAwait(false);
        if (App.Settings.PreserveUploadTimestamp)
        {
            // A false return means the server cannot set times and warns once per process; an
            // exception warns every time, but neither fails the upload, and only cancellation
            // propagates.
            try { if (!await c.SetModifiedTimeAsync(remote, File.GetLastWriteTime(local), ct).ConfigureAwait(false) && !_mfmtNoted)
                      { _mfmtNoted = true; Log(ObnoTra.Services.Remote.LogLevel.Warn, L10n.T("Sunucu yüklemede zaman damgası ayarlamayı desteklemiyor; uzak tarihler yükleme anını gösterir. Sonraki eşitlemede --compare size ya da hash kullanın.")); } }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log(ObnoTra.Services.Remote.LogLevel.Warn, string.Format(L10n.T("Zaman damgası eşlenemedi ({0}): {1}"), remote, ex.Message)); }
        }
    }

    /// <summary>
    /// Downloads one file to localRoot plus rel; with mustBeNew it refuses to replace anything
    /// already there.
    /// </summary>
    internal static async Task DownloadOneAsync(IRemoteClient c, string localRoot, string rel, string remote,
        DateTime? mtime, CancellationToken ct, bool mustBeNew = false /* yeni yol sözleşmesi: var olanın üstüne ASLA yazma */)
    {
        // The relative path's slashes become the OS separator before joining.
        var local = Path.Combine(localRoot, rel.Replace('/', Path.DirectorySeparatorChar));
        // ValidateDownload returns null with a reason to reject the target; from here on only the
        // validated path is used.
        var safe = LocalPathSafety.ValidateDownload(localRoot, local, out var why) ?? throw new IOException(L10n.T("Yerel hedef reddedildi: ") + why);
        // A file, a folder or a link at the target all count as existing.
        if (mustBeNew && (File.Exists(safe) || Directory.Exists(safe) || LocalPathSafety.IsLinkPath(safe)))
            throw new IOException(L10n.T("yerelde aynı adlı (ya da harf farkıyla eşleşen) öğe var; üzerine yazılmadı"));
        // Missing parent folders are created before the download starts.
        Directory.CreateDirectory(Path.GetDirectoryName(safe)!);
        await LocalStaging.DownloadAsync(c, remote, safe, null, ct).ConfigureAwait(false);
        // Applying the remote time is best-effort: any failure is swallowed, and the downloaded
        // file remains.
        if (App.Settings.PreserveTimestamp && mtime.HasValue)
            try { File.SetLastWriteTime(safe, mtime.Value); } catch { }
    }
}
