using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ObnoTra.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace ObnoTra.Services.Remote;

/// <summary>
/// SFTP over SSH.NET. Logs in as RemoteArchive's server-command client does (agent, key file
/// with an optional OpenSSH user certificate, default key, password and keyboard-interactive),
/// through a proxy or a jump host, with the host key checked by HostKeyTrust.
///
/// SSH.NET's public SftpClient resolves every path with REALPATH first, which follows a
/// symbolic link: deleting or renaming a link through it would act on the link's target. Those
/// requests therefore go to its SFTP session with the exact path (see <see cref="Raw"/>).
/// </summary>
public sealed class SftpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPhysicalPathProbe, IPathExistence,
    IAllEntriesListing, IStreamDownload, IRemoteExtras, IReconnectHint, ConnectRetry.ITunable, ISiteBound
{
    private readonly Site _site;
    private readonly SecretBox _password;
    private readonly EffectiveSiteOptions _eff;
    private readonly SessionSecretMask _mask = new();
    private SftpClient? _sftp;
    private SshClient? _bastion;
    private ForwardedPortLocal? _forward;
    private volatile bool _needsReconnect;
    private long _epoch;

    public SftpRemoteClient(Site site, string password)
    {
        _site = site;
        _password = new SecretBox(password ?? "");
        _mask.Add(password);
        _eff = SiteOptions.Effective(site, App.Settings);
    }

    public event Action<LogLevel, string>? Log;
    public bool IsConnected => _sftp?.IsConnected == true;
    /// <summary>SFTP has no welcome text.</summary>
    public string? ServerBanner => "";
    public Site BoundSite => _site;
    public int? ConnectRetriesOverride { get; set; }
    /// <summary>REALPATH and LSTAT answer every link question, so the guards always run strict.</summary>
    public bool AlwaysStrict => true;

    bool IReconnectHint.NeedsReconnect => _needsReconnect || (_sftp is not null && !_sftp.IsConnected);
    long IReconnectHint.ConnectEpoch => Interlocked.Read(ref _epoch);

    void IReconnectHint.NoteFailure(Exception ex) => Note(ex);

    /// <summary>
    /// A status reply from the server (no such file, permission denied, …) proves the session is
    /// alive; only a lost or timed-out connection asks for a reconnect. Returns false so it can
    /// sit in an exception filter.
    /// </summary>
    private bool Note(Exception ex)
    {
        if (ex is SshConnectionException or SshOperationTimeoutException or ObjectDisposedException
            || _sftp is { IsConnected: false })
            _needsReconnect = true;
        return false;
    }

    private void Emit(LogLevel l, string m) => Log?.Invoke(l, _mask.Mask(m));
    private Action<LogLevel, string> MaskedLog => Emit;

    private SftpClient Client => _sftp is { IsConnected: true } c ? c
        : throw new SshConnectionException(L10n.T("SFTP bağlantısı kapalı."));

    // ---------- connection ----------

    public async Task ConnectAsync(CancellationToken ct)
    {
        // An imported site whose identity or route was cleared never dials.
        if (RemoteArchive.LockRefusal(_site) is { } refusal)
            throw new IdentitySetupRequiredException(refusal);
        Emit(LogLevel.Info, string.Format(L10n.T("{0}:{1} adresine bağlanılıyor (SFTP)..."), _site.Host, Port(_site)));
        // Agent keys and the key file are read once; only the dial is repeated.
        var keys = LoadKeys(_site, _password.Reveal());
        try
        {
            await ConnectRetry.RunAsync(ConnectRetriesOverride ?? _eff.RetryAttempts,
                () => ConnectOnceAsync(keys, ct), CloseAsync, MaskedLog, ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed last attempt leaves no half-open session or tunnel behind.
            await CloseAsync().ConfigureAwait(false);
            throw;
        }
        Interlocked.Increment(ref _epoch);
        _needsReconnect = false;
        Emit(LogLevel.Info, string.Format(L10n.T("Bağlantı kuruldu: {0}"), _sftp!.ConnectionInfo.ServerVersion));
    }

    private async Task ConnectOnceAsync(IPrivateKeySource[] keys, CancellationToken ct)
    {
        await CloseAsync().ConfigureAwait(false);
        var host = _site.Host;
        var port = Port(_site);
        Site? bastion = null;
        if (_site.UsesJump)
        {
            bastion = JumpHost.Lookup(_site.JumpSiteId!.Value)
                ?? throw new JumpHostException(L10n.T("Atlama sunucusu bulunamadı (silinmiş olabilir); Site Yöneticisi'nde yeniden seçin.")) { Permanent = true };
            if (bastion.UsesJump)
                throw new JumpHostException(L10n.T("Atlama sunucusunun kendisi de atlama sunucusu üzerinden bağlanıyor; zincirleme desteklenmiyor.")) { Permanent = true };
            _bastion = await OpenBastionAsync(bastion, ct).ConfigureAwait(false);
            // The bastion opens the TCP stream to the target; this side sees it as a local port.
            _forward = new ForwardedPortLocal("127.0.0.1", 0, _site.Host, (uint)port);
            _bastion.AddForwardedPort(_forward);
            _forward.Start();
            host = "127.0.0.1";
            port = (int)_forward.BoundPort;
            Emit(LogLevel.Info, string.Format(L10n.T("Atlama sunucusu {0} üzerinden {1}:{2} hedefine tünel açıldı."), bastion.Host, _site.Host, Port(_site)));
        }
        // Through a bastion the proxy applies to the bastion only.
        var ci = Info(_site, host, port, Methods(_site, _password.Reveal(), keys), bastion is null);
        var id = HostKeyTrust.IdFor(_site, bastion);
        HostKeyTrust.RestrictToPreApproved(ci, id, _site.Host);
        var c = new SftpClient(ci)
        {
            OperationTimeout = TimeSpan.FromMilliseconds(Math.Max(ci.Timeout.TotalMilliseconds, 30000)),
            BufferSize = (uint)Bandwidth.BufferBytes,
        };
        var rejected = WatchHostKey(c, id, _site.Host);
        _sftp = c;
        try { await c.ConnectAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException && rejected() is { } why)
        {
            throw new HostKeyRejectedException(why, ex);
        }
    }

    /// <summary>The bastion's own login, under its own identity and proxy.</summary>
    private async Task<SshClient> OpenBastionAsync(Site bastion, CancellationToken ct)
    {
        var password = JumpHost.Password(bastion);
        _mask.Add(password);
        var ci = Info(bastion, bastion.Host, Port(bastion), Methods(bastion, password, LoadKeys(bastion, password)), true);
        var id = HostKeyTrust.IdFor(bastion, null);
        HostKeyTrust.RestrictToPreApproved(ci, id, bastion.Host);
        var ssh = new SshClient(ci);
        var rejected = WatchHostKey(ssh, id, bastion.Host);
        try
        {
            await ssh.ConnectAsync(ct).ConfigureAwait(false);
            return ssh;
        }
        catch (OperationCanceledException) { ssh.Dispose(); throw; }
        catch (Exception ex)
        {
            ssh.Dispose();
            var why = rejected() is { } r ? new HostKeyRejectedException(r, ex) : ex;
            // A refused key or login stays refused; a network failure on the way is retried.
            throw new JumpHostException(string.Format(L10n.T("Atlama sunucusuna ({0}) bağlanılamadı: {1}"), bastion.Host, why.Message), why)
            { Permanent = why is HostKeyRejectedException || ConnectRetry.IsAuthError(ex) || !RetryPolicy.IsTransient(ex) };
        }
    }

    /// <summary>Checks the host key through HostKeyTrust; the returned function gives the reason
    /// when the key was refused.</summary>
    private Func<string?> WatchHostKey(BaseClient c, HostKeyTrust.TrustId id, string certHost)
    {
        string? rejected = null;
        c.HostKeyReceived += (_, e) =>
        {
            string? last = null;
            HostKeyTrust.Verify(id, e, (l, m) => { if (l == LogLevel.Error) last = m; Emit(l, m); }, certHost);
            if (!e.CanTrust) rejected = last ?? string.Format(L10n.T("Sunucu anahtarı reddedildi ({0})."), id.Key);
        };
        return () => rejected;
    }

    private static int Port(Site s) => s.Port <= 0 ? 22 : s.Port;

    /// <summary>
    /// The key sources of a site: agent slots, or its key file (with its certificate). Anything
    /// wrong here is the user's to fix, so it is raised before any dial.
    /// </summary>
    private IPrivateKeySource[] LoadKeys(Site s, string password)
    {
        if (s.SshAgent)
        {
            var slots = SshAgentAuth.NewSlots();
            SshAgentAuth.Load(s, slots, MaskedLog);
            return slots;
        }
        var file = s.PrivateKeyFile;
        var isDefault = false;
        if (string.IsNullOrWhiteSpace(file))
        {
            file = SshOptions.DefaultKeyFor(s, App.Settings);
            if (file is null) return [];
            isDefault = true;
        }
        else if (!File.Exists(file))
            throw new IOException(L10n.T("Site anahtar dosyası bulunamadı:") + " " + file);
        PrivateKeyFile key;
        try { key = isDefault ? KeyFiles.Open(file) : SiteSecrets.OpenSiteKey(s, password, out _); }
        catch (Exception ex) when (isDefault && ex is not OperationCanceledException)
        {
            // The default key is only a convenience: an unreadable one leaves the password login.
            Emit(LogLevel.Warn, string.Format(L10n.T("Varsayılan anahtar açılamadı, atlandı ({0}): {1}"), file, ex.Message));
            return [];
        }
        catch (Exception ex) when (ex is not (FileNotFoundException or DirectoryNotFoundException
                                       or SshCertificateException or OperationCanceledException))
        {
            throw new SftpPassphraseException(string.Format(L10n.T("Özel anahtar açılamadı (anahtar parolası yanlış ya da eksik, ya da biçim desteklenmiyor): {0}"), ex.Message), ex);
        }
        if (SshHostCa.CheckUserCertificate(key, s.Username, out var warning) is { } certReason)
            throw new SshCertificateException(certReason);
        if (warning is not null) Emit(LogLevel.Warn, warning);
        return [key];
    }

    /// <summary>
    /// Fresh methods for one dial (SSH.NET's methods keep per-login state). An agent or key site
    /// logs in with its key, and a second step the server asks for may only be a one-time code;
    /// a password site tries the default key first when there is one.
    /// </summary>
    private AuthenticationMethod[] Methods(Site s, string password, IPrivateKeySource[] keys)
    {
        var methods = new List<AuthenticationMethod>();
        if (keys.Length > 0) methods.Add(new PrivateKeyAuthenticationMethod(s.Username, keys));
        var keyOnly = s.UsesKeyAuth;
        if (!keyOnly) methods.Add(new PasswordAuthenticationMethod(s.Username, password));
        methods.Add(AuthPrompt.Method(s, keyOnly ? null : password, true, () => MaskedLog, keyOnly, _mask));
        return methods.ToArray();
    }

    /// <summary>Connection settings as RemoteArchive.DefaultSsh makes them.</summary>
    private ConnectionInfo Info(Site s, string host, int port, AuthenticationMethod[] methods, bool useProxy)
    {
        var settings = App.Settings;
        var proxy = useProxy ? ProxyResolver.Resolve(settings, s) : null;
        ConnectionInfo ci;
        // Only SOCKS and HTTP proxies carry SSH; Socks4a is sent as Socks4.
        if (proxy is not null && proxy.Kind is ProxyKind.Socks5 or ProxyKind.Socks4 or ProxyKind.Socks4a or ProxyKind.Http)
        {
            var pk = proxy.Kind switch
            {
                ProxyKind.Socks4 or ProxyKind.Socks4a => ProxyTypes.Socks4,
                ProxyKind.Http => ProxyTypes.Http,
                _ => ProxyTypes.Socks5,
            };
            ci = new ConnectionInfo(host, port, s.Username, pk, proxy.Host, proxy.Port, proxy.User, proxy.Pass, methods);
        }
        else
            ci = new ConnectionInfo(host, port, s.Username, methods);
        ci.Timeout = TimeSpan.FromSeconds(Math.Max(5, settings.ConnectTimeoutSec));
        ci.Encoding = RemoteEncoding.ForSftp(s.Encoding);
        SshOptions.Apply(ci, settings, MaskedLog);
        // Certificate algorithms are chosen by the name the user gave, not the tunnel's 127.0.0.1.
        SshHostCa.ConfigureHostKeyAlgorithms(ci, s.Host);
        return ci;
    }

    public async Task DisconnectAsync()
    {
        await CloseAsync().ConfigureAwait(false);
    }

    /// <summary>Closes the SFTP session, then the tunnel and the bastion behind it.</summary>
    private Task CloseAsync()
    {
        var (sftp, fwd, bastion) = (_sftp, _forward, _bastion);
        _sftp = null; _forward = null; _bastion = null;
        try { sftp?.Disconnect(); } catch { }
        try { sftp?.Dispose(); } catch { }
        try { fwd?.Stop(); } catch { }
        try { fwd?.Dispose(); } catch { }
        try { bastion?.Disconnect(); } catch { }
        try { bastion?.Dispose(); } catch { }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        _password.Dispose();
    }

    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => Task.FromResult(Client.WorkingDirectory);

    /// <summary>A relative path is taken from the login folder, as the server itself would.</summary>
    private string Full(string path)
    {
        if (path.StartsWith('/')) return path;
        var home = Client.WorkingDirectory.TrimEnd('/');
        return path.Length == 0 ? (home.Length == 0 ? "/" : home) : home + "/" + path;
    }

    /// <summary>Runs one request, noting a lost connection for the reconnecting wrapper.</summary>
    private async Task<T> Op<T>(Func<SftpClient, Task<T>> op)
    {
        try { return await op(Client).ConfigureAwait(false); }
        catch (Exception ex) when (Note(ex)) { throw; }
    }

    private Task Op(Func<SftpClient, Task> op) => Op<bool>(async c => { await op(c).ConfigureAwait(false); return true; });

    // ---------- listing ----------

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct) => ListAllAsync(path, ct);

    /// <summary>Every entry but "." and "..". A link is shown as a folder when its target is one,
    /// so it can be opened; a broken link stays a file.</summary>
    public Task<IReadOnlyList<RemoteEntry>> ListAllAsync(string path, CancellationToken ct) => Op<IReadOnlyList<RemoteEntry>>(async c =>
    {
        var list = new List<RemoteEntry>();
        await foreach (var f in c.ListDirectoryAsync(Full(path), ct).ConfigureAwait(false))
        {
            // A name holding '/' or NUL cannot be one segment and would point elsewhere.
            if (f.Name is "." or ".." || f.Name.Length == 0 || f.Name.IndexOfAny(['/', '\0']) >= 0) continue;
            list.Add(ToEntry(RemotePath.Combine(path, f.Name), f.Name, f.Attributes));
            RemotePath.CheckListSize(list.Count);
        }
        foreach (var e in list.Where(e => e.IsLink))
        {
            try
            {
                var target = await c.GetAttributesAsync(Full(e.FullPath), ct).ConfigureAwait(false);
                e.IsDirectory = target.IsDirectory;
                e.Size = target.IsDirectory ? -1 : target.Size;
            }
            catch (SftpPathNotFoundException) { }
            catch (SftpPermissionDeniedException) { }
        }
        return list;
    });

    private static RemoteEntry ToEntry(string fullPath, string name, SftpFileAttributes a)
    {
        var mode = ModeOf(a);
        var type = a.IsDirectory ? 'd' : a.IsSymbolicLink ? 'l' : a.IsRegularFile ? '-'
            : a.IsCharacterDevice ? 'c' : a.IsBlockDevice ? 'b' : a.IsNamedPipe ? 'p' : a.IsSocket ? 's' : '?';
        return new RemoteEntry
        {
            Name = name,
            FullPath = fullPath,
            IsDirectory = a.IsDirectory,
            IsLink = a.IsSymbolicLink,
            // Folders get -1 like FTP's: the server's number is the folder file's own size.
            Size = a.IsDirectory ? -1 : a.Size,
            Modified = a.LastWriteTime,
            Mode = mode,
            Permissions = type + RemotePath.ModeToString(mode),
            // SFTP v3 carries numeric ids only.
            Owner = a.UserId.ToString(CultureInfo.InvariantCulture),
            Group = a.GroupId.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Permission bits with setuid, setgid and sticky (0..07777).</summary>
    internal static int ModeOf(SftpFileAttributes a)
        => (a.IsUIDBitSet ? 0x800 : 0) | (a.IsGroupIDBitSet ? 0x400 : 0) | (a.IsStickyBitSet ? 0x200 : 0)
           | (a.OwnerCanRead ? 256 : 0) | (a.OwnerCanWrite ? 128 : 0) | (a.OwnerCanExecute ? 64 : 0)
           | (a.GroupCanRead ? 32 : 0) | (a.GroupCanWrite ? 16 : 0) | (a.GroupCanExecute ? 8 : 0)
           | (a.OthersCanRead ? 4 : 0) | (a.OthersCanWrite ? 2 : 0) | (a.OthersCanExecute ? 1 : 0);

    /// <summary>Sets the twelve mode bits; SSH.NET then sends only the permissions.</summary>
    private static void SetMode(SftpFileAttributes a, int mode)
    {
        a.IsUIDBitSet = (mode & 0x800) != 0; a.IsGroupIDBitSet = (mode & 0x400) != 0; a.IsStickyBitSet = (mode & 0x200) != 0;
        a.OwnerCanRead = (mode & 256) != 0; a.OwnerCanWrite = (mode & 128) != 0; a.OwnerCanExecute = (mode & 64) != 0;
        a.GroupCanRead = (mode & 32) != 0; a.GroupCanWrite = (mode & 16) != 0; a.GroupCanExecute = (mode & 8) != 0;
        a.OthersCanRead = (mode & 4) != 0; a.OthersCanWrite = (mode & 2) != 0; a.OthersCanExecute = (mode & 1) != 0;
    }

    // ---------- transfers ----------

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct) => Op<Stream>(async c =>
    {
        var s = await c.OpenAsync(Full(path), FileMode.Open, FileAccess.Read, ct).ConfigureAwait(false);
        try
        {
            if (offset > 0) s.Seek(offset, SeekOrigin.Begin);
            // Incoming bytes draw on the shared download limit.
            return Bandwidth.Download(s, false);
        }
        catch { s.Dispose(); throw; }
    });

    public async Task DownloadAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
    {
        var total = await GetFileSizeAsync(remotePath, ct).ConfigureAwait(false);
        if (total < 0) throw new FileNotFoundException(L10n.T("Uzak dosya bulunamadı:") + " " + remotePath);
        long have = 0;
        var mode = FileMode.Create;
        if (resume && File.Exists(localPath))
        {
            // Only a shorter local copy is continued; an equal or longer one is fetched again.
            have = new FileInfo(localPath).Length;
            if (have > 0 && have < total) mode = FileMode.Append;
            else have = 0;
        }
        await using var src = await OpenReadAsync(remotePath, have, ct).ConfigureAwait(false);
        await using var dst = LocalStaging.OpenDownloadFile(localPath, mode, FileShare.None, 65536, true);
        var done = await CopyAsync(src, dst, have, total, progress, ct).ConfigureAwait(false);
        if (done < total)
            throw new IOException(string.Format(L10n.T("İndirme eksik kaldı: {0}/{1} bayt ({2})"), done, total, remotePath));
    }

    public async Task DownloadToStreamAsync(string remotePath, Stream destination, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var total = await GetFileSizeAsync(remotePath, ct).ConfigureAwait(false);
        await using var src = await OpenReadAsync(remotePath, 0, ct).ConfigureAwait(false);
        await CopyAsync(src, destination, 0, total, progress, ct).ConfigureAwait(false);
    }

    private async Task<long> CopyAsync(Stream src, Stream dst, long start, long total, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var buf = new byte[Bandwidth.BufferBytes];
        var done = start;
        var sw = Stopwatch.StartNew();
        int n;
        try
        {
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                progress?.Report(new TransferProgress { Transferred = done, Total = total,
                    BytesPerSecond = (done - start) / Math.Max(0.001, sw.Elapsed.TotalSeconds) });
            }
        }
        catch (Exception ex) when (Note(ex)) { throw; }
        return done;
    }

    /// <summary>
    /// With safe upload on (Settings.SafeUpload), the file is written under a temp name beside the
    /// target and renamed over it only when whole, as FtpRemoteClient does, so an interrupted
    /// upload never leaves the target half written. It always starts from zero: resuming would
    /// append to the target, which still holds the whole old version.
    /// </summary>
    public async Task UploadAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume = false)
    {
        if (!App.Settings.SafeUpload) { await UploadDirectAsync(localPath, remotePath, progress, ct, resume).ConfigureAwait(false); return; }
        var full = Full(remotePath);
        var tmp = RemoteStaging.UniqueTempPathFor(full);
        try
        {
            await UploadDirectAsync(localPath, tmp, progress, ct, false).ConfigureAwait(false);
            try { await RenameAsync(tmp, full, ct).ConfigureAwait(false); }
            catch (SshException)
            {
                // Without the POSIX rename the plain request refuses an existing target.
                await DeleteFileAsync(full, ct).ConfigureAwait(false);
                await RenameAsync(tmp, full, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            try { await DeleteFileAsync(tmp, CancellationToken.None).ConfigureAwait(false); } catch { }
            throw;
        }
    }

    private async Task UploadDirectAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume)
    {
        var full = Full(remotePath);
        var total = new FileInfo(localPath).Length;
        long start = 0;
        if (resume)
        {
            // Only a shorter remote copy is continued; an equal or longer one is sent again.
            var have = await GetFileSizeAsync(remotePath, ct).ConfigureAwait(false);
            if (have > 0 && have < total) start = have;
        }
        await using var local = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        local.Position = start;
        await using var src = Bandwidth.Upload(local, true, ct);
        var sw = Stopwatch.StartNew();
        if (start == 0)
        {
            // SSH.NET keeps several writes in flight here, unlike a stream written block by block.
            await Op(c => c.UploadFileAsync(src, full, true, new Relay(sent => progress?.Report(new TransferProgress
            {
                Transferred = sent, Total = total, BytesPerSecond = sent / Math.Max(0.001, sw.Elapsed.TotalSeconds),
            })), ct)).ConfigureAwait(false);
            if (_eff.DefaultFilePerm is int perm) await ApplyPermAsync(full, perm, ct).ConfigureAwait(false);
        }
        else
        {
            Emit(LogLevel.Info, string.Format(L10n.T("{0}: {1}. bayttan devam ediliyor."), remotePath, start));
            await using var dst = await Op(c => c.OpenAsync(full, FileMode.Open, FileAccess.Write, ct)).ConfigureAwait(false);
            dst.Seek(start, SeekOrigin.Begin);
            await CopyAsync(src, dst, start, total, progress, ct).ConfigureAwait(false);
        }
        // A file that shrank while it was read would otherwise count as sent in full.
        if (local.Position < total)
            throw new IOException(L10n.T("Dosya okunurken kısaldı: ") + localPath);
        progress?.Report(new TransferProgress { Transferred = total, Total = total });
    }

    /// <summary>Relays SSH.NET's upload count without a synchronization context.</summary>
    private sealed class Relay(Action<long> report) : IProgress<UploadFileProgressReport>
    {
        public void Report(UploadFileProgressReport value) => report((long)value.TotalBytesUploaded);
    }

    /// <summary>The site's default mode for new files and folders; with "ignore permission
    /// errors" a refusal is only logged.</summary>
    private async Task ApplyPermAsync(string full, int perm, CancellationToken ct)
    {
        try { await ChmodAsync(full, perm, ct).ConfigureAwait(false); }
        catch (Exception ex) when (_eff.IgnorePermErrors && ex is SftpException)
        {
            Emit(LogLevel.Warn, string.Format(L10n.T("İzin ayarlanamadı ({0}): {1}"), full, ex.Message));
        }
    }

    // ---------- files and folders ----------

    public async Task CreateDirectoryAsync(string path, CancellationToken ct)
    {
        var full = Full(path);
        // Missing parents are made first, as the FTP, WebDAV and Dropbox clients make them.
        var parent = RemotePath.Parent(full);
        if (parent != "/" && await StatOrNullAsync(parent, ct).ConfigureAwait(false) is null)
            await CreateDirectoryAsync(parent, ct).ConfigureAwait(false);
        await Op(c => c.CreateDirectoryAsync(full, ct)).ConfigureAwait(false);
        if (_eff.DefaultDirPerm is int perm) await ApplyPermAsync(full, perm, ct).ConfigureAwait(false);
    }

    /// <summary>Removes the name itself: a link goes, its target stays.</summary>
    public Task DeleteFileAsync(string path, CancellationToken ct) => RawAsync(() => RemoveNoFollow(path), ct);

    /// <summary>
    /// The folder and everything in it. Links inside are removed as names and never entered; a
    /// link given as the folder itself is removed alone, its target untouched.
    /// </summary>
    public async Task DeleteDirectoryAsync(string path, CancellationToken ct)
    {
        var self = await RawAsync(() => StrictLStat(path), ct).ConfigureAwait(false);
        if (self.IsSymbolicLink) { await DeleteFileAsync(path, ct).ConfigureAwait(false); return; }
        await DeleteTreeAsync(path, 0, ct).ConfigureAwait(false);
    }

    private async Task DeleteTreeAsync(string dir, int depth, CancellationToken ct)
    {
        if (depth > RemotePath.MaxDepth)
            throw new IOException(string.Format(L10n.T("Klasör çok derin ({0}); silme durduruldu."), dir));
        var entries = new List<(string Path, SftpFileAttributes Attrs)>();
        await foreach (var f in Client.ListDirectoryAsync(Full(dir), ct).ConfigureAwait(false))
            if (f.Name is not ("." or ".."))
                entries.Add((RemotePath.Combine(dir, f.Name), f.Attributes));
        foreach (var (p, a) in entries)
        {
            ct.ThrowIfCancellationRequested();
            // READDIR reports links as links (lstat), so a linked folder is never walked into.
            if (a.IsDirectory && !a.IsSymbolicLink) await DeleteTreeAsync(p, depth + 1, ct).ConfigureAwait(false);
            else await RawAsync(() => RemoveNoFollow(p), ct).ConfigureAwait(false);
        }
        await RawAsync(() => RmdirNoFollow(dir), ct).ConfigureAwait(false);
    }

    public Task RemoveEmptyDirectoryAsync(string path, CancellationToken ct) => RawAsync(() => RmdirNoFollow(path), ct);

    /// <summary>
    /// Renames the name itself. With SftpPosixRename "Auto" the OpenSSH extension replaces an
    /// existing target at once, falling back to the plain request where the server lacks it;
    /// "Off" sends only the plain request, which refuses an existing target.
    /// </summary>
    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct) => RawAsync(() =>
    {
        var (from, to) = (Full(fromPath), Full(toPath));
        if (_eff.SftpPosixRename == "Auto")
        {
            try { Raw.Call(Client, Raw.PosixRename, from, to); return; }
            catch (NotSupportedException) { }
        }
        Raw.Call(Client, Raw.Rename, from, to);
    }, ct);

    public Task ChmodAsync(string path, int mode, CancellationToken ct) => Op(async c =>
    {
        var full = Full(path);
        var a = await c.GetAttributesAsync(full, ct).ConfigureAwait(false);
        SetMode(a, mode);
        c.SetAttributes(full, a);
    });

    public Task<bool> SetModifiedTimeAsync(string path, DateTime localTime, CancellationToken ct) => Op(async c =>
    {
        var full = Full(path);
        var a = await c.GetAttributesAsync(full, ct).ConfigureAwait(false);
        a.LastWriteTime = localTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(localTime, DateTimeKind.Local) : localTime;
        c.SetAttributes(full, a);
        return true;
    });

    public async Task<bool> FileExistsAsync(string path, CancellationToken ct)
    {
        var a = await StatOrNullAsync(path, ct).ConfigureAwait(false);
        return a is not null && !a.IsDirectory;
    }

    /// <summary>Size of the file (a link's target); -1 for a folder or a missing path.</summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        var a = await StatOrNullAsync(path, ct).ConfigureAwait(false);
        return a is null || a.IsDirectory ? -1 : a.Size;
    }

    private Task<SftpFileAttributes?> StatOrNullAsync(string path, CancellationToken ct) => Op<SftpFileAttributes?>(async c =>
    {
        try { return await c.GetAttributesAsync(Full(path), ct).ConfigureAwait(false); }
        catch (SftpPathNotFoundException) { return null; }
    });

    public Task<string> ExecuteRawAsync(string command, CancellationToken ct)
        => Task.FromResult(L10n.T("SFTP ham komutu desteklemiyor."));

    /// <summary>SFTP v3 has no checksum request.</summary>
    public Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
        => Task.FromResult<(string Algorithm, string Value)?>(null);

    // ---------- probes ----------

    public async Task<PathState> ProbePathAsync(string path, CancellationToken ct)
    {
        try
        {
            await Op(c => c.GetAttributesAsync(Full(path), ct)).ConfigureAwait(false);
            return PathState.Exists;
        }
        catch (SftpPathNotFoundException) { return PathState.Missing; }
        catch (SftpPermissionDeniedException) { return PathState.Unknown; }
    }

    /// <summary>The server's REALPATH for the path, and whether LSTAT calls the path itself a link.</summary>
    public Task<DirProbe> ProbeDirAsync(string path, bool facts, CancellationToken ct) => RawAsync(() =>
    {
        var real = StrictRealPath(path);
        var link = facts && StrictLStat(path).IsSymbolicLink;
        return new DirProbe(real, true, link);
    }, ct);

    /// <summary>The physical path of a folder; null when the path is no folder.</summary>
    public Task<string?> RealDirectoryPathAsync(string path, CancellationToken ct) => RawAsync(() =>
    {
        var real = StrictRealPath(path);
        return StatFollow(real).IsDirectory ? real : null;
    }, ct);

    // ---------- extras ----------

    public Task<RemoteExtrasSupport> GetExtrasAsync(CancellationToken ct) => Task.FromResult(new RemoteExtrasSupport(
        true, true, true, true, L10n.T("SFTP: bağ (symlink) oluşturulabilir; sahip ve grup yalnız sayısal kimlikle (uid/gid) değiştirilir.")));

    /// <summary>The target is stored as written (a relative target stays relative).</summary>
    public Task CreateSymlinkAsync(string target, string linkPath, CancellationToken ct)
    {
        if (RemoteExtrasRules.CheckTarget(target, false) is { } bad) throw new ArgumentException(bad);
        if (RemoteExtrasRules.CheckLinkName(RemotePath.Name(linkPath)) is { } badName) throw new ArgumentException(badName);
        // OpenSSH reads SSH_FXP_SYMLINK's two paths in swapped order, and SSH.NET sends them
        // in the order OpenSSH expects: the target first.
        return RawAsync(() => Raw.Call(Client, Raw.SymLink, target, Full(linkPath)), ct);
    }

    public Task SetOwnerAsync(string path, string? owner, string? group, CancellationToken ct)
    {
        if (owner is not null && !RemoteExtrasRules.IsValidOwner(owner, true))
            throw new ArgumentException(L10n.T("SFTP'de sahip yalnız sayısal kimlik (uid) olabilir."));
        if (group is not null && !RemoteExtrasRules.IsValidOwner(group, true))
            throw new ArgumentException(L10n.T("SFTP'de grup yalnız sayısal kimlik (gid) olabilir."));
        return Op(async c =>
        {
            var full = Full(path);
            var a = await c.GetAttributesAsync(full, ct).ConfigureAwait(false);
            if (owner is not null) a.UserId = unchecked((int)uint.Parse(owner, CultureInfo.InvariantCulture));
            if (group is not null) a.GroupId = unchecked((int)uint.Parse(group, CultureInfo.InvariantCulture));
            c.SetAttributes(full, a);
        });
    }

    // ---------- exact-path requests (CompressedUpload and the link guards) ----------

    private async Task<T> RawAsync<T>(Func<T> op, CancellationToken ct)
    {
        try { return await Task.Run(op, ct).ConfigureAwait(false); }
        catch (Exception ex) when (Note(ex)) { throw; }
    }

    private Task RawAsync(Action op, CancellationToken ct) => RawAsync(() => { op(); return true; }, ct);

    /// <summary>STAT: the attributes of what the path leads to, links followed.</summary>
    public SftpFileAttributes StatFollow(string path) => Raw.Call<SftpFileAttributes>(Client, Raw.Stat, Full(path));

    /// <summary>The server's REALPATH of exactly this path; a missing path is an error rather
    /// than its parent's path with the name appended, as SSH.NET's own resolution gives.</summary>
    public string StrictRealPath(string path)
    {
        var r = Raw.Call<KeyValuePair<string, SftpFileAttributes>[]>(Client, Raw.RealPath, Full(path), false);
        return r is { Length: > 0 } && r[0].Key.StartsWith('/') ? r[0].Key
            : throw new IOException(string.Format(L10n.T("Sunucu REALPATH yanıtı geçersiz: {0}"), path));
    }

    /// <summary>LSTAT: the attributes of the name itself; a link reports itself.</summary>
    public SftpFileAttributes StrictLStat(string path) => Raw.Call<SftpFileAttributes>(Client, Raw.LStat, Full(path));

    /// <summary>MKDIR of exactly this name: fails when anything, a link included, stands there.</summary>
    public void MkdirExclusive(string path) => Raw.Call(Client, Raw.MkDir, Full(path));

    /// <summary>
    /// Sets the mode only while the name is still what <paramref name="expected"/> described: not a
    /// link, same type and owner. SETSTAT itself follows links, so the check comes right before it.
    /// </summary>
    public void SetModeNoFollow(string path, SftpFileAttributes expected, int mode)
    {
        var now = StrictLStat(path);
        if (now.IsSymbolicLink || now.IsDirectory != expected.IsDirectory || now.UserId != expected.UserId
            || now.GroupId != expected.GroupId)
            throw new IOException(string.Format(L10n.T("Öğe izin değiştirilmeden önce değişti: {0}"), path));
        SetMode(now, mode);
        Raw.Call(Client, Raw.SetStat, Full(path), now);
    }

    /// <summary>Plain SSH_FXP_RENAME of the names: a link moves as a link, and an existing target
    /// is never replaced.</summary>
    public void RenameNoFollow(string from, string to) => Raw.Call(Client, Raw.Rename, Full(from), Full(to));

    /// <summary>SSH_FXP_REMOVE of the name: a link is removed, its target stays.</summary>
    public void RemoveNoFollow(string path) => Raw.Call(Client, Raw.Remove, Full(path));

    /// <summary>SSH_FXP_RMDIR of the name: only an empty real folder goes.</summary>
    public void RmdirNoFollow(string path) => Raw.Call(Client, Raw.RmDir, Full(path));

    /// <summary>
    /// SSH.NET's SFTP session (internal ISftpSession) has the requests its public client wraps
    /// in link-following path resolution. Only these members are looked up, once; a missing one
    /// raises NotSupportedException (RemoteLinkGuard explains it), and so does a server that
    /// answers "operation unsupported".
    /// </summary>
    internal static class Raw
    {
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Assembly Lib = typeof(SftpClient).Assembly;
        private static readonly PropertyInfo? Session = typeof(SftpClient).GetProperty("SftpSession", Inst);
        private static readonly Type? Iface = Lib.GetType("Renci.SshNet.Sftp.ISftpSession");

        private static MethodInfo? M(string name, params Type[] args) => Iface?.GetMethod(name, args);

        internal static readonly MethodInfo? Stat = M("RequestStat", typeof(string));
        internal static readonly MethodInfo? LStat = M("RequestLStat", typeof(string));
        internal static readonly MethodInfo? MkDir = M("RequestMkDir", typeof(string));
        internal static readonly MethodInfo? RmDir = M("RequestRmDir", typeof(string));
        internal static readonly MethodInfo? Remove = M("RequestRemove", typeof(string));
        internal static readonly MethodInfo? Rename = M("RequestRename", typeof(string), typeof(string));
        internal static readonly MethodInfo? PosixRename = M("RequestPosixRename", typeof(string), typeof(string));
        internal static readonly MethodInfo? SymLink = M("RequestSymLink", typeof(string), typeof(string));
        internal static readonly MethodInfo? SetStat = M("RequestSetStat", typeof(string), typeof(SftpFileAttributes));
        // REALPATH without SSH.NET's fallback to the parent sits on the session class only.
        internal static readonly MethodInfo? RealPath = Lib.GetType("Renci.SshNet.Sftp.SftpSession")
            ?.GetMethod("RequestRealPath", Inst, [typeof(string), typeof(bool)]);

        internal static void Call(SftpClient c, MethodInfo? m, params object[] args) => Call<object?>(c, m, args);

        internal static T Call<T>(SftpClient c, MethodInfo? m, params object[] args)
        {
            if (m is null || Session?.GetValue(c) is not { } session || !m.DeclaringType!.IsInstanceOfType(session))
                throw new NotSupportedException(L10n.T("SSH kitaplığı beklenen SFTP isteğini sunmuyor."));
            try { return (T)m.Invoke(session, args)!; }
            catch (TargetInvocationException tie) when (tie.InnerException is { } inner)
            {
                if (inner is SftpException { StatusCode: StatusCode.OperationUnsupported })
                    throw new NotSupportedException(string.Format(L10n.T("Sunucu bu SFTP isteğini desteklemiyor: {0}"), inner.Message), inner);
                ExceptionDispatchInfo.Capture(inner).Throw();
                throw;
            }
        }
    }
}
