/*
 * Wraps FluentFTP's AsyncFtpClient as the program's FTP remote client. The constructor snapshots
 * the effective site options and builds a client whose login route is chosen by BuildClient:
 * direct, gateway, or one of several proxies. Configuration problems found there are stored in
 * _configError for ThrowIfConfigError to raise later, not thrown while building. Uploads go
 * through UploadWithPolicyAsync, which either writes the target directly or writes a unique temp
 * beside it, reports old leftovers, and calls CommitFtpStagedAsync to rename the temp into place.
 * The connect epoch is read before and after the rename steps, so a swap that spans a reconnect
 * leaves its files alone instead of acting on an unverified session.
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote
{
    /// <summary>
    /// Async FTP engine over FluentFTP.
    /// </summary>
    public sealed partial class FtpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPathExistence, IHiddenListing, IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound, IReconnectHint, IAllEntriesListing, ISafeUploadSwap, ISafeUploadControl, IStreamDownload, IRemoteExtras
    {
        /// <summary>Canlı ayardan çözülen etkin site seçenekleri.</summary>
        private ObnoTra.Models.EffectiveSiteOptions Live =>
            ObnoTra.Models.SiteOptions.Effective(_site, App.Settings);

        /// <summary>Veri bağlantısı etkin (PORT/EPRT) ailesinden mi?</summary>
        private bool ActiveFamily

        {

            // Reads the construction-time snapshot _eff, not Live, so a later settings change does
            // not alter the answer. Every value other than these two, including Epsv and the
            // default, counts as a passive mode.
            get { string dc = _eff.DataConnection; return dc == "Active" || dc == "Eprt"; }

        }

        /// <summary>
        /// The null-conditional call skips the whole invocation when nobody subscribes, so the
        /// message is masked only when it is actually delivered.
        /// </summary>
        private void Emit(LogLevel l, string m) => Log?.Invoke(l, _mask.Mask(m));

        /// <summary>Her Emit zaten maskelidir. Log yoksa null.</summary>
        private Action<LogLevel, string>? MaskedLog => Log == null ? null : Emit;

        /// <summary>
        /// Two routes. With no backup requested, it first tries one plain rename of the temp over
        /// the target. If that is refused on an existing target with a non-4xx reply, or when a
        /// backup is wanted, it performs a three-step swap: move the old version aside, rename the
        /// temp in, then delete or hand over the old version. On a failed swap it re-checks the
        /// server state before deciding whether to restore, to accept, or to report.
        /// </summary>
        private async Task CommitFtpStagedAsync(string tmp, string remotePath, bool existed, long epoch)

        {

            // Only an existing target can have a version to keep. A non-null SwapBackup.Current
            // receives the moved-aside name in its BackupPath at the end instead of the old file
            // being deleted.
            var keepOld = existed ? SwapBackup.Current : null;

            if (keepOld == null)
            {

            // Some servers replace an existing file on RNTO, which finishes the commit in one
            // step.
            var dst = await RenameRawAsync(tmp, remotePath).ConfigureAwait(false);
            if (dst.Success) { LastUploadRoute = "staged"; return; }

            // A 4xx reply is a transient refusal, so it is thrown as-is rather than routed into
            // the swap. With no existing target there is nothing to move aside, so any refusal is
            // final.
            if (!existed || (dst.Code ?? "").StartsWith('4'))
                throw new IOException(string.Format(L10n.T("Geçici dosya yerine konamadı ({0} → {1}): {2}"), tmp, remotePath, _mask.Mask((dst.Code + " " + dst.Message).Trim())));
            // This branch falls through to the swap below. The closing brace at the end of this
            // line ends the plain-rename attempt.
            Emit(LogLevel.Info, string.Format(L10n.T("{0}: sunucu var olan dosyanın üzerine yeniden adlandırmıyor ({1}); eski sürüm önce kenara alınıyor."), remotePath, (dst.Code + " " + dst.Message).Trim())); }
            // RNFR/RNTO is not one atomic FTP rename: move the old version
            // aside by a purpose-built name, put the verified temp, and only
            // then delete the old.
            string oldName = RemoteStaging.UniqueOldPathFor(remotePath);
            // The aside name must be provably free. An unknown state or an existing file, such as
            // a leftover from an earlier interrupted swap, aborts before the target is touched.
            var pre = await StatAsync(oldName, CancellationToken.None).ConfigureAwait(false);
            if (!pre.Known || pre.Exists)
                throw new IOException(string.Format(L10n.T("Önceki yarım kalmış bir yüklemenin yedeği var ya da durumu okunamadı ({0}); güvenlik için takas yapılmadı, hedefe dokunulmadı. Dosyayı inceleyip silin ya da yeniden adlandırın."), oldName));
            // An exception during this rename, as opposed to a refusal reply, leaves it unclear
            // whether the target moved, so RecoverFailedSwapAsync inspects the situation before
            // the exception is rethrown.
            FtpReply first;
            try { first = await RenameRawAsync(remotePath, oldName).ConfigureAwait(false); }
            catch (Exception moveEx) { await RecoverFailedSwapAsync(remotePath, moveEx, oldName, epoch, tmp).ConfigureAwait(false); throw; }
            // A refusal reply means the target still stands under its own name.
            if (!first.Success) throw new IOException(string.Format(L10n.T("Eski sürüm kenara alınamadı; hedefe dokunulmadı ({0}): {1}"), remotePath, (first.Code + " " + first.Message).Trim()));
            // The target has left its name, so a cached listing of the folder would now be wrong.
            ForgetDirListing(RemotePath.Parent(remotePath));
            FtpReply? second = null;
            Exception? secondErr = null;
            // Both outcomes are captured, a refusal reply and a thrown error, so the checks below
            // can run before anything is rethrown.
            try { second = await RenameRawAsync(tmp, remotePath).ConfigureAwait(false); }
            catch (Exception e2) { secondErr = e2; }
            var swapDone = false;
            if (secondErr != null || second is { Success: false })
            {
            bool restored = false;
            try
            {
                // Stat checks need a working control connection. Renewing it moves the epoch,
                // which later blocks both the automatic restore and the deletion of the old
                // version.
                if (!_client.IsConnected || _needsReconnect || secondErr != null) await ReconnectForCleanupAsync().ConfigureAwait(false);
                ForgetDirListing(RemotePath.Parent(remotePath));
                // The three stats decide the case. For example, a missing target with the old
                // version still under oldName means the second rename did not happen.
                var tgt = await StatAsync(remotePath, CancellationToken.None).ConfigureAwait(false);
                var held = await StatAsync(oldName, CancellationToken.None).ConfigureAwait(false);
                var tempNow = await StatAsync(tmp, CancellationToken.None).ConfigureAwait(false);
                // Restore only when all three facts are known, so an unreadable state never
                // triggers a rename.
                if (tgt.Known && !tgt.Exists && held.Known && held.Exists)
                {
                    // Hedef gerçekten yok, eski yedek duruyor: bağlantı aynıysa geri koy.
                    if (Interlocked.Read(ref _epoch) == epoch)
                    {
                        // A restore that is refused leaves restored false, and the old version
                        // stays under oldName.
                        var back = await RenameRawAsync(oldName, remotePath).ConfigureAwait(false);
                        restored = back.Success;
                    }
                }
                else if (tgt.Known && tgt.Exists && tempNow.Known && !tempNow.Exists && held.Known && held.Exists)
                {
                    // Swap gerçekten tamamlanmış ama bitirme yanıtı kaybolmuş.
                    swapDone = true;
                }
            }
            catch { }
            // Computed after any reconnect above, so a renewal made during the cleanup counts too.
            var epochStable = Interlocked.Read(ref _epoch) == epoch;
            if (!swapDone)
            {
            // A reply goes through this session's mask. An exception message goes through
            // SessionSecretMask.MaskAll, and an empty string is used when neither exists.
            var failDetail = second is { Success: false } f2
                ? _mask.Mask((f2.Code + " " + f2.Message).Trim())
                : SessionSecretMask.MaskAll(secondErr?.Message ?? "");
            // If the restore did not succeed, the temp may be the only whole copy of the new
            // version. _keepStagedTemp stops UploadWithPolicyAsync's catch from deleting it.
            if (!restored)
            {
                _keepStagedTemp = true;
                // After a reconnect the folder path was not re-verified, so no rename or delete
                // was tried, and the error names both files for manual inspection.
                if (!epochStable)
                {
                    var epochMsg = string.Format(L10n.T("{0}: bağlantı takas sırasında yeniden kuruldu; klasör yolu yeni bağlantıda doğrulanmadığı için otomatik geri koyma/silme yapılmadı. Eski sürüm {1}, yeni sürüm {2} adıyla duruyor olabilir; elle inceleyin."), remotePath, oldName, tmp);
                    Emit(LogLevel.Error, epochMsg);
                    throw new IOException(epochMsg + " (" + failDetail + ")", secondErr);
                }
                Emit(LogLevel.Error, string.Format(L10n.T("{0} geri konamadı! Eski sürüm sunucuda {1} adıyla, yeni sürüm {2} adıyla duruyor; hiçbiri silinmedi."), remotePath, oldName, tmp));
            }
            // Thrown whether or not the old version was put back, so the caller always sees the
            // upload as failed.
            throw new IOException(string.Format(L10n.T("Geçici dosya yerine konamadı ({0} → {1}): {2}"), tmp, remotePath, failDetail), secondErr);
            }
            // The swap completed, but on a renewed connection the old version is neither deleted
            // nor handed over as a backup. It stays under oldName, and the upload still counts as
            // done.
            if (!epochStable)
            {
                LastUploadRoute = "staged-swap";
                Emit(LogLevel.Warn, string.Format(L10n.T("{0}: yükleme tamamlandı; bağlantı takas sırasında yeniden kurulduğu için eski sürüm otomatik silinmedi/çöpe taşınmadı, sunucuda {1} adıyla duruyor (elle silebilirsiniz)."), remotePath, oldName));
                return;
            }
            }
            // Reached by a verified swap, or by a swapDone case on an unchanged epoch.
            LastUploadRoute = "staged-swap";
            // A failed DELE only warns: the new version is already in place, so the upload still
            // succeeds.
            if (keepOld != null) { keepOld.BackupPath = oldName; }
            else
            {
                try { var e = await _client.Execute("DELE " + oldName, CancellationToken.None).ConfigureAwait(false); if (!e.Success) Emit(LogLevel.Warn, string.Format(L10n.T("Eski sürüm silinemedi ({0}): {1}"), oldName, (e.Code + " " + e.Message).Trim())); }
                catch (Exception e) { Emit(LogLevel.Warn, string.Format(L10n.T("Eski sürüm silinemedi ({0}): {1}"), oldName, SessionSecretMask.MaskAll(e.Message))); }
            }
        }

        /// <summary>
        /// Only reports leftovers of earlier staged uploads for the same target and never deletes
        /// them. It runs at most once per normalized target in this client's lifetime. Our own
        /// temp's modification time serves as the server clock: if it reads 14:00, leftovers
        /// stamped 14:00 the previous day or earlier are reported. Cancellation propagates, and any
        /// other failure ends the report without affecting the upload.
        /// </summary>
        private async Task SweepStaleFtpStagingAsync(string dir, string keep, string target, CancellationToken ct)
        {
            // The HashSet is not thread-safe, so Add runs under its own lock. A false result means
            // this target was already swept.
            lock (_ftpStagingSwept)
            {
                if (!_ftpStagingSwept.Add(RemotePath.Normalize(target))) return;
            }
            try
            {
                // The NameList bit is cleared because a bare name list lacks the type and
                // modification time that the checks below need.
                var items = await GatedListingAsync(dir, BaseListOptions(true) & ~FtpListOption.NameList, ct).ConfigureAwait(false);
                string keepName = RemotePath.Name(keep);
                var own = items.FirstOrDefault(i => string.Equals(i.Name, keepName, StringComparison.Ordinal));
                // Without our own temp, or with a missing or near-zero timestamp, there is no
                // server-clock reference, so nothing is reported.
                if (own == null || own.Modified == DateTime.MinValue || own.Modified.Year < 1971) return;
                var cutoff = own.Modified.AddHours(-24);
                int scanned = 0;
                foreach (var item in items)
                {
                    // Every entry counts toward the limit, matching or not, so one pass reads at
                    // most FtpSweepScanLimit entries.
                    if (++scanned > FtpSweepScanLimit || ct.IsCancellationRequested) break;
                    if (item.Type == FtpObjectType.File && item.Name != keepName
                        && RemoteStaging.IsOwnUniqueTempFor(item.Name, target)
                        && item.Modified != DateTime.MinValue && item.Modified <= cutoff)
                    {
                        var path = RemotePath.Combine(dir, item.Name);
                        // A temp whose write lock is held belongs to an upload still running and
                        // is not reported.
                        if (!RemoteWriteLocks.IsHeld(RemoteWriteLocks.Key(_site, path)))
                            Emit(LogLevel.Warn, string.Format(L10n.T("Eski yarım yükleme artığı sunucuda duruyor (otomatik silinmez; elle silin): {0}"), path));
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        /// <summary>
        /// Set by a caller that must never see a direct write when safe upload is on: a temp name
        /// the server refuses then fails the upload instead of falling back to the target.
        /// </summary>
        public bool StrictSafeUpload { get; set; }

        /// <summary>
        /// How the last upload reached its name. "direct…" wrote the target itself; "staging" is a
        /// staged upload still writing its temp; "staged" and "staged-swap" put the finished temp in
        /// place.
        /// </summary>
        public string? LastUploadRoute { get; private set; }

        /// <summary>
        /// The leftover report reads at most this many entries of one folder, so a huge folder costs
        /// one bounded pass.
        /// </summary>
        private const int FtpSweepScanLimit = 10_000;

        /// <summary>
        /// With safe upload on, the file is written under a temp name beside the target and only
        /// then put in place (CommitFtpStagedAsync), so an interrupted upload never leaves the target
        /// half written. With it off, the target is written directly. A server that refuses the temp
        /// name gets a direct write too, unless StrictSafeUpload forbids it.
        /// </summary>
        private async Task UploadWithPolicyAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume)
        {
            // StrictSafeUpload forces staging even when the site's safe-upload option is off.
            if (!_eff.SafeUploadFtp && !StrictSafeUpload)
            {
                LastUploadRoute = "direct";
                // Resume is honoured only on this direct route.
                await UploadOnceAsync(localPath, remotePath, progress, ct, resume).ConfigureAwait(false);
                return;
            }
            // A staged upload always starts a fresh temp from zero: resuming would append to the
            // target, which may still hold the whole old version.
            var tmp = RemoteStaging.UniqueTempPathFor(remotePath);
            var dir = RemotePath.Parent(remotePath);
            // Captured before any byte is sent, so a reconnect during the temp upload also counts
            // as an epoch change at commit.
            var epoch = Interlocked.Read(ref _epoch);
            // Per-upload flag held in a field, so it is cleared here before CommitFtpStagedAsync
            // can set it.
            _keepStagedTemp = false;
            // Set before the first byte, so a cancelled upload can report that the target was not
            // touched.
            LastUploadRoute = "staging";
            // Cleared so the stat below reads fresh server state rather than a cached listing.
            ForgetDirListing(dir);
            var before = await StatAsync(remotePath, ct).ConfigureAwait(false);
            // An unreadable state counts as existing: the commit then keeps the old version until
            // the new one is in place.
            var existed = !before.Known || before.Exists;
            // The mapping is removed in the finally, on every exit path.
            _stagedTargets[tmp] = remotePath;
            try
            {
                // Always a fresh temp from byte zero: resume is false here whatever the caller
                // asked.
                try { await UploadOnceAsync(localPath, tmp, progress, ct, false).ConfigureAwait(false); }
                catch (Exception ex) when (!StrictSafeUpload && ex is not OperationCanceledException && IsPathRefused(ex) && _client.IsConnected)
                {
                    // Applies only when not strict, not cancelled, when IsPathRefused matches and
                    // the connection is still up. The direct write that follows has no staging
                    // protection.
                    Emit(LogLevel.Warn, string.Format(L10n.T("{0}: sunucu geçici adla yazmayı reddetti ({1}); dosya doğrudan hedefe yazılıyor."), remotePath, SessionSecretMask.MaskAll(ex.Message)));
                    LastUploadRoute = "direct-fallback";
                    await UploadOnceAsync(localPath, remotePath, progress, ct, false).ConfigureAwait(false);
                    // If the direct write throws, the outer catch's filter excludes the
                    // "direct-fallback" route, so no temp deletion is attempted for it.
                    return;
                }
                // Our temp now exists, and the sweep must find it in a fresh listing to read its
                // time.
                ForgetDirListing(dir);
                // Runs while our temp still stands, because its time is the server-clock reference.
                await SweepStaleFtpStagingAsync(dir, tmp, remotePath, ct).ConfigureAwait(false);
                await CommitFtpStagedAsync(tmp, remotePath, existed, epoch).ConfigureAwait(false);
            }
            catch when (LastUploadRoute != "direct-fallback")
            {
                // The temp holds a partial upload, or, when the commit kept it, the only whole copy
                // of the new version; a kept or undeletable temp is recorded as left behind.
                var left = _keepStagedTemp;
                // A temp that the commit chose to keep is not deleted.
                if (!left)
                {
                    try
                    {
                        var del = await _client.Execute("DELE " + tmp, CancellationToken.None).ConfigureAwait(false);
                        // A 550 reply is taken as the temp already being gone. Any other refusal,
                        // or an exception, records it as left behind.
                        left = !del.Success && del.Code != "550";
                    }
                    catch { left = true; }
                }
                // Marks the temp as abandoned, then the original exception is rethrown.
                if (left) RemoteWriteLocks.MarkAbandoned(_site, tmp);
                throw;
            }
            finally { _stagedTargets.TryRemove(tmp, out _); }
        }

        /// <summary>
        /// RNFR/RNTO as raw commands, so the caller gets the server's reply to judge instead of an
        /// exception. It takes no token: a rename that has begun is not abandoned halfway.
        /// </summary>
        private async Task<FtpReply> RenameRawAsync(string from, string to)
        {
            // If RNFR is refused, its reply is returned and RNTO is never sent.
            var first = await _client.Execute("RNFR " + from, CancellationToken.None).ConfigureAwait(false);
            if (!first.Success) return first;
            var reply = await _client.Execute("RNTO " + to, CancellationToken.None).ConfigureAwait(false);
            // Both parents are forgotten once RNTO was sent, whatever its reply, since either
            // folder may have changed.
            ForgetDirListing(RemotePath.Parent(from));
            ForgetDirListing(RemotePath.Parent(to));
            return reply;
        }

        /// <summary>
        /// Makes the control connection fit for the state checks of a cleanup. A connection that is
        /// up, not flagged and answers NOOP in step is kept, so the epoch stays and an automatic
        /// restore remains allowed; any other is renewed, which moves the epoch.
        /// </summary>
        private async Task ReconnectForCleanupAsync()
        {
            if (_client.IsConnected && !_needsReconnect)
            {
                // Only a 200 reply keeps the connection. An exception or any other code falls
                // through to a full renewal.
                try { if ((await _client.Execute("NOOP", CancellationToken.None).ConfigureAwait(false)).Code == "200") return; }
                catch { }
            }
            // Disconnect errors are ignored because the old connection is abandoned anyway.
            // ConnectAsync runs without a token, so the cleanup is not cut short.
            try { await _client.Disconnect(CancellationToken.None).ConfigureAwait(false); } catch { }
            await ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The path is ignored: the answer comes only from the construction-time snapshot.
        /// </summary>
        bool ISafeUploadSwap.SafeUploadActive(string remotePath) => _eff.SafeUploadFtp;

        public ObnoTra.Models.Site BoundSite => _site;

        bool IReconnectHint.NeedsReconnect => _needsReconnect;

        long IReconnectHint.ConnectEpoch => Interlocked.Read(ref _epoch);

        void IReconnectHint.NoteFailure(Exception ex)
        {
            // These exception types are reported by command replies or arise locally, so the
            // connection itself can still be used. Every other exception marks it for reconnect
            // before the next use.
            if (ex is OperationCanceledException or FtpCommandException or UnauthorizedAccessException
                or FileNotFoundException or DirectoryNotFoundException or PathTooLongException or ArgumentException)
                return;
            _needsReconnect = true;
        }

        private readonly Dictionary<string, DateTime> _knownDirs = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly HashSet<string> _ftpStagingSwept = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cached directory listings per path, with the time of the read and whether the entries
        /// are sorted.
        /// </summary>
        private readonly Dictionary<string, (DateTime At, FtpListItem[] Entries, bool Sorted)> _statCache = new Dictionary<string, (DateTime, FtpListItem[], bool)>(StringComparer.Ordinal);
        private readonly List<string> _connectWarnings = new List<string>();
        private readonly SessionSecretMask _mask = new SessionSecretMask();
        private readonly System.Text.StringBuilder _banner = new System.Text.StringBuilder();
        private readonly SemaphoreSlim _cwdLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _listLock = new SemaphoreSlim(1, 1);
        private long _extrasEpoch = -1L;
        private readonly ObnoTra.Models.Site _site;
        // With a gateway this describes the gateway, whose certificate the control connection meets.
        private ObnoTra.Models.Site? _certSite;
        /// <summary>
        /// Kept so CreateConfiguredClient, which passes it to BuildClient, can build a client again
        /// later.
        /// </summary>
        private readonly string _password;
        // Snapshot taken at construction; Live recomputes from the current settings.
        private readonly ObnoTra.Models.EffectiveSiteOptions _eff;
        private AsyncFtpClient _client;
        // Raised on every successful connect; a swap that sees it change leaves the files alone.
        private long _epoch;
        private bool _needsReconnect, _allFlagRejected, _bannerDone, _bannerLoginSent, _gotResponse,
            _keepStagedTemp, _modeZRefused, _tzDetectDone;
        private int _activeDown, _activeUp, _forceBinary, _clientReplacements, _listOffsetMin, _mlsdOffsetMin;
        private Exception? _clientUnavailable, _configError;
        private byte[]? _controlCertHash;
        private RemoteExtrasSupport? _extras;
        private string? _gatewayInfo, _listFlagsError;
        private System.Net.Sockets.Socket? _lastRetiredSocket;
        // Installed only while a hidden name list is read, so its raw lines can serve as evidence.
        private volatile ListCapture? _listCapture;
        private Task? _pendingCleanup;
        private FtpListOption _siteListFlags;
        private Func<string>? _upnpResolver;
        // Temp name → real target while a staged upload runs: the ASCII and MODE Z rules go by the
        // target's name, which the temp name does not carry.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _stagedTargets = new(StringComparer.Ordinal);

        internal FtpDataConnectionType DataConnectionType       => _client.Config.DataConnectionType;
        internal System.Net.IPEndPoint? ControlEndPoint         => _client.SocketRemoteEndPoint;
        internal int ListOffsetMinutes                          => _listOffsetMin;
        internal int ConnectRetries =>
            ConnectRetriesOverride ?? _eff.RetryAttempts;
        public int? ConnectRetriesOverride { get; set; }

        public event Action<LogLevel, string>? Log;

        public FtpRemoteClient(ObnoTra.Models.Site site, string password)
        {
            _site = site; _password = password;
            // _eff must be set before CreateConfiguredClient, which reads it, and rate limits are
            // applied only once the client exists.
            var eff = ObnoTra.Models.SiteOptions.Effective(site, App.Settings); _eff = eff;
            _client = CreateConfiguredClient();
            ApplyRateLimits();
            _listOffsetMin = site.TimeZoneOffsetMinutes;
            // LIST times always use the site's offset. MLSD times use no offset when the listings
            // are already in server-local time.
            _mlsdOffsetMin = _eff.ListingsServerLocal ? 0
                             : site.TimeZoneOffsetMinutes;
            // Unmappable flags fall back to Auto, and the reason is kept in _listFlagsError.
            if (!RemoteListFlags.TryMap(_eff.RemoteListFlags, out _siteListFlags, out _listFlagsError))
                _siteListFlags = FtpListOption.Auto;
        }

        private AsyncFtpClient CreateConfiguredClient()
        {
            // BuildClient runs first because it sets _certSite, which the validation handler below
            // reads when a certificate arrives, not when the handler is attached.
            var client = BuildClient(_site, _password);
            var settings = App.Settings;
            client.Config.SslSessionLength = 0;
            client.Config.SelfConnectMode = FtpSelfConnectMode.Never;
            client.Config.EncryptionMode = _site.Protocol switch
            {
                ObnoTra.Models.Protocol.FtpsExplicit => FtpEncryptionMode.Explicit,
                ObnoTra.Models.Protocol.FtpsImplicit => FtpEncryptionMode.Implicit,
                _ => FtpEncryptionMode.None,
            };
            // The certificate check is never bypassed, and TLS 1.2 is the only protocol offered.
            client.Config.ValidateAnyCertificate = false;
            client.Config.SslProtocols = SslProtocols.Tls12;
            client.ValidateCertificate += (_, e) =>
            {
                // With a gateway, _certSite describes the gateway. The hash of an accepted
                // certificate is kept in _controlCertHash.
                e.Accept = CertTrust.Validate(_certSite, e.Certificate, e.PolicyErrors, MaskedLog);
                if (e.Accept && e.Certificate != null)
                    _controlCertHash = e.Certificate.GetCertHash();
            };
            // A client certificate is offered only for the FTPS protocols.
            if (_site.Protocol != ObnoTra.Models.Protocol.Ftp)
            {
                var cert = TlsClientCert.Load(_site);
                if (cert != null) client.Config.ClientCertificates.Add(cert);
            }
            client.Config.DataConnectionType = DataTypeOf(_eff.DataConnection, _site.Host);
            // IPv4First is mapped to IPv4 only, and any unknown value allows both families.
            client.Config.InternetProtocolVersions = _eff.AddressFamily switch
            {
                "IPv4" or "IPv4First" => FtpIpVersion.IPv4,
                "IPv6" => FtpIpVersion.IPv6,
                _ => FtpIpVersion.ANY,
            };
            // Applied only for a positive, ordered range. For example, 50000 to 50010 yields 11
            // ports, and a max below the min leaves FluentFTP's default.
            if (settings.ActivePortMin > 0 && settings.ActivePortMax >= settings.ActivePortMin)
                client.Config.ActivePorts = Enumerable.Range(settings.ActivePortMin, settings.ActivePortMax - settings.ActivePortMin + 1).ToList();
            // Upnp.CleanIp returns null for an unusable value, and in that case no resolver is
            // set.
            if (!string.IsNullOrWhiteSpace(settings.ActiveExternalIp))
            {
                var ip = Upnp.CleanIp(settings.ActiveExternalIp);
                if (ip != null) client.Config.AddressResolver = () => ip;
            }
            client.Config.SocketKeepAlive = true;
            client.Config.TransferChunkSize = Bandwidth.BufferBytes;
            client.Config.LocalFileBufferSize = Bandwidth.BufferBytes;
            // The connect timeout has a floor of 5 s, so a setting of 3 gives 5000 ms. Both read
            // timeouts are at least 30 s, and a 60 s connect setting makes them 60000 ms.
            int connectMs = Math.Max(5, settings.ConnectTimeoutSec) * 1000;
            client.Config.ConnectTimeout = connectMs;
            client.Config.ReadTimeout = Math.Max(connectMs, 30000);
            client.Config.DataConnectionConnectTimeout = Math.Max(5, settings.DataConnectTimeoutSec) * 1000;
            client.Config.DataConnectionReadTimeout = Math.Max(connectMs, 30000);
            client.Config.DisconnectWithQuit = settings.SendQuit;
            client.Config.CheckCapabilities = settings.SendFeat;
            client.Config.TimeConversion = FtpDate.LocalTime;
            client.Config.LogPassword = false;
            client.Config.LogUserName = true;
            var dataType = _eff.TransferType == ObnoTra.Models.TransferMode.Ascii ? FtpDataType.ASCII : FtpDataType.Binary;
            client.Config.DownloadDataType = dataType;
            client.Config.UploadDataType = dataType;
            var enc = RemoteEncoding.ForFtp(_site.Encoding);
            if (enc != null) client.Encoding = enc;
            client.LegacyLogger = OnFtpLog;
            // _upnpResolver is still null during construction, so this override matters only when
            // a client is built again later. It replaces any external-IP resolver set above.
            if (_upnpResolver != null)
                client.Config.AddressResolver = _upnpResolver;
            return client;
        }

        /// <summary>
        /// The named modes map directly. Any other string picks passive by host: "[::1]" is trimmed
        /// to ::1, which is IPv6 and gives EPSV, while a host name or IPv4 address gives PASV.
        /// </summary>
        internal static FtpDataConnectionType DataTypeOf(string dataConnection, string host)
        {
            switch (dataConnection)
            {
                case "Active": return FtpDataConnectionType.PORT;
                case "Eprt": return FtpDataConnectionType.EPRT;
                case "Epsv": return FtpDataConnectionType.EPSV;
                default:
                    return IPAddress.TryParse(host.Trim('[', ']'), out var addr)
                           && addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                        ? FtpDataConnectionType.EPSV
                        : FtpDataConnectionType.PASV;
            }
        }

        internal ObnoTra.Models.Site? CertSite => _certSite;

        /// <summary>
        /// Each call resets _configError and the warnings. Problems are recorded with ??=, so the
        /// first error found wins and nothing is thrown here. The route decides the returned client
        /// type: a proxy kind selects a proxy-aware client, otherwise a direct login client is
        /// aimed at the target or the gateway.
        /// </summary>
        private AsyncFtpClient BuildClient(ObnoTra.Models.Site site, string password)
        {
            _configError = null;
            _connectWarnings.Clear();
            var settings = App.Settings;
            var eff = ObnoTra.Models.SiteOptions.Effective(site, settings);

            // ---- Network path resolution ---------------------------------
            // Two independent concepts:
            //   gateway (firewall) — its own USER auth, tunnels to the target.
            //   FTP proxy (Blue Coat) — no own auth, extra USER@host.
            // Site-specific gateway wins; otherwise the global gateway applies.
            ProxyResolver.Resolved? proxy = null;
            // A proxy misconfiguration becomes the config error, and building continues with no
            // proxy.
            try { proxy = ProxyResolver.Resolve(settings, site); }
            catch (ProxyConfigException ex) { _configError = ex; }

            var gwKind = eff.GatewayKind;
            string? gwHost = null, gwPass = null, gwUser = null;
            int gwPort = 21;
            if (gwKind != "None")
            {
                var gw = eff.Gateway;
                gwHost = gw.Host?.Trim();
                // A missing port or one outside 1..65535 falls back to 21.
                gwPort = gw.Port is > 0 and <= 65535 ? gw.Port.Value : 21;
                gwUser = string.IsNullOrWhiteSpace(gw.User) ? null : gw.User.Trim();
                gwPass = string.IsNullOrEmpty(gw.PasswordProtected) ? null
                         : Secrets.Unprotect(gw.PasswordProtected);
                // Host checks come first, and the user check runs only when the host is usable.
                if (string.IsNullOrEmpty(gwHost) || gwHost.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
                    _configError ??= new InvalidOperationException(L10n.T("Ağ geçidi sunucusu boş ya da geçersiz (Site Yöneticisi → Kimlik)."));
                else if ((gwKind == "Double" || gwKind == "Site" || gwKind == "Open") && gwUser == null)
                    _configError ??= new InvalidOperationException(L10n.T("Bu ağ geçidi türü ağ geçidi kullanıcı adı ister (Site Yöneticisi → Kimlik)."));
                // A site-level FTP proxy next to a gateway is an error. A global FTP proxy is only
                // dropped with a warning just below.
                if (proxy is { Kind: ProxyKind.FtpUserAtHost or ProxyKind.FtpBlueCoat } && proxy.FromSite)
                    _configError ??= new InvalidOperationException(L10n.T("Sitede hem ağ geçidi hem siteye özel FTP proxy'si seçili; ikisi birlikte kullanılamaz, bağlantı kurulmadı."));
                if (proxy is { Kind: ProxyKind.FtpUserAtHost or ProxyKind.FtpBlueCoat })
                {
                    _connectWarnings.Add(L10n.T("Sitede ağ geçidi tanımlı: FTP proxy ayarı (USER@host / Blue Coat) bu sitede yok sayıldı."));
                    proxy = null;
                }
                // Built before the USER@host conversion below, so only a configured gateway is
                // described here.
                _gatewayInfo = $"{gwKind} {gwHost}:{gwPort}";
            }
            else if (proxy is { Kind: ProxyKind.FtpUserAtHost })
            {
                // Legacy USER@host FTP proxy is driven as a gateway.
                gwKind = proxy.HasCredentials ? "Double" : "UserAtHost";
                // The converted proxy is cleared, so it takes the direct path below as a Double
                // gateway with credentials, or as UserAtHost without them.
                gwHost = proxy.Host; gwPort = proxy.Port;
                gwUser = proxy.HasCredentials ? proxy.User : null;
                gwPass = proxy.HasCredentials ? proxy.Pass : null;
                proxy = null;
            }

            // Runs for converted proxies too, since gwKind is no longer "None" after the
            // conversion.
            if (gwKind != "None")
            {
                // Verify the final USER argument before any control connection.
                var tErr = FtpLoginFlow.TargetError(site.Host, site.Port, site.Username, gwKind);
                if (tErr != null)
                    _configError ??= new InvalidOperationException(tErr);
            }

            // ---- Credential recall & protocol commands --------------------
            var acctVal = eff.HasAcct ? Secrets.Unprotect(site.Options.AcctProtected) : null;
            // ACCT is still attempted without a value, and only this warning is recorded.
            if (eff.HasAcct && acctVal == null)
                _connectWarnings.Add(L10n.T("ACCT değeri çözülemedi (ana parola kilitli olabilir); sunucu isterse giriş başarısız olur."));

            // HOST: an invalid argument fails this connection before it is made.
            string? hostArg = null;
            // With a gateway the HOST command is skipped with a warning. Without one, an invalid
            // host name becomes a config error.
            if (eff.HostCommand)
            {
                if (gwKind != "None")
                    _connectWarnings.Add(L10n.T("HOST komutu ağ geçidi üzerinden gönderilmez (ağ geçidi sanal konağı bilmez)."));
                else if ((hostArg = FtpLoginFlow.HostArgument(site.Host)) == null)
                    _configError ??= new InvalidOperationException(L10n.T("HOST komutu için sunucu adı geçersiz."));
            }

            // Rejected commands are dropped with a warning each, and only the validated ones go
            // into the plan.
            var (postLogin, postWarn) = FtpPostLogin.Validate(eff.PostLoginCommands);
            foreach (var w in postWarn) _connectWarnings.Add(L10n.T("Giriş sonrası komut gönderilmedi: ") + w);

            // Register secrets for reply masking.
            _mask.Add(password); _mask.Add(gwPass); _mask.Add(acctVal); _mask.Add(proxy?.Pass);

            // Log is routed through Emit, so every login-flow message is masked before it is
            // delivered.
            var plan = new FtpLoginPlan
            {
                User = site.Username,
                Password = password,
                GatewayKind = gwKind,
                GatewayUser = gwUser,
                GatewayPassword = gwPass,
                TargetHost = site.Host,
                TargetPort = site.Port,
                OtpMode = eff.OtpMode,
                Account = acctVal,
                HostArg = hostArg,
                PostLogin = postLogin,
                Log = (lv, m) => Emit(lv, m),          // sanitized on delivery
                Mask = _mask,
                RouteKey = (gwKind != "None" ? $"{gwKind} {gwHost}:{gwPort}" : "") +
                           (proxy != null ? $" {proxy.Kind} {proxy.Host}:{proxy.Port}" : ""),
            };

            // With a usable gateway host, the control connection and its certificate check target
            // the gateway. The synthetic Site never accepts any certificate.
            var certHost = gwKind != "None" && !string.IsNullOrEmpty(gwHost) ? gwHost : site.Host;
            var certPort = gwKind != "None" && !string.IsNullOrEmpty(gwHost) ? gwPort : site.Port;
            _certSite = gwKind != "None" && !string.IsNullOrEmpty(gwHost)
                ? new ObnoTra.Models.Site { Name = site.Name, Protocol = site.Protocol, Host = certHost, Port = certPort,
                                            Username = gwUser ?? "", AcceptAnyCertificate = false }
                : site;

            // No proxy remains, including after a USER@host conversion.
            if (proxy == null)
            {
                // -------- Direct: target, or gateway, or both ---------------
                return new LoginFtpClient(certHost, certPort, plan);
            }

            // -------- Proxy ---------------------------------------------------
            var inner = new FtpProxyProfile
            {
                ProxyHost = proxy.Host,
                ProxyPort = proxy.Port,
                ProxyCredentials = proxy.HasCredentials ? new NetworkCredential(proxy.User, proxy.Pass) : null,
                FtpHost = certHost,
                FtpPort = certPort,
                FtpCredentials = new NetworkCredential(site.Username, password),
            };
            // FtpUserAtHost never arrives here because it was converted above. Any kind not
            // listed, SOCKS5 included, takes the default.
            switch (proxy.Kind)
            {
                case ProxyKind.Socks4:
                    return new LoginSocks4FtpClient(inner, plan);
                case ProxyKind.Socks4a:
                    return new LoginSocks4aFtpClient(inner, plan);
                case ProxyKind.Http:
                    return new LoginHttp11FtpClient(inner, plan);
                case ProxyKind.FtpBlueCoat:
                    // This client is built without the login plan, so OTP and HOST are errors
                    // here, and ACCT and post-login commands are skipped with a warning.
                    if (eff.OtpMode != "None")
                        _configError ??= new InvalidOperationException(L10n.T("Blue Coat FTP proxy'si tek kullanımlık parola (OTP) korumasını uygulayamaz; OTP gizli parolası düz parola olarak gideceği için bağlantı kurulmadı. Bu site için başka bir proxy türü seçin ya da proxy kullanmayın."));
                    if (eff.HostCommand)
                        _configError ??= new InvalidOperationException(L10n.T("Blue Coat FTP proxy'sinde HOST komutu uygulanamaz; bağlantı kurulmadı. HOST'u kapatın ya da başka bir proxy türü seçin."));
                    if (eff.HasAcct || postLogin.Count > 0)
                        _connectWarnings.Add(L10n.T("Blue Coat FTP proxy'sinde ACCT ve giriş sonrası komutlar uygulanmaz."));
                    return new HiddenNlstBlueCoatClient(inner);
                default:
                    return new LoginSocks5FtpClient(inner, plan);
            }
        }

        private void ThrowIfConfigError()
        {
            // The client is built even when this error is set, and the error surfaces at this
            // call.
            if (_configError != null) throw _configError;
        }

        /// <summary>Bu bağlantının giriş planı (testler için).</summary>
        internal FtpLoginPlan? LoginPlan => (_client as ILoginFtpClient)?.Plan;
    }
}
