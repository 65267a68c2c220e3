/*
 * Connects this client's FluentFTP AsyncFtpClient, watches its traffic and adjusts it for the
 * session. FluentFTP trace messages pass through OnFtpLog, which writes masked entries to the log,
 * collects the server greeting and sets flags that the connect code reads. ConnectAsync runs
 * ConnectCoreAsync, which hands single attempts (ConnectOnceAsync) to ConnectRetry along with
 * AbortConnectionAsync. AbortConnectionAsync resets the old control socket and swaps a freshly
 * configured client into _client, so Raw must be read again after any failed attempt. After a
 * successful connect, ApplyAfterConnect picks the parser and data mode, time-offset detection may
 * run, and the MODE Z state is reset.
 */
using FluentFTP;
using FluentFTP.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;

namespace ObnoTra.Services.Remote;

/// <summary>
/// FTP/FTPS istemcisi (FluentFTP).
/// </summary>
public sealed partial class FtpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPathExistence, IHiddenListing,
    IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound, IReconnectHint,
    IAllEntriesListing, ISafeUploadSwap, ISafeUploadControl, IStreamDownload, IRemoteExtras
{
    /// <summary>
    /// Every message is first shown to _listCapture, whatever its level. Verbose messages reach the
    /// log only as raw listing lines, and only when LogRawListing is on; the substring skips the
    /// 8-character "Listing:" prefix.
    /// </summary>
    private void OnFtpLog(FtpTraceLevel severity, string message)
    {
        var msg = message ?? "";
        _listCapture?.Observe(msg);
        if (severity == FtpTraceLevel.Verbose)
        {
            if (App.Settings.LogRawListing && msg.StartsWith("Listing:", StringComparison.Ordinal))
                Emit(LogLevel.Response, "  " + _mask.Mask(msg.Substring(8)).Trim());
            return;
        }
        if (severity == FtpTraceLevel.Error) { Emit(LogLevel.Error, msg); return; }
        if (severity == FtpTraceLevel.Warn) { Emit(LogLevel.Warn, msg); return; }
        // "Command:" is 8 characters, so the remainder is the bare command sent to the server.
        if (msg.StartsWith("Command:", StringComparison.Ordinal))
        {
            var c = msg.Substring(8).Trim();
            // D1-1: ACCT komutu hesabın özel parolasını taşıyabilir — görüntüde maske
            if (c.StartsWith("ACCT", StringComparison.OrdinalIgnoreCase)) c = "ACCT ***";
            // Marks that the login password went out before the greeting was complete, so
            // CollectBanner can stop at the first non-3xx reply that follows.
            if (!_bannerDone && c.StartsWith("PASS", StringComparison.OrdinalIgnoreCase)) _bannerLoginSent = true;
            Emit(LogLevel.Command, c);
        }
        else if (msg.StartsWith("Response:", StringComparison.Ordinal))
        {
            // Any server reply sets this flag, and ConnectOnceAsync reads it to fall back to IPv6
            // only when the server never answered.
            _gotResponse = true;
            // One message can hold a multi-line reply, so each line is handled on its own with its
            // CR removed; a line that repeats the "Response:" prefix (9 characters) has it
            // stripped.
            foreach (var raw in msg.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith("Response:", StringComparison.Ordinal)) line = trimmed.Substring(9);
                // Drops whatever DurationSuffix matches at the end of the line before the line is
                // used.
                line = DurationSuffix.Replace(line.TrimEnd(), "");
                // raw2 is the unmasked line, used only to read the reply code; display is the
                // masked form that is logged and kept in the banner.
                var raw2 = line.Trim();
                var display = _mask.Mask(line).Trim();
                if (raw2.Length > 0)
                {
                    CollectBanner(raw2, display);
                    Emit(LogLevel.Response, display);
                }
            }
        }
        else
        {
            // "Status:" is 7 characters. Status lines are logged only when they start with one of
            // the listed phrases, and all others are dropped.
            var text = msg.StartsWith("Status:", StringComparison.Ordinal) ? msg.Substring(7).Trim() : msg.Trim();
            if (text.StartsWith("FTPS authentication") || text.StartsWith("Text encoding") || text.StartsWith("Error") || text.StartsWith("Timed out") || text.StartsWith("Retrying")
                || text.StartsWith("Warning") || text.StartsWith("Listing parser"))
                Emit(LogLevel.Info, EncodingLine(text, Raw.Encoding));
        }
    }

    /// <summary>Plan satırı "Text encoding: UTF-8" biçimindedir; kullanılan kodlamanın adına göre düzenlenir.</summary>
    internal static string EncodingLine(string s, Encoding enc)
        => enc != null && s.StartsWith("Text encoding", StringComparison.Ordinal) ? "Text encoding: " + enc.WebName : s;

    public bool IsConnected => Raw.IsConnected;

    /// <summary>
    /// Son bağlantıda alınan karşılama metni (sunucu kimliği), maskelenmiş olarak.
    /// </summary>
    public string ServerBanner => _mask.Mask(_banner.ToString().Trim());

    /// <summary>
    /// Builds the greeting from 220 and 230 replies until _bannerDone is set. A 3xx reply such as
    /// 331 keeps collection open while login goes on. After PASS has been sent, any other
    /// non-220/230 code ends collection. For example, "230-Welcome" adds "Welcome", and a closing
    /// "230 Login successful." adds nothing but sets _bannerDone, because line[3] is a space.
    /// </summary>
    private void CollectBanner(string line, string display)
    {
        if (_bannerDone || line.Length < 3) return;
        var code = line.Substring(0, 3);
        if (code is not ("220" or "230")) { if (_bannerLoginSent && code[0] != '3') _bannerDone = true; return; }
        // Takes the text after the code and its separator character (a space or a dash) from the
        // masked line; it is empty when the masked line no longer starts with the code.
        var rest = display.Length > 4 && display.StartsWith(code, StringComparison.Ordinal) ? display.Substring(4).Trim() : "";
        // 230 sonundaki kısa "Login successful." kimlik değil
        if (rest.Length > 0 && !(code == "230" && rest.StartsWith("Login", StringComparison.OrdinalIgnoreCase) && rest.Length < 40)) _banner.AppendLine(rest);
        if (code == "230" && line.Length > 3 && line[3] == ' ') _bannerDone = true;
    }

    /// <summary>
    /// Returns the current _client. AbortConnectionAsync replaces that field, so a reference kept
    /// across a failed attempt points to the retired client.
    /// </summary>
    internal AsyncFtpClient Raw => _client;

    // ----- bağlantı -----

    public async Task ConnectAsync(CancellationToken ct)
    {
        // _needsReconnect is cleared and _epoch is raised atomically only after success; when
        // ConnectCoreAsync throws, neither changes.
        await ConnectCoreAsync(ct).ConfigureAwait(false);
        _needsReconnect = false;
        System.Threading.Interlocked.Increment(ref _epoch);
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        // In active mode with UPnP on and no manual external IP, a port mapping is requested. When
        // it succeeds and the cleaned external IP is not null, FluentFTP's address resolver
        // returns that IP.
        if (ActiveFamily && App.Settings.UpnpEnabled
            && string.IsNullOrWhiteSpace(App.Settings.ActiveExternalIp))
        {
            string ext;
            if (await UpnpMapper.EnsureAsync(App.Settings, _site.Host, MaskedLog, ct).ConfigureAwait(false)
                && (ext = Upnp.CleanIp(UpnpMapper.ExternalIp)) is not null)
                Raw.Config.AddressResolver = _upnpResolver = () => ext;
        }
        // A configuration error is thrown before anything is logged or any socket is opened.
        if (_configError != null) throw _configError;
        var proxyDesc = ProxyResolver.Describe(App.Settings, _site);
        // The proxy part is left out when the proxy description equals the localized "direct"
        // text.
        Emit(LogLevel.Info, string.Format(L10n.T("{0}:{1} adresine bağlanılıyor ({2}{3})..."), _site.Host, _site.Port, _site.ProtocolLabel,
            proxyDesc == L10n.T("doğrudan") ? "" : ", proxy: " + proxyDesc));
        if (_gatewayInfo != null) Emit(LogLevel.Info, L10n.T("FTP ağ geçidi üzerinden: ") + _gatewayInfo);
        foreach (var w in _connectWarnings) Emit(LogLevel.Warn, w);
        if (_listFlagsError != null) Emit(LogLevel.Warn, L10n.T("Sunucu tarafı süzgeç bayrağı kullanılmadı: ") + _listFlagsError);
        if (ObnoTra.Models.OptionValues.NeedsActiveWarning(_site.Protocol, _eff.DataConnection))
            Emit(LogLevel.Warn, L10n.T("Aktif kipte veri bağlantısının kaynağı doğrulanamaz; güvenilmeyen ağlarda Pasif kipi kullanın."));
        if (_site.Protocol == ObnoTra.Models.Protocol.Ftp
            && _site.Login != ObnoTra.Models.LoginMethod.Anonymous && !string.IsNullOrEmpty(_password))
            Emit(LogLevel.Warn, L10n.T("Düz FTP: parola ve veriler ağda ŞİFRESİZ gider. Sunucu destekliyorsa FTPS (açık TLS) ya da SFTP seçin."));
        // Ağ geçidi parolası da düz ağda gider
        if (_site.Protocol == ObnoTra.Models.Protocol.Ftp)
        {
            var plan = LoginPlan;
            if (plan != null && plan.GatewayKind is not ("None")
                && plan.GatewayPassword != null)
                Emit(LogLevel.Warn, L10n.T("Düz FTP: ağ geçidi parolası da ağda ŞİFRESİZ gider."));
        }
        // Holds the error of the most recent attempt, so that a later ClientUnavailableException,
        // or the rethrow in the catch below, can carry the real network failure.
        Exception lastConnectError = null;
        try
        {
            // ConnectRetry receives the retry count, one attempt, AbortConnectionAsync as its
            // recovery callback, and the masked logger.
            await ConnectRetry.RunAsync(ConnectRetries,
                async () =>
                {
                    // Once a client rebuild has failed, further attempts are not made; each one
                    // throws at once with the last network error wrapped inside.
                    if (_clientUnavailable != null)
                        throw new ClientUnavailableException(lastConnectError, _clientUnavailable);
                    ThrowIfConfigError();
                    try
                    {
                        await ConnectOnceAsync(ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) { lastConnectError = ex; throw; }
                }, () => AbortConnectionAsync(ct), MaskedLog, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Teardown uses CancellationToken.None so that a cancelled connect still resets the
            // socket; errors are ignored so the connect error is the one reported.
            try { await AbortConnectionAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            var original = ex is ClientUnavailableException uns ? uns.Original : ex;
            // Yapılandırma hatası asıl bağlantı hatasını yanında taşır
            if (_clientUnavailable != null && ReferenceEquals(_clientUnavailable, _configError))
            {
                if (original != null) try { _configError.Data["obnotra.oncekiBaglantiHatasi"] = original.Message; } catch { }
                ExceptionDispatchInfo.Capture(_configError).Throw();
            }
            // İstemci yeniden kurulamadıysa asıl ağ hatası, kurulum hatasını yanında taşıyarak fırlatılır
            if (_clientUnavailable != null && original != null)
            {
                try { original.Data["obnotra.istemciKurulamadi"] = _clientUnavailable.Message; } catch { }
                ExceptionDispatchInfo.Capture(original).Throw();
            }
            throw;
        }
        Emit(LogLevel.Info, L10n.T("Bağlantı kuruldu."));
        // Parser and data-mode choices need the features the server announced, so they are applied
        // only after the connection exists.
        ApplyAfterConnect();
        // DetectTimeZoneAsync returns at once after its first run on this instance, so later
        // reconnects keep the detected offset.
        if (_eff.AutoTimeZone) await DetectTimeZoneAsync(ct).ConfigureAwait(false);
        // MODE Z reddi yeni bağlantıda sıfırlanır
        _modeZRefused = false;
        if (_site.UseModeZ && ServerSupportsModeZ)
            Emit(LogLevel.Info, L10n.T("Sunucu MODE Z destekliyor; aktarımlar sıkıştırılacak."));
        else if (_site.UseModeZ)
            Emit(LogLevel.Warn, L10n.T("Sunucu FEAT'te MODE Z duyurmuyor; sıkıştırma bu bağlantıda kapalı."));
    }

    /// <summary>
    /// Başarısız bağlantı denemesinden sonra eski denetim soketini RST ile kapatır, eski istemcinin
    /// temizliğini arka planda başlatır ve yerine yeni yapılandırılmış bir istemci kurar. Temizlik
    /// en çok 2 sn beklenir.
    /// </summary>
    private async Task AbortConnectionAsync(CancellationToken ct)
    {
        // Nothing is done after a failed rebuild, so a client that cannot be built is not rebuilt
        // on each attempt.
        if (_clientUnavailable != null) return; // yapılandırma sorunuyla TAZELEME YAPILMAZ
        var old = _client;
        // Linger 0 with Close(0) resets the control connection instead of closing it gracefully.
        // The socket is kept for RetiredSocketClosed, and reflection may find no socket at all.
        try { var s = _lastRetiredSocket = SocketOf(old); if (s is not null) { s.LingerState = new System.Net.Sockets.LingerOption(true, 0); s.Close(0); } }
        catch { }
        // No QUIT is sent over a connection that already failed.
        old.Config.DisconnectWithQuit = false;
        // Disconnect and dispose of the old client run on the thread pool, so the new client does
        // not wait for them. The two static test hooks can delay or fail this step.
        var cleanup = Task.Run(async () =>
        {
            if (TestCleanupDelay is { } taneDelay) await Task.Delay(taneDelay).ConfigureAwait(false);
            if (TestCleanupThrow) throw new IOException("test: geciken temizlik hatası");
            try { await old.Disconnect(CancellationToken.None).ConfigureAwait(false); }
            finally { await old.DisposeAsync().ConfigureAwait(false); }
        });
        // The continuation runs only when the cleanup faulted, because completed and cancelled
        // outcomes are excluded, and it only logs the base error.
        cleanup.ContinueWith(t =>
        {
            var why = t.Exception?.GetBaseException().Message;
            Emit(LogLevel.Info, L10n.T("Başarısız bağlantının temizliği hata verdi: ") + why);
        }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        _pendingCleanup = cleanup;
        try
        {
            // When a configuration error shows up while building, the new client is disposed and
            // the error goes to the catch below.
            var replacement = CreateConfiguredClient();
            if (_configError != null) { try { replacement.Dispose(); } catch { } throw _configError; }
            _client = replacement;
            ApplyRateLimits();
        }
        catch (Exception ex)
        {
            // An empty, unconfigured AsyncFtpClient keeps Raw non-null, and _clientUnavailable
            // makes every later attempt and abort stop early.
            _clientUnavailable = ex;
            _client = new AsyncFtpClient();
            Emit(LogLevel.Warn, L10n.T("Bağlantı istemcisi yeniden kurulamadı: ") + ex.Message);
        }
        // The counter rises whether or not the rebuild succeeded.
        System.Threading.Interlocked.Increment(ref _clientReplacements);
        // The old client's cleanup is awaited for at most 2 seconds. Caller cancellation
        // propagates; a timeout or cleanup fault is ignored, and the cleanup keeps running in the
        // background.
        try { await cleanup.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* 2 sn içinde bitmedi ya da hata verdi */ }
    }

    /// <summary>Denetimler için: istemcinin kaç kez yeniden kurulduğu.</summary>
    internal int ClientReplacements => System.Threading.Volatile.Read(ref _clientReplacements);
    /// <summary>Denetimler için: başarısız-bağlantı temizliğini geciktirir.</summary>
    internal static TimeSpan? TestCleanupDelay { get; set; }
    /// <summary>Denetimler için: başarısız-bağlantı temizliğinin hata vermesini sağlar.</summary>
    internal static bool TestCleanupThrow { get; set; }

    /// <summary>
    /// In IPv4First mode, IPv4 is tried first. Only a failure with no server reply, no
    /// authentication error and no cancellation falls back to IPv6, and it does so on a freshly
    /// rebuilt client. Other modes connect with the client's configured IP versions.
    /// </summary>
    private async Task ConnectOnceAsync(CancellationToken ct)
    {
        ThrowIfConfigError();
        if (_eff.AddressFamily == "IPv4First")
        {
            Raw.Config.InternetProtocolVersions = FtpIpVersion.IPv4;
            // yalnız ağ düzeyi hata (hiç yanıt yok) IPv6'ya düşer
            _gotResponse = false;
            try
            {
                await Raw.Connect(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !IsAuthError(ex) && !_gotResponse)
            {
                Emit(LogLevel.Info, L10n.T("IPv4 ile bağlanılamadı; IPv6 deneniyor: ") + ex.Message);
                await AbortConnectionAsync(ct).ConfigureAwait(false);
                // A bare throw here rethrows the IPv4 error, since no usable client exists for the
                // IPv6 try.
                if (_clientUnavailable != null) throw;
                ThrowIfConfigError();
                Raw.Config.InternetProtocolVersions = FtpIpVersion.IPv6;
                await Raw.Connect(ct).ConfigureAwait(false);
            }
        }
        else
        {
            await Raw.Connect(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Also matches an authentication exception that arrives wrapped as the inner exception.
    /// </summary>
    private static bool IsAuthError(Exception ex)
        => ex is FtpAuthenticationException || ex.InnerException is FtpAuthenticationException;

    private void ApplyAfterConnect()
    {
        // A manual server type sets the listing parser, except for Auto and Custom; a name that is
        // not an FtpParser value is ignored without a message.
        if (_eff.ServerType != "Auto" && Enum.TryParse<FtpParser>(_eff.ServerType, out var fp)
            && fp != FtpParser.Custom)
        {
            Raw.Config.ListingParser = fp;
            Emit(LogLevel.Info, string.Format(L10n.T("Sunucu türü elle seçildi: {0}"), _eff.ServerType));
        }
        if (_eff.DataConnection == "Auto")
        {
            // PASV cannot carry IPv6 addresses, so IPv6 connections always use EPSV. Without EPSV
            // on IPv4, PASV is chosen.
            bool epsvCapable = Raw.HasFeature(FtpCapability.EPSV) || Raw.InternetProtocol == FtpIpVersion.IPv6;
            Raw.Config.DataConnectionType = epsvCapable ? FtpDataConnectionType.EPSV : FtpDataConnectionType.PASV;
        }
    }

    /// <summary>
    /// A machine listing (MLSD) is used only with the Machine parser on a server announcing MLST,
    /// and only when the options force neither LIST nor STAT.
    /// </summary>
    private bool UsesMachineListing(FtpListOption opt)
        => !opt.HasFlag(FtpListOption.ForceList) && !opt.HasFlag(FtpListOption.UseStat)
           && Raw.Config.ListingParser == FtpParser.Machine && Raw.HasFeature(FtpCapability.MLST);

    /// <summary>
    /// The rejected-AllFiles state that BaseListOptions applies is not checked here.
    /// </summary>
    internal bool IncludesHiddenEntries() => Live.ShowHidden || _siteListFlags.HasFlag(FtpListOption.AllFiles);

    /// <summary>
    /// Listeleme seçeneklerini kurar: gizli girdiler (AllFiles), elle zorlanan LIST ya da NLST ve
    /// site başına süzgeç bayrakları. Sunucu bayrağı reddettiyse AllFiles çıkarılır.
    /// </summary>
    private FtpListOption BaseListOptions(bool hidden)
    {
        var opt = FtpListOption.Auto;
        if (hidden) opt |= FtpListOption.AllFiles;
        var live = Live;
        if (live.ForceList) opt |= FtpListOption.ForceList;
        if (live.UseNlst) opt |= FtpListOption.ForceNameList;
        opt |= _siteListFlags;
        // Applied last, so a server's rejection removes AllFiles even when it came from the hidden
        // setting or the site flags.
        if (_allFlagRejected) opt &= ~FtpListOption.AllFiles;
        return opt;
    }

    /// <summary>
    /// Saat farkı otomatik algılama: son 150 günde değişmiş en çok 3 dosyanın LIST zamanı MDTM ile
    /// karşılaştırılır; fark 15 dakikalık adıma yuvarlanır ve tüm dosyalarda aynıysa kullanılır.
    /// </summary>
    private async Task DetectTimeZoneAsync(CancellationToken ct)
    {
        if (_tzDetectDone) return;
        // The flag is set before any work, so a failed or ambiguous detection is not retried on
        // later connections.
        _tzDetectDone = true;
        try
        {
            // Names-only listings carry no times, so NameList is removed.
            var opt = BaseListOptions(false) & ~FtpListOption.NameList;
            // MLSD times are already UTC, so there is no offset to detect.
            if (UsesMachineListing(opt))
            {
                Emit(LogLevel.Info, L10n.T("Saat farkı otomatik algılama: sunucu MLSD kullanıyor (kesin UTC); gerek yok."));
                return;
            }
            if (!Raw.HasFeature(FtpCapability.MDTM))
            {
                Emit(LogLevel.Info, L10n.T("Saat farkı otomatik algılama: sunucu MDTM desteklemiyor; saat farkı değişmedi."));
                return;
            }
            var dir = string.IsNullOrWhiteSpace(_site.RemotePath)
                ? await Raw.GetWorkingDirectory(ct).ConfigureAwait(false)
                : _site.RemotePath;
            FtpListItem[] items;
            // Both locks are taken, _listLock first, and released in reverse order. ForceList
            // makes the listing come from LIST, whose times are what is being compared.
            await _listLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
                try { items = await GatedListingAsync(dir, opt | FtpListOption.ForceList, ct).ConfigureAwait(false); }
                finally { _cwdLock.Release(); }
            }
            finally { _listLock.Release(); }
            // Duration() accepts times up to 150 days on either side of now; only the first 3
            // matching files are checked.
            var samples = items.Where(i => i.Type == FtpObjectType.File && i.RawModified != DateTime.MinValue
                    && (DateTime.Now - i.RawModified).Duration() < TimeSpan.FromDays(150))
                .Take(3).ToList();
            var found = new List<int>();
            foreach (var it in samples)
            {
                var mdtm = await Raw.GetModifiedTime(it.FullName, ct).ConfigureAwait(false);
                if (mdtm == DateTime.MinValue) continue;
                double diff = (mdtm - ListBase(it, false)).TotalMinutes;
                // Rounds to the nearest 15 minutes. For example, MDTM 12:00 against LIST 15:00
                // gives -180, which is accepted. A diff of 62.4 rounds to 60 and misses by 2.4,
                // which is more than 1.5. Any result beyond 840 minutes (14 hours) is rejected as
                // well.
                int rounded = (int)Math.Round(diff / 15d) * 15;
                if (Math.Abs(diff - rounded) > 1.5 || Math.Abs(rounded) > 840)
                {
                    found.Clear();
                    // int.MinValue marks the whole detection as ambiguous and stops checking
                    // further files.
                    found.Add(int.MinValue);
                    break;
                }
                found.Add(rounded);
            }
            // A new offset needs at least one file, and every file must give the same rounded
            // value.
            if (found.Count == 0 || found.Contains(int.MinValue) || found.Distinct().Count() != 1)
            {
                Emit(LogLevel.Info, string.Format(L10n.T("Saat farkı otomatik algılanamadı (belirsiz); saat farkı değişmedi ({0:+0;-0;0} dk)."), _listOffsetMin));
                return;
            }
            _listOffsetMin = found[0];
            Emit(LogLevel.Info, string.Format(L10n.T("Saat farkı otomatik algılandı: {0:+0;-0;0} dk (MDTM ↔ LIST, {1} dosya)."), _listOffsetMin, found.Count));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Emit(LogLevel.Info, L10n.T("Saat farkı otomatik algılanamadı; saat farkı değişmedi: ") + ex.Message);
        }
    }

    /// <summary>
    /// Uses the raw listing time when listings are in server-local time and a raw time was parsed;
    /// otherwise it uses FluentFTP's Modified value.
    /// </summary>
    private DateTime ListBase(FtpListItem it, bool machine)
        => !machine && _eff.ListingsServerLocal && it.RawModified != DateTime.MinValue ? it.RawModified : it.Modified;

    /// <summary>
    /// Stays false after a MODE Z refusal until the next connect clears _modeZRefused.
    /// </summary>
    public bool ServerSupportsModeZ => Raw.IsConnected && Raw.HasFeature(FtpCapability.MODE_Z) && !_modeZRefused;

    public (long, long)? LastModeZStats { get; private set; }

    private bool UseModeZFor(string remotePath) => ModeZ.ShouldCompress(_site, ServerSupportsModeZ, remotePath, App.Settings);

    /// <summary>
    /// A refused MODE Z sets _modeZRefused and returns false so the caller sends uncompressed data.
    /// A refused MODE S throws, because the session cannot return to stream mode.
    /// </summary>
    private async Task<bool> SetModeAsync(bool z, CancellationToken ct)
    {
        var reply = await Raw.Execute(z ? "MODE Z" : "MODE S", ct).ConfigureAwait(false);
        if (reply.Success) return true;
        if (z)
        {
            _modeZRefused = true;
            Emit(LogLevel.Warn, string.Format(L10n.T("Sunucu MODE Z'yi reddetti ({0} {1}); düz aktarıma dönülüyor."), reply.Code, reply.Message));
            return false;
        }
        throw new IOException(string.Format(L10n.T("MODE S'e dönülemedi: {0} {1}"), reply.Code, _mask.Mask(reply.Message)));
    }

    /// <summary>
    /// When connected and not cancelled, the channel counts as healthy only if MODE S and NOOP both
    /// answer 200. In every other case, a cancelled transfer included, the client disconnects and
    /// runs a full ConnectAsync; a reconnect failure is only logged.
    /// </summary>
    private async Task RestoreModeSQuietAsync(bool transferCancelled = false)
    {
        if (Raw.IsConnected && !transferCancelled)
        {
            try
            {
                var mode = await Raw.Execute("MODE S", CancellationToken.None).ConfigureAwait(false);
                if (mode.Code == "200"
                    && (await Raw.Execute("NOOP", CancellationToken.None).ConfigureAwait(false)).Code == "200")
                    return;
                Emit(LogLevel.Warn, L10n.T("İptal sonrası kontrol kanalı kaydı; yeniden bağlanılıyor."));
            }
            catch (Exception ex)
            {
                Emit(LogLevel.Warn, L10n.T("İptal sonrası kontrol kanalı kaydı; yeniden bağlanılıyor.") + " (" + ex.Message + ")");
            }
        }
        try { await Raw.Disconnect().ConfigureAwait(false); } catch { }
        try { await ConnectAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Emit(LogLevel.Error, L10n.T("Yeniden bağlanılamadı") + ": " + ex.Message);
        }
    }

    /// <summary>
    /// An FTP data stream is closed through FtpSocketStream.CloseAsync before Dispose. When quiet
    /// is true, any exception is swallowed; otherwise it reaches the caller.
    /// </summary>
    private static async Task CloseDataAsync(Stream data, bool quiet, CancellationToken ct)
    {
        try
        {
            if (data is FtpDataStream fds)
            {
                FtpSocketStream socketStream = fds;
                await socketStream.CloseAsync(ct).ConfigureAwait(false);
            }
            data.Dispose();
        }
        catch when (quiet) { }
    }

    private async Task<Stream> OpenWriteWithDirAsync(string remotePath, long offset, CancellationToken ct)
    {
        try
        {
            return await OpenWriteCoreAsync(remotePath, offset, ct).ConfigureAwait(false);
        }
        catch (FtpCommandException ex) when ((ex.CompletionCode is "550" or "553") && offset == 0)
        {
            // üst klasör yoksa oluşturulup yükleme bir kez daha denenir
            var parent = RemotePath.Parent(remotePath);
            bool exists = parent == "/" || await LockedDirectoryExistsAsync(parent, ct).ConfigureAwait(false);
            if (exists) throw;
            await CreateDirectoryAsync(parent, ct).ConfigureAwait(false);
            return await OpenWriteCoreAsync(remotePath, offset, ct).ConfigureAwait(false);
        }
    }

    private async Task<Stream> OpenWriteCoreAsync(string remotePath, long offset, CancellationToken ct)
    {
        Stream stream;
        // A positive offset resumes with APPEND, and otherwise the file is written from the start.
        // The -1 passes no file length, and the transfer type follows the path.
        if (offset > 0)
            stream = await Raw.OpenAppend(remotePath, DataTypeFor(remotePath), -1, ct).ConfigureAwait(false);
        else
            stream = await Raw.OpenWrite(remotePath, DataTypeFor(remotePath), -1, ct).ConfigureAwait(false);
        return VerifyDataChannel(stream);
    }

    /// <summary>
    /// True only when both reflected fields were found, which SocketOf needs to reach the control
    /// socket.
    /// </summary>
    internal static bool CanForceCloseSocket => ControlStreamField != null && SocketField != null;

    private Socket ControlSocket => SocketOf(_client);

    /// <summary>
    /// Returns null when a field is missing or holds a value of another type.
    /// </summary>
    private static Socket SocketOf(AsyncFtpClient client)
    {
        if (ControlStreamField?.GetValue(client) is not FtpSocketStream stream) return null;
        return SocketField?.GetValue(stream) as Socket;
    }

    internal bool ControlSocketClosed
    {
        get
        {
            try
            {
                var s = ControlSocket;
                // A missing socket, a disconnected socket and a disposed socket all count as
                // closed.
                return s == null || !s.Connected;
            }
            catch (ObjectDisposedException) { return true; }
        }
    }

    internal bool RetiredSocketClosed
    {
        get
        {
            try
            {
                var s = _lastRetiredSocket;
                return s == null || !s.Connected;
            }
            catch (ObjectDisposedException) { return true; }
        }
    }

    /// <summary>
    /// Etkin kipte şifreli veri kanalının sertifikası denetim bağlantısının sertifikasıyla
    /// karşılaştırılır; uymazsa veri bağlantısı kapatılır ve reddedilir.
    /// </summary>
    private Stream VerifyDataChannel(Stream s)
    {
        // Plain FTP and passive modes skip the check, as do unencrypted streams.
        if (_site.Protocol == ObnoTra.Models.Protocol.Ftp || !ActiveFamily) return s;
        if (s is not FtpSocketStream fs || !fs.IsEncrypted) return s;
        var cert = (DataSslField?.GetValue(fs) as SslStream)?.RemoteCertificate;
        // The check compares certificate hashes; when either certificate or the control hash is
        // missing, the data connection is rejected.
        if (cert != null && _controlCertHash != null && cert.GetCertHash().AsSpan().SequenceEqual(_controlCertHash)) return s;
        try { s.Dispose(); } catch { }
        throw new DataChannelSecurityException(L10n.T("Veri kanalı sertifikası sunucunun (denetim bağlantısı) sertifikasıyla aynı değil; veri bağlantısı reddedildi. Etkin kipte veri kapısına yabancı bir bağlantı gelmiş olabilir."));
    }

    // ----- oturum düzeyi komutlar -----

    public async Task DisconnectAsync()
    {
        // Skipped when not connected; errors from disconnecting are swallowed.
        try { if (Raw.IsConnected) await Raw.Disconnect(); }
        catch { /* sessizce */ }
    }

    public Task<string> GetWorkingDirectoryAsync(CancellationToken ct) => Raw.GetWorkingDirectory(ct);

    public Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct) => ListCoreAsync(path, true, ct);

    /// <summary>
    /// Calls ListCoreAsync with the same arguments as ListAsync.
    /// </summary>
    public Task<IReadOnlyList<RemoteEntry>> ListAllAsync(string path, CancellationToken ct) => ListCoreAsync(path, true, ct);
}
