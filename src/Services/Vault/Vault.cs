/*
 * An encrypted, deduplicated store in a remote folder: plaintext chunks are compressed, sealed
 * under an id derived from their content, and gathered into packs named by the SHA-256 of their
 * bytes. Index files list which blob sits at which offset in which pack; snapshot records point at
 * tree blobs listing each file's chunks; a lock file serialises changing operations across
 * machines. The master key is wrapped by a password-derived key and optionally a recovery key, and
 * one or more wrapped copies are tried when opening. Writing runs through a double-buffered pack
 * writer with at most one upload in flight, and reading goes through ranged reads and a small
 * recently-used pack cache behind a single gate. A local record of seen snapshot ids is kept so
 * retention and pruning can refuse to act when backups have disappeared.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Vault;

/// <summary>
/// obnoTra Kasa — şifreli, tekilleştirilmiş (deduplicated) yedek deposu. Yedekler sıkıştırılıp
/// şifrelenmiş parçalar (chunk) olarak paketlere toplanır ve uzak bir klasörde tutulur; aynı
/// veri ne kadar yedek alınırsa alınsın yalnız bir kez saklanır. Ana anahtar kasa parolasıyla
/// (istenirse ayrıca kurtarma anahtarıyla) sarılıdır.
/// </summary>
public sealed partial class Vault : IDisposable
{
    public const string ConfigFile = "config.json";
    /// <summary>Paket (pack) hedef boyutu. Dosya parçaları bu boyuta kadar birleştirilir.</summary>
    public const int PackTarget = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound for a pack accepted from an index and for a pack read from the store.
    /// </summary>
    const long PackLimit = 64L * 1024 * 1024;
    /// <summary>
    /// Upper bound on the size of an index file read and opened.
    /// </summary>
    const long DocLimit = 256L * 1024 * 1024;
    /// <summary>
    /// Extra capacity reserved beyond PackTarget, because a pack is flushed only after the write
    /// that crosses the target.
    /// </summary>
    const int PackSlack = 2 * 1024 * 1024;
    static readonly TimeSpan LockStale = TimeSpan.FromHours(6);   // bundan eski kilit "terk edilmiş" sayılır (yedekler sürebiliyor)
    /// <summary>
    /// Extensions whose content is stored without zlib; the comparison ignores case, so ".JPG"
    /// matches too.
    /// </summary>
    static readonly HashSet<string> Precompressed = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".avif", ".heic", ".mp3", ".mp4", ".m4a", ".m4v",
        ".mov", ".mkv", ".webm", ".ogg", ".opus", ".zip", ".gz", ".tgz", ".bz2", ".xz", ".7z", ".rar",
        ".zst", ".br", ".lz4", ".jar", ".apk", ".woff", ".woff2", ".docx", ".xlsx", ".pptx", ".odt",
        ".ods", ".pdf", ".cab", ".msi",
    };

    internal readonly VaultStore Store;
    internal readonly VaultKeys Keys;
    public VaultConfig Config { get; private set; }
    readonly Action<LogLevel, string>? _log;
    /// <summary>Kasanın açıldığı uzak klasör (bağlantı anahtarı).</summary>
    public string Root => Store.Root;

    /// <summary>
    /// Blob id to its pack and entry; when several packs list an id, the first one added wins and
    /// later ones are ignored.
    /// </summary>
    internal readonly Dictionary<string, (string PackId, BlobEntry Blob)> Index = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, PackEntry> Packs = new(StringComparer.Ordinal);
    /// <summary>
    /// Index file names loaded or written by this instance; PruneAsync deletes these after writing
    /// its replacement.
    /// </summary>
    internal readonly List<string> IndexFiles = [];
    /// <summary>
    /// Set to false after a failed write or prune so the next LoadIndexAsync reloads from the store
    /// instead of trusting memory.
    /// </summary>
    bool _indexLoaded;
    /// <summary>
    /// True when this machine has no record for this vault; then new snapshots are not recorded as
    /// seen, and RequireTrustedLocalState refuses until AdoptCurrentSnapshotsAsync runs.
    /// </summary>
    bool _localStateNeedsAdoption;
    /// <summary>
    /// A stored local-state error, rethrown by RequireTrustedLocalState and
    /// AdoptCurrentSnapshotsAsync.
    /// </summary>
    VaultLocalStateException? _localStateProblem;
    public List<string> UnreadableIndexes { get; } = [];
    /// <summary>
    /// 0 means untouched, 1 means one ranged read was made, 2 means the whole pack is fetched from
    /// then on.
    /// </summary>
    readonly Dictionary<string, int> _packHits = new(StringComparer.Ordinal);   // ReadBlobAsync: paket başına aralık okuma sayacı

    // Son okunan paketler: aynı paketteki parçalar okunurken paket her defasında yeniden indirilmesin.
    private const int PackCacheSize = 4;
    /// <summary>
    /// Ordered most recently used first; ReadPackAsync trims it to PackCacheSize.
    /// </summary>
    readonly LinkedList<(string PackId, byte[] Bytes)> _packCache = new();
    readonly SemaphoreSlim _readGate = new(1, 1);   // eşzamanlı okuyucular önbelleği karışık geçirmesin

    // Aktif paket (henüz tamamlanmamış). Arabellek bir kez tahsis edilir; paketler arasında
    // yeniden kullanılır.
    MemoryStream _pack = new();
    /// <summary>
    /// Blobs written to _pack but not yet uploaded, with offsets into _pack.
    /// </summary>
    readonly Dictionary<string, BlobEntry> _pendingBlobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Uploaded packs not yet named in any index file; CommitIndexAsync writes them out and clears
    /// the list.
    /// </summary>
    readonly List<PackEntry> _newPacks = [];

    // Gönderilmekte olan paket ve boşta bekleyen yedek arabellek.
    MemoryStream? _spare;
    /// <summary>
    /// At most one upload runs at a time; its buffer, blob map and entry are kept so reads and the
    /// completion step can use them.
    /// </summary>
    Task? _inflight;
    MemoryStream? _inflightBuf;
    Dictionary<string, BlobEntry>? _inflightBlobs;
    PackEntry? _inflightEntry;
    /// <summary>
    /// Total pack bytes uploaded by this instance, added only after an upload succeeds.
    /// </summary>
    internal long UploadedBytes;

    /// <summary>
    /// When true, CompleteInflightAsync writes an index file after every 64 new packs.
    /// </summary>
    internal bool AutoCommit = true;

    public List<string> UnreadableSnapshots { get; } = [];

    /// <summary>
    /// Random id of the lock this instance wrote; null means no lock is held.
    /// </summary>
    string? _lockNonce;
    DateTime _lockWritten;
    string _lockOp = "";

    Vault(VaultStore store, VaultKeys keys, VaultConfig cfg, Action<LogLevel, string>? log)
    {
        Store = store; Keys = keys; Config = cfg; _log = log;
    }

    internal void Log(LogLevel l, string m) => _log?.Invoke(l, m);

    /// <summary>
    /// The wrapping label includes the vault id and the kind, so a wrapped key only opens for this
    /// vault and for the same kind of key.
    /// </summary>
    static string WrapAad(VaultConfig c, string kind) => "obnotra-kasa-v1|" + c.Id + "|" + kind;

    // ------------------------------------------------------------------ oluşturma / açma

    public static async Task<bool> ExistsAsync(IRemoteClient c, string root, CancellationToken ct)
        => await new VaultStore(c, root).ExistsAsync(ConfigFile, ct).ConfigureAwait(false);

    /// <summary>Yeni kasa. Parola zorunlu; istendiğinde parolayı sıfırlamak için kurtarma anahtarı da
    /// üretilip kasaya sarılır (kullanıcı anahtarı kasadan <em>ayrı</em> bir yerde saklamalı).</summary>
    public static async Task<(Vault Vault, string? RecoveryKey)> CreateAsync(
        IRemoteClient c, string root, string password, bool withRecovery,
        Action<LogLevel, string>? log, CancellationToken ct, KdfParams? kdf = null)
    {
        // An empty password is refused before anything is written.
        if (string.IsNullOrEmpty(password)) throw new ArgumentException(L10n.T("Kasa parolası boş olamaz."));
        var store = new VaultStore(c, root);
        // Creation refuses a folder that already shows any sign of a vault.
        await EnsureNoVaultAsync(store, ct).ConfigureAwait(false);

        // 16 random bytes give the 32-hex id that ReadConfigsAsync requires.
        var cfg = new VaultConfig
        {
            Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
            CreatedUtc = DateTime.UtcNow, Kdf = kdf ?? KdfParams.New(), App = "obnoTra 2.37.0-rc.1",
        };
        // The plain master key is zeroed in the finally at the end of this method.
        var master = VaultKeys.NewMaster();
        string? rk = null;
        try
        {
            // The password-derived key is zeroed as soon as it has wrapped the master.
            var kek = cfg.Kdf.Derive(password);
            try { cfg.Wrapped = Convert.ToBase64String(VaultKeys.SealWith(kek, master, WrapAad(cfg, "parola"))); }
            finally { CryptographicOperations.ZeroMemory(kek); }
            // The same master key is wrapped a second time under a key derived from a new recovery
            // key.
            if (withRecovery)
            {
                rk = RecoveryKey.New();
                var kek2 = RecoveryKey.Derive(rk);
                try { cfg.RecoveryWrapped = Convert.ToBase64String(VaultKeys.SealWith(kek2, master, WrapAad(cfg, "kurtarma"))); }
                finally { CryptographicOperations.ZeroMemory(kek2); }
            }
            // The three data folders are created before any record is written.
            foreach (var d in new[] { "packs", "index", "snapshots" })
                await store.MkdirsAsync(store.P(d), ct).ConfigureAwait(false);
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(cfg, new JsonSerializerOptions { WriteIndented = true });
            // The same bytes go both to a randomly named file under keys/ and to config.json;
            // opening tries all of them.
            await store.WriteAsync("keys/" + NewKeysName(), jsonBytes, ct).ConfigureAwait(false);
            await store.WriteAsync(ConfigFile, jsonBytes, ct).ConfigureAwait(false);
            VaultLocalStateException? localProblem = null;
            // A new vault has no backups, so the local record is adopted with an empty list; a
            // failure is kept on the instance instead of failing creation.
            try { VaultLocalState.Adopt(cfg.Id, []); }   // yeni kasada görülmüş hiçbir yedek yok
            catch (VaultLocalStateException err) { localProblem = err; }
            // The index counts as loaded because a new vault has no index files.
            var v = new Vault(store, new VaultKeys(master), cfg, log)
            {
                _indexLoaded = true,
                _localStateNeedsAdoption = localProblem is not null,
                _localStateProblem = localProblem,
            };
            v.Log(LogLevel.Info, L10n.T("Şifreli kasa oluşturuldu:") + " " + store.Root);
            return (v, rk);
        }
        finally { CryptographicOperations.ZeroMemory(master); }
    }

    /// <summary>
    /// Random 32-hex name plus ".json", which ReadConfigsAsync picks up from keys/.
    /// </summary>
    static string NewKeysName() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) + ".json";

    static async Task EnsureNoVaultAsync(VaultStore store, CancellationToken ct)
    {
        IReadOnlyList<RemoteEntry> ls;
        try
        {
            // If the folder cannot be listed, the parent listing decides whether it exists.
            ls = await store.Client.ListAsync(store.Root, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // At the top folder there is no parent to check, so the listing error propagates.
            if (store.Root == "/") throw;
            // Klasör henüz yoksa (ilk kurulum) boş sayılır; üst klasörde görünüyor ama listelenemiyorsa hata geçer.
            if ((await store.Client.ListAsync(RemotePath.Parent(store.Root), ct).ConfigureAwait(false)).Any(e => e.Name == RemotePath.Name(store.Root))) throw;
            return;
        }
        // Any of these names, in any case, marks the folder as an existing vault or its remains.
        string[] marks = [ConfigFile, "config.json.yeni", "keys", "packs", "index", "snapshots"];
        if (ls.Any(e => marks.Contains(e.Name, StringComparer.OrdinalIgnoreCase)))
            throw new VaultFormatException(L10n.T("Bu klasörde zaten bir kasa (ya da kasa kalıntısı) var. Yeni kasa için boş bir klasör seçin."));
    }

    /// <summary>Parola ya da kurtarma anahtarıyla (kayıtlar sırayla denenir) anahtarı açar.</summary>
    public static Task<Vault> OpenAsync(IRemoteClient c, string root, string password,
        Action<LogLevel, string>? log, CancellationToken ct)
        => OpenCoreAsync(c, root, cfg => (cfg.Kdf.Derive(password), "parola", cfg.Wrapped), log, ct);

    /// <summary>
    /// The delegate throws for a record without a recovery wrapping, so OpenCoreAsync moves on to
    /// the next record.
    /// </summary>
    public static Task<Vault> OpenWithRecoveryAsync(IRemoteClient c, string root, string recoveryKey,
        Action<LogLevel, string>? log, CancellationToken ct)
        => OpenCoreAsync(c, root, cfg => (RecoveryKey.Derive(recoveryKey), "kurtarma",
            cfg.RecoveryWrapped ?? throw new VaultAuthException(L10n.T("Bu kasa için kurtarma anahtarı üretilmemiş."))), log, ct);

    /// <summary>
    /// Tries each config record in the order ReadConfigsAsync returns; the first one that unwraps
    /// the master key opens the vault. An authentication or format failure on one record only moves
    /// on, and the last such error is thrown if none succeeds.
    /// </summary>
    static async Task<Vault> OpenCoreAsync(IRemoteClient c, string root,
        Func<VaultConfig, (byte[] Kek, string Kind, string Wrapped)> unlock,
        Action<LogLevel, string>? log, CancellationToken ct)
    {
        var store = new VaultStore(c, root);
        var cfgs = await ReadConfigsAsync(store, ct).ConfigureAwait(false);
        VaultAuthException? authEx = null;
        foreach (var cfg in cfgs)
        {
            byte[] kek; string kind, wrapped;
            // Key derivation runs on the thread pool so a slow derivation does not block the
            // caller.
            try { (kek, kind, wrapped) = await Task.Run(() => unlock(cfg), ct).ConfigureAwait(false); }
            catch (VaultAuthException e) { authEx = e; continue; }   // bu kayıtta o iz yok — sonrakini dene
            byte[] master;
            // Unwrapping uses this record's own id and kind as the label; invalid base64 raises
            // FormatException and is treated like a wrong key.
            try { master = VaultKeys.OpenWith(kek, Convert.FromBase64String(wrapped), WrapAad(cfg, kind)); }
            catch (Exception e) when (e is VaultAuthException or FormatException)   // bozuk kayıtta da sonrakine geç
            { authEx = new VaultAuthException(kind == "parola" ? L10n.T("Kasa parolası yanlış.") : L10n.T("Kurtarma anahtarı yanlış.")); continue; }
            finally { CryptographicOperations.ZeroMemory(kek); }
            try
            {
                bool haveState = false; VaultLocalStateException? localProblem = null;
                // A missing or unreadable local record does not block opening; it only sets the
                // flags that stop forget and prune later.
                try { haveState = VaultLocalState.Tracks(cfg.Id); }
                catch (VaultLocalStateException err) { localProblem = err; }
                return new Vault(store, new VaultKeys(master), cfg, log)
                { _localStateNeedsAdoption = !haveState, _localStateProblem = localProblem };
            }
            finally { CryptographicOperations.ZeroMemory(master); }
        }
        // The message used when no record produced an error of its own.
        throw authEx ?? new VaultAuthException(L10n.T("Kasa parolası yanlış."));
    }

    static async Task<List<VaultConfig>> ReadConfigsAsync(VaultStore store, CancellationToken ct)
    {
        var names = new List<string>();
        if (await store.ExistsAsync(ConfigFile, ct).ConfigureAwait(false)) names.Add(ConfigFile);
        if (await store.ExistsAsync("config.json.yeni", ct).ConfigureAwait(false)) names.Add("config.json.yeni");   // parola değişiminin yarım kalan yazımı
        try { names.AddRange((await store.ListFilesAsync("keys", ct).ConfigureAwait(false)).Where(e => e.Name.EndsWith(".json", StringComparison.Ordinal)).Select(e => "keys/" + e.Name)); }
        catch (OperationCanceledException) { throw; }
        catch { /* keys/ okunamıyorsa bulunan kayıtlarla devam et */ }
        var result = new List<VaultConfig>();
        foreach (var n in names)
        {
            VaultConfig? cfg;
            try
            {
                var bytes = await store.ReadAsync(n, 1 << 20, ct).ConfigureAwait(false);
                cfg = JsonSerializer.Deserialize<VaultConfig>(bytes);
            }
            catch (OperationCanceledException) { throw; }
            catch { cfg = null; }
            // A usable record has format 1, a 32-character id and a non-empty password wrapping.
            if (cfg is null || cfg.Format != 1 || cfg.Id.Length != 32 || cfg.Wrapped.Length == 0) continue;
            // Records carrying the same pair of wrapped keys are kept once, so the same key is not
            // tried twice.
            if (result.Any(x => x.Wrapped == cfg.Wrapped && x.RecoveryWrapped == cfg.RecoveryWrapped)) continue;
            result.Add(cfg);
        }
        // With no names found the folder holds no vault; with names but none usable, the records
        // are unreadable or of another format.
        if (result.Count == 0)
            throw new VaultFormatException(names.Count == 0
                ? L10n.T("Bu klasörde şifreli kasa yok.")
                : L10n.T("Kasa kaydı (config.json) okunamadı ya da bu sürümle uyumsuz."));
        return result;
    }

    /// <summary>Parolayı değiştirir: aynı ana anahtar yeni bir anahtarla yeniden sarılır, veri
    /// paketlerine dokunulmaz. Yeni kayıt önce keys/ altına yazılır, sonra config.json değiştirilir.</summary>
    public async Task ChangePasswordAsync(string newPassword, CancellationToken ct, KdfParams? kdf = null)
    {
        if (string.IsNullOrEmpty(newPassword)) throw new ArgumentException(L10n.T("Kasa parolası boş olamaz."));
        // The master key is exported from the already opened keys, so the old password is not
        // needed.
        var master = await RecoverMasterAsync(ct).ConfigureAwait(false);
        try
        {
            // A JSON round-trip copy is changed so Config stays as it was until ReplaceConfigAsync
            // succeeds.
            var cfg = Clone(Config);
            // New derivation parameters are used unless the caller supplies some.
            cfg.Kdf = kdf ?? KdfParams.New();
            var kek = await Task.Run(() => cfg.Kdf.Derive(newPassword), ct).ConfigureAwait(false);
            try { cfg.Wrapped = Convert.ToBase64String(VaultKeys.SealWith(kek, master, WrapAad(cfg, "parola"))); }
            finally { CryptographicOperations.ZeroMemory(kek); }
            // Only the password wrapping changes; the recovery wrapping is carried over from the
            // copy.
            await ReplaceConfigAsync(cfg, ct).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(master); }
    }

    /// <summary>Yeni kurtarma anahtarı üretir; eskisi geçersiz olur.</summary>
    public async Task<string> NewRecoveryKeyAsync(CancellationToken ct)
    {
        var master = await RecoverMasterAsync(ct).ConfigureAwait(false);
        try
        {
            var cfg = Clone(Config);
            var rk = RecoveryKey.New();
            var kek = RecoveryKey.Derive(rk);
            // Only the recovery wrapping is replaced; the password wrapping is kept as it was.
            try { cfg.RecoveryWrapped = Convert.ToBase64String(VaultKeys.SealWith(kek, master, WrapAad(cfg, "kurtarma"))); }
            finally { CryptographicOperations.ZeroMemory(kek); }
            // Once the old keys files are deleted, no record carrying the previous recovery
            // wrapping remains.
            await ReplaceConfigAsync(cfg, ct).ConfigureAwait(false);
            return rk;
        }
        finally { CryptographicOperations.ZeroMemory(master); }
    }

    static VaultConfig Clone(VaultConfig c)
        => JsonSerializer.Deserialize<VaultConfig>(JsonSerializer.SerializeToUtf8Bytes(c))!;

    Task<byte[]> RecoverMasterAsync(CancellationToken ct) => Task.FromResult(Keys.ExportMaster());

    /// <summary>
    /// Writes in an order where an openable new record exists at every step: first a new keys/
    /// file, then config.json.yeni, then config.json is removed and the new file renamed into
    /// place, and finally old keys/ files are deleted. ReadConfigsAsync reads config.json.yeni too,
    /// so a stop before the rename still opens with the new key.
    /// </summary>
    async Task ReplaceConfigAsync(VaultConfig cfg, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(cfg, new JsonSerializerOptions { WriteIndented = true });
        var oldKeys = new List<string>();
        // Old names are listed before the new file is written; the filter below also excludes the
        // new name.
        try { oldKeys = (await Store.ListFilesAsync("keys", ct).ConfigureAwait(false)).Select(e => e.Name).ToList(); }
        catch (OperationCanceledException) { throw; }
        catch { }
        var mine = NewKeysName();
        await Store.WriteAsync("keys/" + mine, bytes, ct).ConfigureAwait(false);       // önce her zaman çözülebilir bir anahtar dosyası
        await Store.WriteAsync("config.json.yeni", bytes, ct).ConfigureAwait(false);   // sonra config.json'un yeni hali
        // A failure to delete config.json is ignored; the rename below then decides whether the
        // step succeeded.
        try { await Store.DeleteAsync(ConfigFile, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; } catch { }
        await Store.Client.RenameAsync(Store.P("config.json.yeni"), Store.P(ConfigFile), ct).ConfigureAwait(false);
        foreach (var n in oldKeys.Where(n => n != mine))                                 // eski anahtar dosyaları
        {
            try { await Store.DeleteAsync("keys/" + n, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; } catch { /* kalan eski kayıt yalnız eski parolayla açılır */ }
        }
        // The in-memory config changes only after the rename succeeded.
        Config = cfg;
    }

    // ------------------------------------------------------------------ indeks / paket

    /// <summary>Dizin dosyalarını (index/, 32-hex adlar) okuyup Index ve Packs'i kurar.
    /// <paramref name="force"/>: yüklüyse de yeniden oku. <paramref name="strict"/>: okunamayan tek
    /// dosyada bile dur — denetim ve budama yarım bir dizine güvenmemeli.</summary>
    public async Task LoadIndexAsync(CancellationToken ct, bool force = false, bool strict = false)
    {
        if (_indexLoaded && !force) return;
        // Marked unloaded during the reload so an exception leaves it unloaded and a later call
        // reads again.
        _indexLoaded = false;
        // Everything derived from index files is cleared, including the per-pack read counters.
        Index.Clear(); Packs.Clear(); IndexFiles.Clear(); UnreadableIndexes.Clear(); _packHits.Clear();
        var files = await Store.ListFilesAsync("index", ct).ConfigureAwait(false);
        // Only 32-hex names, in ordinal order; the order matters because the first pack to list a
        // blob wins in Index.
        foreach (var name in files.Select(f => f.Name).Where(n => IsHexName(n, 32)).Order(StringComparer.Ordinal))
        {
            IndexDoc doc;
            try
            {
                // The name is part of the sealing string, so an index cannot be passed off under
                // another name.
                doc = SealedJson.Open<IndexDoc>(Keys, await Store.ReadAsync("index/" + name, DocLimit, ct).ConfigureAwait(false), "index:" + name, DocLimit);
            }
            catch (Exception ex) when (ex is VaultAuthException or VaultFormatException or JsonException or InvalidDataException)
            {
                // Strict mode throws on the first unreadable file instead of skipping it.
                if (strict) throw new VaultFormatException(L10n.T("Dizin dosyası okunamadı:") + " " + name[..12] + " — " + ex.Message);
                UnreadableIndexes.Add(name);
                Log(LogLevel.Warn, L10n.T("Dizin dosyası okunamadı, atlandı:") + " " + name[..12] + " — " + ex.Message);
                continue;
            }
            // Each pack passes through AddPackToIndex, which drops invalid entries.
            foreach (var p in doc.Packs) AddPackToIndex(p);
            IndexFiles.Add(name);
        }
        _indexLoaded = true;
    }

    /// <summary>
    /// Skips the whole pack when its id is not 64 lowercase hex, its size is outside 0..PackLimit,
    /// or any blob has a bad id, a negative offset, a length below the minimum, a range past the
    /// pack end, or a raw size outside 0..4 MiB.
    /// </summary>
    internal void AddPackToIndex(PackEntry p, bool indexBlobs = true)
    {
        if (!IsHexName(p.Id, 64) || p.Size is < 0 or > PackLimit) return;
        // Bozuk blok dizini (geçersiz ad/aralık) dizine alınmaz — geri yüklemede (ReadRangeAsync)
        // negatif MemoryStream kapasitesiyle çökerdi; atlanan bloklar eksik-blok olarak raporlanır.
        if (p.Blobs.Any(b => !IsHexName(b.Id, 64) || b.Offset < 0 || b.Length < 29
            || b.Offset + b.Length > p.Size || b.Raw < 0 || b.Raw > 4 * 1024 * 1024)) return;
        Packs.TryAdd(p.Id, p);   // dizinler salt-ekleme (önce eklenen kayıt kazanır)
        if (!indexBlobs) return;
        foreach (var b in p.Blobs)
            Index.TryAdd(b.Id, (p.Id, b));
    }

    /// <summary>
    /// Lowercase hex only; uppercase names do not count.
    /// </summary>
    internal static bool IsHexName(string s, int len) => s.Length == len && s.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));

    internal static bool Compressible(string path) => !Precompressed.Contains(Path.GetExtension(path));

    /// <summary>
    /// Body byte 0 marks raw data and 1 marks zlib data; compression is kept only when it saves
    /// more than 3%. Example: a 1000-byte chunk that compresses to 980 bytes (marker included) is
    /// not under 970, so it is stored raw. Chunks of 64 bytes or fewer are never compressed.
    /// </summary>
    internal byte[] EncodeBlob(string id, byte[] plain, bool compress)
    {
        byte[] body;
        if (compress && plain.Length > 64)
        {
            using var o = new MemoryStream(plain.Length / 2 + 16);
            o.WriteByte(1);
            // Hızlı katman: zaten sıkıştırılmış biçimler Precompressed ile ayıklanır.
            using (var z = new ZLibStream(o, CompressionLevel.Fastest, leaveOpen: true)) z.Write(plain);
            // The compressed length includes the one marker byte.
            body = o.Length < plain.Length * 97L / 100 ? o.ToArray() : Raw();
        }
        else body = Raw();
        // Sealing with the blob id ties the ciphertext to that id, so a blob cannot be opened
        // under another id.
        return Keys.Seal(body, "blob:" + id);

        // The new array starts zeroed, so its first byte is the raw marker.
        byte[] Raw() { var d = new byte[plain.Length + 1]; Buffer.BlockCopy(plain, 0, d, 1, plain.Length); return d; }
    }

    /// <summary>
    /// Opens the seal with the blob id, removes the marker, inflates exactly raw bytes and requires
    /// the stream to end there, then recomputes the id from the plaintext; any mismatch throws
    /// VaultAuthException.
    /// </summary>
    internal byte[] DecodeBlob(string id, ReadOnlySpan<byte> sealedBlob, int raw)
    {
        var body = Keys.Open(sealedBlob, "blob:" + id);
        if (body.Length == 0) throw new VaultAuthException(L10n.T("Boş blok."));
        byte[] plain;
        if (body[0] == 0) plain = body[1..];
        else if (body[0] == 1)
        {
            plain = new byte[raw];
            using var z = new ZLibStream(new MemoryStream(body, 1, body.Length - 1), CompressionMode.Decompress);
            int got = 0, k;
            while (got < raw && (k = z.Read(plain, got, raw - got)) > 0) got += k;
            if (got != raw || z.ReadByte() != -1) throw new VaultAuthException(L10n.T("Blok boyutu tutmuyor."));
        }
        else throw new VaultAuthException(L10n.T("Bilinmeyen blok biçimi."));
        // The raw length check also covers the uncompressed case, where the length comes from the
        // body.
        if (plain.Length != raw || !string.Equals(Keys.Id(plain), id, StringComparison.Ordinal))
            throw new VaultAuthException(L10n.T("Blok içeriği kimliğiyle eşleşmiyor (bozuk veri)."));
        return plain;
    }

    bool PackCached(string packId)
    {
        for (var node = _packCache.First; node is not null; node = node.Next)
            if (node.Value.PackId == packId) return true;
        return false;
    }

    /// <summary>İstenen paketi önbellekten (en başa alarak) ya da uzaktan okur; PackCacheSize'dan
    /// fazlası olduğunda en eskisi atılır.
    /// <paramref name="verifyHash"/>: paket içeriğinin SHA-256'sı dosya adıyla karşılaştırılır
    /// (denetim ve budama); geri yüklemenin sıcak yolunda kapalıdır.</summary>
    internal async Task<byte[]> ReadPackAsync(string packId, CancellationToken ct, bool verifyHash = false)
    {
        // A cache hit moves the entry to the front, so the least recently used pack is evicted
        // first.
        for (var node = _packCache.First; node is not null; node = node.Next)
            if (node.Value.PackId == packId)
            {                      // önbellekte — en başa (en yeniye) taşı
                _packCache.Remove(node); _packCache.AddFirst(node); return node.Value.Bytes;
            }
        // The download is capped at PackLimit.
        var data = await Store.ReadAsync("packs/" + packId, PackLimit, ct).ConfigureAwait(false);
        if (verifyHash && !string.Equals(Convert.ToHexStringLower(SHA256.HashData(data)), packId, StringComparison.Ordinal))
            throw new VaultAuthException(L10n.T("Paket bozuk (sağlama tutmuyor):") + " " + packId[..12]);
        // New packs go to the front; the oldest beyond PackCacheSize are dropped.
        _packCache.AddFirst((packId, data));
        while (_packCache.Count > PackCacheSize) _packCache.RemoveLast();
        return data;
    }

    public async Task<byte[]> ReadBlobAsync(string id, CancellationToken ct)
    {
        // One gate serialises all blob reads because the pack cache and the read counters are
        // shared.
        await _readGate.WaitAsync(ct).ConfigureAwait(false);
        try { return await ReadBlobCoreAsync(id, ct).ConfigureAwait(false); }
        finally { _readGate.Release(); }
    }

    /// <summary>
    /// Looks in the current unsent pack first, then the pack being uploaded, then the index, so
    /// blobs added during this session can be read before they are indexed.
    /// </summary>
    async Task<byte[]> ReadBlobCoreAsync(string id, CancellationToken ct)
    {
        if (_pendingBlobs.TryGetValue(id, out var pb))                  // henüz gönderilmemiş aktif paket
            return DecodeBlob(id, _pack.GetBuffer().AsSpan((int)pb.Offset, pb.Length), pb.Raw);
        if (_inflightBlobs is { } infB && _inflightBuf is not null && infB.TryGetValue(id, out var ib))
            return DecodeBlob(id, _inflightBuf.GetBuffer().AsSpan((int)ib.Offset, ib.Length), ib.Raw);
        if (!Index.TryGetValue(id, out var loc)) throw new VaultFormatException(L10n.T("Kasada eksik blok:") + " " + id[..12]);
        // Pakete ilk dokunuşta yalnız istenen parçayı aralıkla oku; sonraki dokunuşlarda paketin
        // tamamı indirilip önbelleğe alınır.
        if (!PackCached(loc.PackId) && _packHits.GetValueOrDefault(loc.PackId) == 0
            && loc.Blob.Length <= 4 * 1024 * 1024 && loc.Blob.Offset >= 0)
        {
            _packHits[loc.PackId] = 1;
            var rng = await Store.ReadRangeAsync("packs/" + loc.PackId, loc.Blob.Offset, loc.Blob.Length, ct).ConfigureAwait(false);
            if (rng is not null) return DecodeBlob(id, rng, loc.Blob.Raw);
        }
        // From the second touch on the whole pack is fetched and cached, since more of its blobs
        // are probably needed.
        _packHits[loc.PackId] = 2;
        var pack = await ReadPackAsync(loc.PackId, ct).ConfigureAwait(false);
        // The index entry is checked against the bytes actually downloaded before slicing.
        if (loc.Blob.Offset < 0 || loc.Blob.Offset + loc.Blob.Length > pack.Length)
            throw new VaultFormatException(L10n.T("Dizin paketle uyuşmuyor:") + " " + loc.PackId[..12]);
        return DecodeBlob(id, pack.AsSpan((int)loc.Blob.Offset, loc.Blob.Length), loc.Blob.Raw);
    }

    /// <summary>
    /// A blob counts as present if it is indexed, pending in the current pack or in the pack being
    /// uploaded.
    /// </summary>
    internal bool Has(string id) => Index.ContainsKey(id) || _pendingBlobs.ContainsKey(id)
        || (_inflightBlobs?.ContainsKey(id) ?? false);

    /// <summary>Parçayı kasaya ekler; zaten varsa (dedup) eklemez. Eklendi mi döner.</summary>
    internal async Task<bool> AddBlobAsync(string id, byte[] plain, bool compress, CancellationToken ct)
    {
        // Deduplication: an id already present is not written again, and false is returned.
        if (Has(id)) return false;
        await AddSealedAsync(id, EncodeBlob(id, plain, compress), plain.Length, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Önceden sıkıştırılıp şifrelenmiş parçayı pakete ekler. Kopya kontrolü çağıranın
    /// sorumluluğundadır.</summary>
    internal async Task AddSealedAsync(string id, byte[] sealedBlob, int raw, CancellationToken ct)
    {
        // Capacity is raised once to target plus slack, and the buffer is reused for later packs.
        if (_pack.Capacity < PackTarget + PackSlack) _pack.Capacity = PackTarget + PackSlack;
        // The offset is the current end of the buffer; the entry for an id already pending would
        // be replaced.
        _pendingBlobs[id] = new BlobEntry { Id = id, Offset = _pack.Length, Length = sealedBlob.Length, Raw = raw };
        _pack.Write(sealedBlob);
        // The pack is sent once it reaches the target, so it may exceed PackTarget by the size of
        // the last blob.
        if (_pack.Length >= PackTarget) await StartFlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Aktif paketi gönderir ve gönderimin bitmesini bekler.</summary>
    internal async Task FlushPackAsync(CancellationToken ct) { await StartFlushAsync(ct).ConfigureAwait(false); await CompleteInflightAsync(ct).ConfigureAwait(false); }

    /// <summary>Aktif paketi göndermeye başlar (<see cref="_inflight"/>). Bir önceki paket
    /// henüz bitmediyse önce onu bekler (<see cref="CompleteInflightAsync"/>).
    /// Arabellekler çift taraflı çalışır: biri gönderilirken diğerine yazılır.</summary>
    async Task StartFlushAsync(CancellationToken ct)
    {
        // Waiting for the previous upload first keeps at most two buffers in use: one uploading,
        // one being filled.
        await CompleteInflightAsync(ct).ConfigureAwait(false);   // aynı anda en fazla 2 paket: biri gönderiliyor, biri yazılıyor
        if (_pack.Length == 0) return;                           // gönderilecek paket yok
        var buf = _pack; var c = (int)buf.Length;
        // The pack id is the SHA-256 of its bytes, which ReadPackAsync later checks with
        // verifyHash.
        var packId = Convert.ToHexStringLower(SHA256.HashData(buf.GetBuffer().AsSpan(0, c)));
        // Blobs are listed in offset order.
        _inflightEntry = new PackEntry
        {
            Id = packId, Size = c,
            Blobs = _pendingBlobs.Values.OrderBy(b => b.Offset).ToList(),
        };
        // A copy of the pending map lets ReadBlobCoreAsync find these blobs while the upload runs.
        _inflightBlobs = new Dictionary<string, BlobEntry>(_pendingBlobs, StringComparer.Ordinal);
        _inflightBuf = buf;
        _pendingBlobs.Clear();
        // Writing continues in the spare buffer, or a new one when no spare exists.
        _pack = _spare ?? new MemoryStream(PackTarget + PackSlack);
        _pack.SetLength(0);
        _spare = null;
        // The upload is started but not awaited; buf must not be changed until
        // CompleteInflightAsync has awaited it.
        _inflight = Store.WriteAsync("packs/" + packId,
            buf.GetBuffer().AsMemory(0, c), ct);
    }

    /// <summary>Gönderilmekte olan paketi bekler, dizine ekler; <see cref="AutoCommit"/> açıksa ve
    /// yeterince yeni paket biriktiyse dizin dosyasını yazar. Gönderim başarısızsa paket atılır.</summary>
    async Task CompleteInflightAsync(CancellationToken ct)
    {
        if (_inflight is null) return;
        // The field is cleared before awaiting so a failed upload is not awaited a second time.
        var task = _inflight; _inflight = null;

        // On failure the buffer is recycled and the blobs of that pack are lost from this session;
        // the exception propagates to the caller, which resets the writer.
        try { await task.ConfigureAwait(false); }
        catch { DropInflight(); throw; }

        var stats = _inflightEntry!;
        UploadedBytes += stats.Size;
        // Once indexed, the pack's blobs are found through Index by Has and ReadBlobCoreAsync.
        _newPacks.Add(stats); AddPackToIndex(stats);
        DropInflight();
        // The core refresh is used here because RefreshLockAsync would call back into this method.
        await RefreshLockCoreAsync(ct).ConfigureAwait(false);
        // During long backups an index file is written after every 64 uploaded packs, so those
        // packs become indexed before the backup ends.
        if (AutoCommit && _newPacks.Count >= 64) await CommitIndexAsync(ct).ConfigureAwait(false);
    }

    void DropInflight()
    {
        // The uploaded buffer is emptied and kept as the spare for the next pack.
        if (_inflightBuf is { } b) { b.SetLength(0); _spare = b; }       // arabellek sonraki paket için yeniden kullanılır
        _inflightBuf = null; _inflightBlobs = null; _inflightEntry = null;
    }

    /// <summary>Bekleyen paketi gönderir ve yeni paketlerin dizin dosyasını yazar.</summary>
    internal async Task CommitIndexAsync(CancellationToken ct)
    {
        // The current pack is uploaded first, so _newPacks is complete.
        await FlushPackAsync(ct).ConfigureAwait(false);
        if (_newPacks.Count == 0) return;
        // A copy of the list goes into the document because the list is cleared right after.
        await WriteIndexDocAsync(new IndexDoc { Packs = [.. _newPacks] }, ct).ConfigureAwait(false);
        _newPacks.Clear();
    }

    /// <summary>Şifreli dizin dosyasını rastgele bir adla yazar; adını döner.</summary>
    internal async Task<string> WriteIndexDocAsync(IndexDoc doc, CancellationToken ct)
    {
        // The random 32-hex name is also used in the sealing label, tying the content to this
        // name.
        var name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        await Store.WriteAtomicAsync("index/" + name, SealedJson.Seal(Keys, doc, "index:" + name), ct).ConfigureAwait(false);
        IndexFiles.Add(name);
        return name;
    }

    /// <summary>Gönderilmekte olan paketin bitmesini bekler, ardından gönderilmemiş
    /// <see cref="_pack"/> ve <see cref="_pendingBlobs"/> verisini atar.</summary>
    internal async Task DiscardPendingAsync()
    {
        // Errors from the upload are ignored; its data is discarded either way.
        var inf = _inflight; if (inf is not null) { try { await inf.ConfigureAwait(false); } catch { } _inflight = null; }
        DropInflight();
        _pendingBlobs.Clear(); _pack.SetLength(0);
    }

    /// <summary>Yazıcı durumunu baştan kurar: bekleyen veri ve dizine yazılmamış paket listesi atılır.</summary>
    internal async Task ResetWriterAsync()
    {
        // Unlike DiscardPendingAsync, this also forgets uploaded packs not yet in an index file,
        // so no later commit lists them.
        await DiscardPendingAsync().ConfigureAwait(false);
        _newPacks.Clear();
    }

    // ------------------------------------------------------------------ yedek kayıtları

    public async Task<IReadOnlyList<SnapshotDoc>> SnapshotsAsync(CancellationToken ct, bool force = false)
    {
        // The cached list is returned unless a reload is forced.
        if (_snapshots is not null && !force) return _snapshots;
        var list = new List<SnapshotDoc>();
        UnreadableSnapshots.Clear();
        var snaps = await Store.ListFilesAsync("snapshots", ct).ConfigureAwait(false);
        // Only names of the form made by NewSnapshotId are read.
        foreach (var f in snaps.Where(f => IsSnapshotName(f.Name)))
            try
            {
                // Each record is read up to 16 MiB and opened with its file name in the label.
                var doc = SealedJson.Open<SnapshotDoc>(Keys, await Store.ReadAsync("snapshots/" + f.Name, 16 * 1024 * 1024, ct).ConfigureAwait(false), "snapshot:" + f.Name, PackLimit);
                // The id is taken from the file name, not from the record's content.
                doc.Id = f.Name; list.Add(doc);
            }
            catch (Exception ex) when (ex is VaultAuthException or System.Text.Json.JsonException or InvalidDataException)
            {
                UnreadableSnapshots.Add(f.Name);
                Log(LogLevel.Warn, L10n.T("Yedek kaydı okunamadı, atlandı:") + " " + f.Name + " — " + ex.Message);
            }
        // Newest first, ties broken by id; callers rely on this order.
        _snapshots = [.. list.OrderByDescending(s => s.TimeUtc).ThenByDescending(s => s.Id, StringComparer.Ordinal)];
        // When this machine tracks the vault, every listed id is recorded as seen; an untracked
        // vault or a local-state error only sets the flags.
        if (!_localStateNeedsAdoption)
            try
            {
                if (!VaultLocalState.Tracks(Config.Id)) _localStateNeedsAdoption = true;
                else VaultLocalState.Seen(Config.Id, _snapshots);
            }
            catch (VaultLocalStateException err)
            {
                _localStateNeedsAdoption = true;
                _localStateProblem = err;
            }
        return _snapshots;
    }

    /// <summary>
    /// Throws a stored local-state error, or a missing-state exception when this machine has no
    /// record for the vault; checks the record again on disk in case it vanished since opening.
    /// </summary>
    internal void RequireTrustedLocalState()
    {
        if (_localStateProblem is not null) throw _localStateProblem;
        if (_localStateNeedsAdoption) throw new VaultLocalStateMissingException();
        try { if (!VaultLocalState.Tracks(Config.Id)) { _localStateNeedsAdoption = true; throw new VaultLocalStateMissingException(); } }
        catch (VaultLocalStateException err) when (err is not VaultLocalStateMissingException)
        {
            _localStateProblem = err; throw;
        }
    }

    private List<SnapshotDoc>? _snapshots;

    /// <summary>
    /// Records the current snapshot list as this machine's baseline, clearing the need for
    /// adoption.
    /// </summary>
    public async Task AdoptCurrentSnapshotsAsync(CancellationToken ct)
    {
        if (_localStateProblem is not null) throw _localStateProblem;
        var snaps = await SnapshotsAsync(ct, force: true).ConfigureAwait(false);
        VaultLocalState.Adopt(Config.Id, snaps);
        _localStateNeedsAdoption = false;
    }

    /// <summary>
    /// Ids recorded as seen but neither readable nor listed as unreadable now. It uses the cached
    /// list, so callers load it first; with no cached list every known id counts as missing.
    /// </summary>
    public IReadOnlyList<string> MissingKnownSnapshots()
    {
        var now = new HashSet<string>((_snapshots ?? []).Select(s => s.Id).Concat(UnreadableSnapshots), StringComparer.Ordinal);
        return VaultLocalState.Known(Config.Id).Where(id => !now.Contains(id)).ToList();
    }

    public void AcknowledgeMissingSnapshots()
        => VaultLocalState.Forgot(Config.Id, MissingKnownSnapshots());

    /// <summary>
    /// 24 characters: 8 digits, a dash, 6 digits, a dash, then 8 lowercase hex, matching what
    /// NewSnapshotId produces.
    /// </summary>
    internal static bool IsSnapshotName(string n)
        => n.Length == 8 + 1 + 6 + 1 + 8 && n[8] == '-' && n[15] == '-'
           && n.Where((ch, i) => i != 8 && i != 15).All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));

    /// <summary>
    /// A UTC time stamp plus 4 random bytes, so two backups in the same second still get different
    /// ids.
    /// </summary>
    internal static string NewSnapshotId(DateTime utc)
        => utc.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));

    /// <summary>Tek bir yedek kaydını kasaya yazar.</summary>
    internal async Task WriteSnapshotAsync(SnapshotDoc doc, CancellationToken ct)
    {
        // The id is recorded as seen before the upload, but only when this machine already tracks
        // the vault.
        if (!_localStateNeedsAdoption) VaultLocalState.Seen(Config.Id, new[] { doc });
        await Store.WriteAtomicAsync("snapshots/" + doc.Id, SealedJson.Seal(Keys, doc, "snapshot:" + doc.Id), ct).ConfigureAwait(false);
        // The cached list is dropped so the new record appears on the next read.
        _snapshots = null;
    }

    /// <summary>
    /// The tree blobs are read in order, concatenated and parsed as one JSON document; a JSON null
    /// yields an empty tree.
    /// </summary>
    public async Task<TreeDoc> LoadTreeAsync(SnapshotDoc s, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        foreach (var id in s.Tree) ms.Write(await ReadBlobAsync(id, ct).ConfigureAwait(false));
        ms.Position = 0;
        return JsonSerializer.Deserialize<TreeDoc>(ms) ?? new();
    }

    /// <summary>
    /// The tree JSON is chunked like file content, so unchanged stretches of a tree deduplicate
    /// across snapshots.
    /// </summary>
    internal async Task<List<string>> StoreTreeAsync(TreeDoc tree, CancellationToken ct)
    {
        var ids = new List<string>();
        using var ms = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(tree));
        foreach (var chunk in Chunker.Split(ms, Keys.Gear))
        {
            var id = Keys.Id(chunk);
            // ".json" is not in the Precompressed list, so tree blobs are compressed when that
            // saves enough.
            await AddBlobAsync(id, chunk, Compressible("tree.json"), ct).ConfigureAwait(false);
            ids.Add(id);
        }
        return ids;
    }

    // ------------------------------------------------------------------ kilit

    /// <summary>Şifreli kilit kaydını okur; yoksa ya da okunamıyorsa null döner.</summary>
    public async Task<LockDoc?> ReadLockAsync(CancellationToken ct)
    {
        if (!await Store.ExistsAsync("lock.json", ct).ConfigureAwait(false)) return null;
        // A lock that cannot be read or opened is treated as no lock; only cancellation
        // propagates.
        try { return SealedJson.Open<LockDoc>(Keys, await Store.ReadAsync("lock.json", 1 << 20, ct).ConfigureAwait(false), "lock", 512L * 1024 * 1024); }
        catch (OperationCanceledException) { throw; } catch { return null; }   // bozuk/yabancı kilit engel değil
    }

    /// <summary>
    /// A fresh lock with another nonce means busy; a lock older than LockStale, or one of this
    /// instance's own, is overwritten. After writing, the lock is read back, and a different nonce
    /// means another process wrote in between.
    /// </summary>
    internal async Task AcquireLockAsync(string op, CancellationToken ct)
    {
        var cur = await ReadLockAsync(ct).ConfigureAwait(false);
        if (cur is not null && cur.Nonce != _lockNonce && DateTime.UtcNow - cur.TimeUtc < LockStale)
            throw new VaultBusyException(string.Format(L10n.T("Kasa şu an başka bir işlemde ({0}, {1}, {2:g}). Bitmesini bekleyin; takılı kaldığından eminseniz kilidi kaldırın."), cur.Host, cur.Op, cur.TimeUtc.ToLocalTime()));
        // A new nonce for every acquisition, so the read-back check tells this write from any
        // other.
        _lockNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        await WriteLockAsync(op, ct).ConfigureAwait(false);
        var back = await ReadLockAsync(ct).ConfigureAwait(false);
        if (back?.Nonce != _lockNonce)
        {
            _lockNonce = null;
            throw new VaultBusyException(L10n.T("Kasayı aynı anda başka bir işlem de kilitledi; biraz sonra yeniden deneyin."));
        }
    }

    async Task WriteLockAsync(string op, CancellationToken ct)
    {
        _lockOp = op;
        var doc = new LockDoc { Host = Environment.MachineName, Pid = Environment.ProcessId, Op = op, TimeUtc = DateTime.UtcNow, Nonce = _lockNonce! };
        // The lock is sealed under the fixed label "lock"; ReadLockAsync opens it with the same
        // label.
        await Store.WriteAsync("lock.json", SealedJson.Seal(Keys, doc, "lock"), ct).ConfigureAwait(false);
        _lockWritten = DateTime.UtcNow;
    }

    /// <summary>
    /// A refresh is due every 30 minutes, well inside the 6-hour LockStale, so a running operation
    /// never looks abandoned.
    /// </summary>
    bool LockDue => _lockNonce is not null && DateTime.UtcNow - _lockWritten > TimeSpan.FromMinutes(30);

    /// <summary>Uzun işlerde kilidi yeniler; uzun süren bir yedek eski sayılmasın.</summary>
    internal async Task RefreshLockAsync(CancellationToken ct)
    {
        if (!LockDue) return;
        // The in-flight upload is completed first; that step itself ends by refreshing the lock.
        await CompleteInflightAsync(ct).ConfigureAwait(false);
        await RefreshLockCoreAsync(ct).ConfigureAwait(false);
    }

    private async Task RefreshLockCoreAsync(CancellationToken ct)
    {
        if (LockDue) await WriteLockAsync(_lockOp, ct).ConfigureAwait(false);
    }

    internal async Task ReleaseLockAsync()
    {
        // Nothing happens when this instance holds no lock.
        if (_lockNonce is null) return;
        try
        {
            // CancellationToken.None lets the release run even after the operation was cancelled;
            // the lock is deleted only if it still carries this instance's nonce.
            var cur = await ReadLockAsync(CancellationToken.None).ConfigureAwait(false);
            if (cur?.Nonce == _lockNonce) await Store.DeleteAsync("lock.json", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) { Log(LogLevel.Warn, L10n.T("Kasa kilidi kaldırılamadı:") + " " + ex.Message); }
        // The nonce is cleared even when deletion failed, so this instance no longer treats the
        // lock as its own.
        _lockNonce = null;
    }

    public async Task BreakLockAsync(CancellationToken ct)
    {
        // Deletes the lock whoever holds it.
        if (await Store.ExistsAsync("lock.json", ct).ConfigureAwait(false)) await Store.DeleteAsync("lock.json", ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _packCache.Clear();
        _packHits.Clear();
        // The key holder is disposed along with the cached pack data.
        Keys.Dispose();
    }
}
