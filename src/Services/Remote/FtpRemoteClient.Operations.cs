/*
 * Implements the FTP side of the remote client on a shared FluentFTP connection: listing,
 * transfers, directory creation, deletion and path probing. Listings and any command that can move
 * the working directory are serialised by two semaphores, and the working directory is restored
 * (or the connection dropped) when such a command fails. Every transfer first counts itself in a
 * per-direction active counter, then writes rate limits and data type into the shared client
 * config before starting, so concurrent transfers split the bandwidth. Binary downloads and
 * uploads are checked against the server's reported size afterwards. When the server rejects the
 * hidden-entries flag, listing retries without it and remembers that for the connection.
 */
using System.IO;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Helpers;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

public sealed partial class FtpRemoteClient : IRemoteClient, System.IAsyncDisposable, IDirProbe, IPathExistence, IHiddenListing, IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound, IReconnectHint, IAllEntriesListing, ISafeUploadSwap, ISafeUploadControl, IStreamDownload, IRemoteExtras
{
    /// <summary>
    /// Returns a scope for FTP clients found by unwrapping the chain; any other client gets a no-op
    /// scope. While the counter is above zero, DataTypeFor yields Binary regardless of ASCII rules.
    /// </summary>
    public static System.IDisposable ForceBinary(IRemoteClient c)
    {
        if (RemoteClientChain.Unwrap(c) is not FtpRemoteClient f)
            return BinaryScope.None;
        System.Threading.Interlocked.Increment(ref f._forceBinary);
        return new BinaryScope(f);
    }

    /// <summary>O yol için fiili veri tipi: ikili zorlaması veya kural sonucu ASCII.</summary>
    private FtpDataType DataTypeFor(string path)
    {
        // A positive force counter overrides the ASCII rules, so nested ForceBinary scopes all
        // keep Binary in effect.
        if (System.Threading.Volatile.Read(in _forceBinary) > 0) return FtpDataType.Binary;
        return AsciiTypes.UsesAscii(Live.TransferType, TypePathOf(path), App.Settings) ? FtpDataType.ASCII : FtpDataType.Binary;
    }

    private void ApplyDataType(string path)
    {
        // Download and upload types are both set on the one shared config, so the type last
        // applied holds for whatever transfer starts next.
        var dt = DataTypeFor(path);
        _client.Config.DownloadDataType = dt;
        _client.Config.UploadDataType = dt;
    }

    /// <summary>Paylaşımlı bant: toplam sınır, eşzamanlı aktarım sayısına bölünerek her aktarıma uygulanır.</summary>
    private void ApplyRateLimits()
    {
        // Read at each transfer start; the calling transfer has already incremented its counter,
        // so it counts itself in the split.
        var limits = Bandwidth.Current;
        _client.Config.DownloadRateLimit = Share(limits.DownloadKB, System.Threading.Volatile.Read(in _activeDown));
        _client.Config.UploadRateLimit = Share(limits.UploadKB, System.Threading.Volatile.Read(in _activeUp));
    }

    /// <summary>
    /// Per-transfer share of a total KB limit: 900 KB with 3 active gives 300; 0 active is treated
    /// as 1; 2 KB over 5 transfers rounds to 0 and is raised to 1. A limit of 0 or less yields 0.
    /// </summary>
    internal static uint Share(int limitKB, int active) =>
        limitKB > 0 ? (uint)Math.Max(1, limitKB / Math.Max(1, active)) : 0u;

    private async Task<IReadOnlyList<RemoteEntry>> ListCoreAsync(string path, bool hidden, CancellationToken ct)
    {
        if (BadName(path) is { } badPath) throw badPath;
        var opt = BaseListOptions(hidden);
        var machine = UsesMachineListing(opt);
        // The time offset is chosen before locking, from whether machine listing is in use, and
        // handed to BuildEntriesAsync.
        var offset = machine ? _mlsdOffsetMin : _listOffsetMin;
        FtpListItem[] items; FtpReply? lastReply = null;
        var nameList = opt.HasFlag(FtpListOption.NameList);
        // The hidden flag is tried only for non-machine listings that asked for hidden entries and
        // have not seen the flag rejected on this connection.
        var flagged = !machine && hidden && !_allFlagRejected && (nameList || opt.HasFlag(FtpListOption.AllFiles));
        // Set when the listing may silently omit dot-named entries: not machine format and not
        // sent with the flag.
        var hiddenUnknown = !machine && !flagged;
        await _listLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            (items, lastReply) = await ListAttemptCoreAsync(path, opt, nameList, flagged, ct).ConfigureAwait(false);
            // An empty result with a 5xx reply counts as the server refusing the flag, so the same
            // path is listed again without AllFiles.
            if (flagged && items.Length == 0 && IsFlagRejection(lastReply))
            {
                var red = lastReply;
                (items, lastReply) = await ListAttemptCoreAsync(path, opt & ~FtpListOption.AllFiles, nameList, false, ct).ConfigureAwait(false);
                // The fallback is remembered only if the unflagged retry returns entries or a
                // success reply; otherwise the retry's result is passed on unchanged.
                if (items.Length > 0 || (lastReply is { Success: true }))
                {
                    _allFlagRejected = true;
                    hiddenUnknown = true;
                    Emit(LogLevel.Warn, string.Format(L10n.T("Sunucu gizli girdi bayrağını ('-a') reddetti ({0}); bu bağlantıda bayraksız listeleniyor. Noktalı (gizli) adlar listede olmayabilir; ayna ve yedek kararları onları 'uzakta yok' saymaz."), red is { } r ? r.Code + " " + _mask.Mask(r.Message ?? "") : "5xx"));
                }
            }
        }
        finally { _listLock.Release(); }
        // Runs outside the list lock; only the raw server round trips are serialised.
        return await BuildEntriesAsync(items, lastReply, path, machine, offset, hiddenUnknown, ct).ConfigureAwait(false);
    }

    /// <summary>'-a' reddi: başarısız 5xx yanıt; "no files found" iletisi red sayılmaz.</summary>
    private static bool IsFlagRejection(FtpReply? r) =>
        r is { Success: false } reply && !string.IsNullOrEmpty(reply.Code) && reply.Code[0] == '5'
            && !(reply.Message ?? "").Contains("no files found", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One listing round trip; returns the items together with the reply seen right after the
    /// listing command, which the caller uses to judge a flag rejection.
    /// </summary>
    private async Task<(FtpListItem[] items, FtpReply? reply)> ListAttemptCoreAsync(string path, FtpListOption opt, bool nameList, bool all, CancellationToken ct)
    {
        FtpReply? lastReply = null;
        FtpListItem[] items;
        if (nameList)
        {
            items = await WithCwdLockAsync(async () =>
            {
                // The hidden variant goes through the IHiddenNlstClient cast, which requires
                // _client to implement that interface whenever all is true.
                IReadOnlyList<string> names = all ? await ((IHiddenNlstClient)_client).GetHiddenNlstAsync(path, ct).ConfigureAwait(false) : await _client.GetNameListing(path, ct).ConfigureAwait(false);
                lastReply = _client.LastReply;
                // The count is checked before any per-name probing starts, since each name below
                // costs more server round trips.
                RemotePath.CheckListSize(names.Count);
                var list = new List<FtpListItem>();
                var prefix = path.TrimEnd('/') + "/";
                foreach (var raw in names)
                {
                    // Servers may return names as full paths: listing /pub gives prefix /pub/, so
                    // /pub/a.txt becomes a.txt; names without the prefix stay as they are.
                    var name = raw.StartsWith(prefix, StringComparison.Ordinal) ? raw[prefix.Length..] : raw;
                    if (name is "." or "..") continue; // Windows/Serv-U sistem girdileri; 'ls -a' doğal
                    var full = RemotePath.Combine(path, name);
                    var unsafeName = RemotePath.IsUnsafeName(name);
                    // Unsafe names are never probed and end up as files with size -1; others cost
                    // a directory probe and, for files, a SIZE round trip each.
                    var isDir = !unsafeName && await _client.DirectoryExists(full, ct).ConfigureAwait(false);
                    list.Add(new FtpListItem
                    {
                        Name = name,
                        FullName = full,
                        Type = isDir ? FtpObjectType.Directory : FtpObjectType.File,
                        Size = unsafeName || isDir ? -1 : await _client.GetFileSize(full, -1, ct).ConfigureAwait(false),
                    });
                }
                return list.ToArray();
            }, ct).ConfigureAwait(false);
        }
        else
        {
            // Held directly here rather than through WithCwdLockAsync, so a failed listing does
            // not trigger the working-directory restore.
            await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                items = await GatedListingAsync(path, opt, ct).ConfigureAwait(false);
                lastReply = _client.LastReply;
            }
            finally { _cwdLock.Release(); }
        }
        return (items, lastReply);
    }

    /// <summary>Makine ayrıştırıcısında korumalı listeleme; ayrıştırma hataları okunabilir hataya çevrilir.</summary>
    private async Task<FtpListItem[]> GatedListingAsync(string path, FtpListOption opt, CancellationToken ct)
    {
        FtpListItem[] items;
        try
        {
            // The guarded route is used only when the machine parser is active, the options allow
            // guarding and the client implements IGuardedListingClient; otherwise a plain listing
            // is done.
            items = _client.Config.ListingParser == FtpParser.Machine && FtpListGuard.Guardable(opt) && _client is IGuardedListingClient g
                ? await FtpListGuard.GuardedListingAsync(g, _client, path, opt, UsesMachineListing(opt), ct).ConfigureAwait(false)
                : await _client.GetListing(path, opt, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (FtpListGuard.IsParserFault(ex)) { throw FtpListGuard.Unparseable(path, ex); }
        // Name checks run on every successful listing, guarded or not.
        FtpListGuard.CheckNames(items, path);
        return items;
    }

    /// <summary>
    /// Reads a decimal number whose digits are meant as octal: 755 becomes 493. Zero, negatives and
    /// more than four digits give -1.
    /// </summary>
    private static int OctalToMode(int octalLooking)
    {
        if (octalLooking <= 0) return -1;
        var digits = octalLooking.ToString();
        if (digits.Length > 4) return -1;
        return Convert.ToInt32(digits, 8);
    }

    /// <summary>
    /// Inverse of OctalToMode: 493 is written in base 8 as "755" and read back as the decimal 755.
    /// </summary>
    private static int ModeToOctalLooking(int mode) => Convert.ToInt32(Convert.ToString(mode, 8));

    public Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume = false)
    {
        LastModeZStats = null;
        // Resume is requested by the caller but kept only if ResumeAllowed agrees for this path.
        resume = ResumeAllowed(remotePath, resume);
        return UseModeZFor(remotePath)
            ? DownloadModeZAsync(remotePath, localPath, progress, ct, resume)
            : DownloadPlainAsync(remotePath, localPath, progress, ct, resume);
    }

    private async Task DownloadPlainAsync(string remotePath, string localPath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume)
    {
        // Incremented before the core runs so ApplyRateLimits counts this download in the split;
        // the finally keeps the counter balanced on failure or cancellation.
        System.Threading.Interlocked.Increment(ref _activeDown);
        try
        {
            await DownloadPlainCoreAsync(remotePath, localPath, progress, ct, resume).ConfigureAwait(false);
        }
        finally { System.Threading.Interlocked.Decrement(ref _activeDown); }
    }

    private async Task DownloadPlainCoreAsync(string remotePath, string localPath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume)
    {
        ApplyRateLimits();
        ApplyDataType(remotePath);
        // FtpProgress reports percent, so the total is inferred: 250 bytes at 25 percent gives 250
        // / 0.25 = 1000. Before any percent is known, Total is 0.
        var p = progress == null ? null : new DirectProgress<FtpProgress>(fp =>
            progress.Report(new TransferProgress
            {
                Transferred = fp.TransferredBytes,
                Total = fp.Progress > 0 ? (long)(fp.TransferredBytes / (fp.Progress / 100d)) : 0,
                BytesPerSecond = fp.TransferSpeed,
            }));
        var mode = resume ? FtpLocalExists.Resume : FtpLocalExists.Overwrite;
        long expected = -1;
        // A failed size query leaves expected at -1, which skips the length check below.
        try { expected = await _client.GetFileSize(remotePath, -1, ct).ConfigureAwait(false); }
        catch { }
        if (await _client.DownloadFile(localPath, remotePath, mode, FtpVerify.None, p, ct).ConfigureAwait(false) == FtpStatus.Failed)
            throw new IOException(string.Format(L10n.T("İndirme başarısız: {0}"), remotePath));
        // Only binary transfers are compared, because ASCII mode may change line endings and with
        // them the byte count.
        if (expected >= 0 && DataTypeFor(remotePath) == FtpDataType.Binary)
        {
            var got = new FileInfo(localPath).Length;
            if (got != expected)
                throw new IOException(string.Format(L10n.T("Eksik indirme: {0}/{1} bayt"), got, expected) + " — " + remotePath);
        }
    }

    public async Task DownloadToStreamAsync(string remotePath, Stream destination, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        LastModeZStats = null;
        System.Threading.Interlocked.Increment(ref _activeDown);
        try
        {
            ApplyRateLimits();
            ApplyDataType(remotePath);
            var p = progress == null ? null : new DirectProgress<FtpProgress>(fp =>
                progress.Report(new TransferProgress
                {
                    Transferred = fp.TransferredBytes,
                    Total = fp.Progress > 0 ? (long)(fp.TransferredBytes / (fp.Progress / 100d)) : 0,
                    BytesPerSecond = fp.TransferSpeed,
                }));
            long expected = -1;
            try { expected = await _client.GetFileSize(remotePath, -1, ct).ConfigureAwait(false); }
            catch { }
            // The stream need not start at 0, so the byte count is the position advance from here
            // rather than the final position.
            var start = destination.Position;
            if (!await _client.DownloadStream(destination, remotePath, 0, p, ct, 0).ConfigureAwait(false))
                throw new IOException(string.Format(L10n.T("İndirme başarısız: {0}"), remotePath));
            var got = destination.Position - start;
            if (expected >= 0 && DataTypeFor(remotePath) == FtpDataType.Binary && got != expected)
                throw new IOException(string.Format(L10n.T("Eksik indirme: {0}/{1} bayt"), got, expected) + " — " + remotePath);
        }
        finally { System.Threading.Interlocked.Decrement(ref _activeDown); }
    }

    public Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume = false)
    {
        // A bad name fails the returned task instead of throwing synchronously.
        if (BadName(remotePath) is { } bad) return Task.FromException(bad);
        LastModeZStats = null;
        resume = ResumeAllowed(remotePath, resume);
        return UploadWithPolicyAsync(localPath, remotePath, progress, ct, resume);
    }

    /// <summary>
    /// Mode Z selection uses TypePathOf(remotePath), while the download path checks remotePath
    /// directly.
    /// </summary>
    private Task UploadOnceAsync(string localPath, string remotePath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume) =>
        UseModeZFor(TypePathOf(remotePath))
            ? UploadCompressedAsync(localPath, remotePath, progress, ct, resume)
            : UploadPlainAsync(localPath, remotePath, progress, ct, resume);

    private async Task UploadPlainAsync(string localPath, string remotePath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume)
    {
        System.Threading.Interlocked.Increment(ref _activeUp);
        try
        {
            await UploadPlainCoreAsync(localPath, remotePath, progress, ct, resume).ConfigureAwait(false);
        }
        finally { System.Threading.Interlocked.Decrement(ref _activeUp); }
    }

    private async Task UploadPlainCoreAsync(string localPath, string remotePath, IProgress<TransferProgress> progress, CancellationToken ct, bool resume)
    {
        ApplyRateLimits();
        ApplyDataType(remotePath);
        var total = new FileInfo(localPath).Length;
        var p = progress == null ? null : new DirectProgress<FtpProgress>(fp =>
            progress.Report(new TransferProgress
            {
                Transferred = fp.TransferredBytes,
                Total = total,
                BytesPerSecond = fp.TransferSpeed,
            }));
        // Resume sends only what the remote file lacks (AddToEnd would append the whole file
        // again); otherwise the upload writes without checking for an existing file.
        var mode = resume ? FtpRemoteExists.Resume : FtpRemoteExists.NoCheck;
        FtpStatus status;
        try
        {
            status = await _client.UploadFile(localPath, remotePath, mode, false, FtpVerify.None, p, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && IsPathRefused(ex) && RemotePath.Parent(remotePath) != "/")
        {
            // Üst dizin yoksa oluşturulup bir kez daha denenir; dizin varsa özgün hata korunur.
            try
            {
                var parentDir = RemotePath.Parent(remotePath);
                if (await LockedDirectoryExistsAsync(parentDir, ct).ConfigureAwait(false))
                    throw;
                await CreateDirectoryAsync(parentDir, ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            status = await _client.UploadFile(localPath, remotePath, mode, false, FtpVerify.None, p, ct).ConfigureAwait(false);
        }
        // The size check runs before the failure check, so a Failed status skips verification and
        // falls through to the failure exception below.
        if (status != FtpStatus.Failed && DataTypeFor(remotePath) == FtpDataType.Binary)
        {
            long remote = -1;
            try { remote = await _client.GetFileSize(remotePath, -1, ct).ConfigureAwait(false); }
            catch { }
            var local = new FileInfo(localPath).Length;
            // An unknown remote size (-1) skips the comparison.
            if (remote >= 0 && remote != local)
                throw new IOException(string.Format(L10n.T("Eksik yükleme: sunucuda {0}/{1} bayt"), remote, local) + " — " + remotePath);
        }
        if (status == FtpStatus.Failed)
            throw new IOException(string.Format(L10n.T("Yükleme başarısız: {0}"), remotePath));
    }

    private static bool IsPathRefused(Exception ex)
    {
        // Walks the InnerException chain, so a 550 or 553 wrapped by another exception still
        // counts as refused.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is FtpCommandException cmd && cmd.CompletionCode is "550" or "553")
                return true;
        }
        return false;
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        if (BadName(path) is { } bad) return Task.FromException(bad);
        return WithCwdLockAsync(async () =>
        {
            // true asks FluentFTP to create missing parent directories too; the command runs under
            // the cwd lock because creation may change the working directory.
            await _client.CreateDirectory(path, true, ct).ConfigureAwait(false);
            return true;
        }, ct);
    }

    private Task<bool> LockedDirectoryExistsAsync(string path, CancellationToken ct) =>
        WithCwdLockAsync(() => _client.DirectoryExists(path, ct), ct);

    /// <summary>Çalışma dizinini değiştirebilen komutlar tek kilit altında; hata olursa önceki dizine dönülür,
    /// dönülemezse bağlantı kapatılır.</summary>
    private async Task<T> WithCwdLockAsync<T>(Func<Task<T>> op, CancellationToken ct)
    {
        await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // When the client has no cached working directory, it is asked for through
            // RealWorkingDirectoryAsync before the operation runs.
            var before = _client.Status.LastWorkingDir ?? await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            try
            {
                return await op().ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    // A dropped connection cannot be restored, so it jumps straight to the
                    // disconnect path below.
                    if (!_client.IsConnected)
                        throw new IOException("bağlantı kapalı");
                    // Uses CancellationToken.None so a cancelled operation still restores the
                    // directory.
                    await _client.SetWorkingDirectory(before, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // If the directory cannot be restored, the connection is closed so later
                    // commands do not run in an unknown directory; the original exception is then
                    // rethrown.
                    try { await _client.Disconnect(default).ConfigureAwait(false); }
                    catch { }
                }
                throw;
            }
        }
        finally { _cwdLock.Release(); }
    }

    public Task DeleteFileAsync(string path, CancellationToken ct)
    {
        if (BadName(path) is { } bad) return Task.FromException(bad);
        // No cwd lock here; the delete is sent directly.
        return _client.DeleteFile(path, ct);
    }

    /// <summary>
    /// Deletes a folder with everything in it. The walk uses this client's own listing, so hidden
    /// entries are included; a link is removed as a link, and a subfolder WalkGuard cannot verify
    /// as real stops the walk, so it never deletes through a link into its target.
    /// </summary>
    public async Task DeleteDirectoryAsync(string path, CancellationToken ct)
    {
        if (BadName(path) is { } bad) throw bad;
        var guard = new WalkGuard(this);
        foreach (var e in await ListAllAsync(path, ct).ConfigureAwait(false))
        {
            if (e.IsDirectory && !e.IsLink)
            {
                var check = await guard.CheckAsync(path, e, ct).ConfigureAwait(false);
                if (!check.Safe) throw new IOException(check.Describe(e.FullPath));
                await DeleteDirectoryAsync(e.FullPath, ct).ConfigureAwait(false);
            }
            else await DeleteFileAsync(e.FullPath, ct).ConfigureAwait(false);
        }
        await RemoveEmptyDirectoryAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>Plain RMD: FluentFTP's DeleteDirectory would empty the folder first.</summary>
    public async Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct)
    {
        if (BadName(path) is { } bad) throw bad;
        var r = await _client.Execute("RMD " + path, ct).ConfigureAwait(false);
        if (!r.Success) throw new FtpCommandException(r);
        ForgetDirListing(RemotePath.Parent(path));
    }

    public async Task RenameAsync(string fromPath, string toPath, CancellationToken ct)
    {
        if ((BadName(fromPath) ?? BadName(toPath)) is { } bad) throw bad;
        ct.ThrowIfCancellationRequested();
        var r = await RenameRawAsync(fromPath, toPath).ConfigureAwait(false);
        if (!r.Success) throw new FtpCommandException(r);
    }

    /// <summary>
    /// SITE CHMOD takes the octal digits: mode 420 goes out as 644. File-type bits above 07777
    /// are dropped, as the command carries permissions only.
    /// </summary>
    public Task ChmodAsync(string path, int mode, CancellationToken ct)
    {
        if (BadName(path) is { } bad) return Task.FromException(bad);
        return _client.Chmod(path, ModeToOctalLooking(mode & 0xFFF), ct);
    }

    /// <summary>
    /// Sets the modification time with MFMT, or with the MDTM form that carries a time where the
    /// server offers only MDTM; both take UTC. False when the server has neither or refuses the
    /// command as unknown, so callers report "not supported" instead of failing. An MDTM server
    /// that only reads times takes the stamp for part of the file name, so any MDTM refusal is
    /// read as unsupported.
    /// </summary>
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct)
    {
        if (BadName(path) is { } bad) throw bad;
        var verb = _client.HasFeature(FtpCapability.MFMT) ? "MFMT" : _client.HasFeature(FtpCapability.MDTM) ? "MDTM" : null;
        if (verb == null) return false;
        var stamp = localTime.ToUniversalTime().ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var r = await _client.Execute($"{verb} {stamp} {path}", ct).ConfigureAwait(false);
        if (r.Success) { ForgetDirListing(RemotePath.Parent(path)); return true; }
        if (verb == "MDTM" || r.Code is "500" or "501" or "502" or "504") return false;
        throw new FtpCommandException(r);
    }

    /// <summary>The real target of a staged temp name, so type rules read the target's name.</summary>
    private string TypePathOf(string path) => _stagedTargets.TryGetValue(path, out var target) ? target : path;

    /// <summary>
    /// PWD sent raw, past FluentFTP's cached directory, because the callers need where the server
    /// really is after a raw CWD or CDUP. A doubled quote in the reply stands for one quote.
    /// </summary>
    private async Task<string> RealWorkingDirectoryAsync(CancellationToken ct)
    {
        var r = await _client.Execute("PWD", ct).ConfigureAwait(false);
        var m = r.Success ? PwdReply.Match(r.Message ?? "") : Match.Empty;
        if (!m.Success)
            throw new IOException(string.Format(L10n.T("PWD yanıtı okunamadı: {0} {1}"), r.Code, _mask.Mask(r.Message ?? "")));
        var dir = m.Groups["p"].Value.Replace("\"\"", "\"");
        _client.Status.LastWorkingDir = dir;
        return dir;
    }

    private static readonly Regex PwdReply =
        new("\"(?<p>(?:[^\"]|\"\")*)\"", RegexOptions.CultureInvariant);

    /// <summary>
    /// Where the server really puts a folder: CWD into it, a raw PWD, then back. Null when the
    /// server refuses the CWD (missing, not a folder, no access).
    /// </summary>
    public async Task<string?> RealDirectoryPathAsync(string path, CancellationToken ct)
    {
        if (BadName(path) is { } bad) throw bad;
        await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            if (!(await _client.Execute("CWD " + path, ct).ConfigureAwait(false)).Success) return null;
            try { return await RealWorkingDirectoryAsync(ct).ConfigureAwait(false); }
            finally { await RestoreCwdOrDropAsync(before).ConfigureAwait(false); }
        }
        finally { _cwdLock.Release(); }
    }

    /// <summary>
    /// The real path comes from CWD and PWD. With facts asked for, MLST may name a link outright
    /// (type=OS.unix=slink), which a CWD would follow unnoticed.
    /// </summary>
    public async Task<DirProbe> ProbeDirAsync(string path, bool facts, CancellationToken ct)
    {
        if (BadName(path) is { } bad) throw bad;
        var link = false;
        if (facts && _client.HasFeature(FtpCapability.MLST))
        {
            var r = await _client.Execute("MLST " + path, ct).ConfigureAwait(false);
            link = r.Success && LinkFact.IsMatch(r.InfoMessages ?? "");
        }
        return new DirProbe(await RealDirectoryPathAsync(path, ct).ConfigureAwait(false), PhysicalPwd, link);
    }

    private static readonly Regex LinkFact =
        new(@"(^|;|\s)type=OS\.unix=s(lin|ym)k", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// One probe reply: success proves the path is there. A "not found" refusal settles nothing
    /// but keeps allNotFound; any other refusal (no access, not a folder, busy) clears it, so the
    /// probe can no longer call the path missing.
    /// </summary>
    private static PathState? ReplyPathState(FtpReply reply, ref bool allNotFound)
    {
        if (reply.Success) return PathState.Exists;
        if (!(reply.Code == "550" && NotFoundReply.IsMatch(reply.Message ?? ""))) allNotFound = false;
        return null;
    }

    private static readonly Regex NotFoundReply =
        new(@"no such file|not found|does ?n[o']t exist|can(no|')t find", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private bool PhysicalPwd => _client.ServerType is (FtpServer)20 or (FtpServer)27;

    public bool AlwaysStrict => false;

    public async Task<PathState> ProbePathAsync(string path, CancellationToken ct)
    {
        // Paths with CR, LF or NUL would split the raw commands built below, so they are reported
        // as Unknown without contacting the server.
        if (path.IndexOfAny(['\r', '\n', '\0']) >= 0 || BadName(path) != null)
            return PathState.Unknown;
        var allNotFound = true;
        // MLST is sent only when the server advertises it; a reply that settles the state ends
        // the probe, otherwise allNotFound may be cleared.
        if (_client.HasFeature(FtpCapability.MLST))
        {
            var mlst = await _client.Execute("MLST " + path, ct).ConfigureAwait(false);
            if (ReplyPathState(mlst, ref allNotFound) is { } known)
                return known;
        }
        await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = _client.Status.LastWorkingDir ?? await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            // A successful CWD proves the path is a directory; the previous directory must then be
            // restored.
            var cwd = await _client.Execute("CWD " + path, ct).ConfigureAwait(false);
            if (cwd.Success)
            {
                try
                {
                    await _client.SetWorkingDirectory(before, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Restore failure closes the connection and throws rather than returning
                    // Exists, since the working directory is no longer known.
                    try { await _client.Disconnect(default).ConfigureAwait(false); }
                    catch { }
                    throw new IOException(L10n.T("Çalışma dizini geri alınamadı; bağlantı kapatıldı: ") + ex.Message, ex);
                }
                return PathState.Exists;
            }
            // Only the not-found bookkeeping matters here; any state this reply yields is ignored
            // and probing goes on to SIZE.
            ReplyPathState(cwd, ref allNotFound);
        }
        finally { _cwdLock.Release(); }
        // SIZE is issued after switching to binary, since the size a server reports depends on the
        // transfer type.
        await EnsureBinaryAsync(ct).ConfigureAwait(false);
        if ((await _client.Execute("SIZE " + path, ct).ConfigureAwait(false)).Success)
            return PathState.Exists;
        // Missing only when every reply inspected read as not found; any other failure leaves the
        // result Unknown.
        return allNotFound ? PathState.Missing : PathState.Unknown;
    }
}
