using System.IO;
using System.Net.Security;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using FluentFTP.Proxy;
using FluentFTP.Proxy.AsyncProxy;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// FluentFTP sarmalayıcı.
/// </summary>
public sealed partial class FtpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPathExistence, IHiddenListing, IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound, IReconnectHint, IAllEntriesListing, ISafeUploadSwap, ISafeUploadControl, IStreamDownload, IRemoteExtras
{
    private static readonly TimeSpan KnownDirTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StatCacheTtl = TimeSpan.FromSeconds(10);
    private static readonly Regex DurationSuffix =
        new(@"\s\[[<>\d.,]+\s?(ms|s|m|d)\]$", RegexOptions.Compiled);

    public async Task<string?> PhysicalParentAsync(string path, CancellationToken ct)
    {
        // CR, LF or NUL in the path would end the CWD command early and start another line on the
        // control channel.
        if (path.IndexOfAny(['\r', '\n', '\0']) >= 0 || BadName(path) is not null)
            return null;
        // The working directory is changed and then restored, so other users of the directory must
        // wait until it is back.
        await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            try
            {
                // The raw CDUP below moves the server without updating the client's cached
                // directory, so the cache is cleared first.
                _client!.Status.LastWorkingDir = null;
                await _client.SetWorkingDirectory(path, ct).ConfigureAwait(false);
                // The server works out the parent itself, so the result follows the server's view
                // of the directory, not a string cut of the path.
                var r = await _client.Execute("CDUP", ct).ConfigureAwait(false);
                if (!r.Success) throw new IOException(string.Format(L10n.T("CDUP reddedildi: {0} {1}"), r.Code, _mask.Mask(r.Message)));
                return await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // This runs on success and failure alike, so later relative commands see the
                // directory that was current before.
                await RestoreCwdOrDropAsync(before).ConfigureAwait(false);
            }
        }
        finally { _cwdLock.Release(); }
    }

    /// <summary>
    /// Returns null for empty input, control characters, an unknown or non-slash working directory,
    /// or a result that is not plainly absolute. Example: working directory "/home/u/" and "a/b"
    /// give "/home/u/a/b".
    /// </summary>
    private async Task<string?> AbsoluteForEvidenceAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(path) || path.IndexOfAny(['\r', '\n', '\0']) >= 0)
            return null;
        if (!path.StartsWith('/'))
        {
            await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
            try { var cwd = await RealWorkingDirectoryAsync(ct).ConfigureAwait(false); if (string.IsNullOrEmpty(cwd) || !cwd.StartsWith('/')) return null; path = cwd.TrimEnd('/') + "/" + path; }
            catch (OperationCanceledException) { throw; }
            catch { return null; } finally { _cwdLock.Release(); }
        }
        return RemoteExistence.IsPlainAbsolute(path) ? RemotePath.Normalize(path) : null;
    }

    async Task<IReadOnlyList<string>?> ListHiddenOrNullAsync(string dir, CancellationToken ct)
    {
        try { return await ListNamesWithHiddenAsync(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { ((IReconnectHint)this).NoteFailure(ex); return null; }
    }

    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        // The SIZE reply depends on the transfer type, so binary is requested first.
        await EnsureBinaryAsync(ct).ConfigureAwait(false);
        // The -1 is returned when the size cannot be read.
        return await _client!.GetFileSize(path, -1, ct).ConfigureAwait(false);
    }

    private async Task EnsureBinaryAsync(CancellationToken ct)
    {
        try
        {
            var r = await _client!.Execute("TYPE I", ct).ConfigureAwait(false);
            // The client's type is updated only on success, so a refusal leaves it as it was;
            // errors are ignored.
            if (r.Success) _client.Status.CurrentDataType = FtpDataType.Binary;
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    bool ResumeAllowed(string remotePath, bool resume)
    {
        // In ASCII mode line endings are converted, so a byte offset into the remote file does not
        // match the local one.
        if (!resume || DataTypeFor(remotePath) != FtpDataType.ASCII) return resume;
        Emit(LogLevel.Warn, string.Format(L10n.T("{0}: metin (ASCII) kipinde sürdürme yapılamaz; baştan aktarılıyor."), RemotePath.Name(remotePath)));
        return false;
    }

    public async Task<string?> ExecuteRawAsync(string command, CancellationToken ct)
    {
        // Nothing is sent if the selected encoding would change any character of the command.
        var loss = LossyName(command);
        if (loss is not null)
            throw new IOException(string.Format(L10n.T("Ham komut seçili karakter kodlamasında ({0}) bozulmadan gönderilemiyor; komut gönderilmedi."),
                _client!.Encoding.WebName.ToUpperInvariant()));
        // A raw command may change the working directory, so it holds the same lock as the
        // directory juggling.
        await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var r = await _client!.Execute(command, ct).ConfigureAwait(false);
            return $"{r.Code} {r.Message}".Trim();
        }
        finally { _cwdLock.Release(); }
    }

    public async Task<byte[]?> ReadAllBytesAsync(string path, long limit, CancellationToken ct)
    {
        await EnsureBinaryAsync(ct).ConfigureAwait(false);
        // An unknown size (-1) passes this check, and the download cap below still applies.
        if (await _client!.GetFileSize(path, -1, ct).ConfigureAwait(false) > limit) return null;
        var old = _client.Config.DownloadDataType;
        _client.Config.DownloadDataType = FtpDataType.Binary;
        // Reading at most limit+1 bytes shows a file that is too large without downloading all of
        // it. Example: limit 1000 stops at 1001 bytes, which returns null.
        try { using var ms = new MemoryStream(); if (!await _client.DownloadStream(ms, path, 0L, null, ct, limit + 1L).ConfigureAwait(false)) throw new IOException(L10n.T("İndirilemedi: ") + path); return ms.Length <= limit ? ms.ToArray() : null; }
        finally { _client.Config.DownloadDataType = old; }
    }

    public async Task<Stream?> OpenReadAsync(string path, long offset, CancellationToken ct)
        => Bandwidth.Download(VerifyDataChannel(await _client!.OpenRead(path, FtpDataType.Binary, offset, 0, ct).ConfigureAwait(false)));

    public async Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
    {
        try
        {
            // NONE lets the client pick an algorithm the server supports.
            var h = await _client!.GetChecksum(path, FtpHashAlgorithm.NONE, ct).ConfigureAwait(false);
            if (h is null || !h.IsValid || string.IsNullOrWhiteSpace(h.Value)) return null;
            // CRC results are not reported; only MD5 and the SHA family are returned.
            var alg = h.Algorithm switch { FtpHashAlgorithm.MD5 => "MD5", FtpHashAlgorithm.SHA1 => "SHA1", FtpHashAlgorithm.SHA256 => "SHA256", FtpHashAlgorithm.SHA512 => "SHA512", FtpHashAlgorithm.CRC => "", _ => "" };
            return alg.Length > 0 ? (alg, h.Value.Trim()) : null;
        }
        catch { return null; }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        await _client!.DisposeAsync().ConfigureAwait(false);
        var pending = _pendingCleanup;
        if (pending is not null && !pending.IsCompleted)
        {
            // Pending cleanup gets at most 500 ms, and its errors are ignored.
            try { await pending.WaitAsync(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false); }
            catch { }
        }
    }

    public async Task<RemoteExtrasSupport> GetExtrasAsync(CancellationToken ct)
    {
        var epoch = Interlocked.Read(ref _epoch);
        // The cached answer is reused only while the epoch is unchanged.
        if (_extras is not null && _extrasEpoch == epoch) return _extras;
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var r = await _client!.Execute("SITE HELP", ct).ConfigureAwait(false);
            // 500/501/502/504 mean SITE HELP is unsupported and count as "no extras", which is
            // cached. Other failures return an uncached "unknown" so the server is asked again
            // later.
            if (!r.Success && r.Code is not ("500" or "501" or "502" or "504"))
                return new RemoteExtrasSupport(false, false, false, false,
                    string.Format(L10n.T("Sunucu SITE HELP'e geçici yanıt verdi ({0}); destek şimdilik bilinmiyor, sonra yeniden sorulur."), r.Code));
            if (r.Success)
                foreach (var line in (r.InfoMessages ?? "").Split('\n').Append(r.Message ?? ""))
                    foreach (var word in line.Split([' ', '\t', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
                        words.Add(word.Trim());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { ((IReconnectHint)this).NoteFailure(ex); throw; }
        var symlink = words.Contains("SYMLINK");
        var chown = words.Contains("CHOWN");
        var chgrp = words.Contains("CHGRP");
        var note = symlink || chown || chgrp
            ? L10n.T("Sunucu SITE HELP'te bildirdi.")
            : L10n.T("Sunucu SITE HELP'te SYMLINK/CHOWN/CHGRP bildirmiyor; FTP'de bu işlemler yapılamaz.");
        _extrasEpoch = epoch;
        return _extras = new RemoteExtrasSupport(symlink, chown, chgrp, false, note);
    }

    public async Task CreateSymlinkAsync(string target, string linkPath, CancellationToken ct)
    {
        if (!(await GetExtrasAsync(ct).ConfigureAwait(false)).Symlink)
            throw new NotSupportedException(L10n.T("Sunucu SITE SYMLINK bildirmiyor."));
        var bad = RemoteExtrasRules.CheckTarget(target, true);
        if (bad is not null) throw new ArgumentException(bad);
        // Target and link path travel space-separated in one command, so spaces or dot segments
        // would change its meaning.
        if (RemoteExtrasRules.CheckLinkName(RemotePath.Name(linkPath)) is not null || !RemoteExtrasRules.FtpPathOk(linkPath) || RemotePath.HasDotSegment(linkPath))
            throw new ArgumentException(L10n.T("Bağ yolu FTP'de boşluk/denetim karakteri içeremez."));
        await RequireOkAsync($"SITE SYMLINK {target} {linkPath}", ct).ConfigureAwait(false);
    }

    public async Task SetOwnerAsync(string path, string? owner, string? group, CancellationToken ct)
    {
        var ex = await GetExtrasAsync(ct).ConfigureAwait(false);
        if (!RemoteExtrasRules.FtpPathOk(path))
            throw new ArgumentException(L10n.T("Yol FTP SITE komutunda boşluk/denetim karakteri içeremez."));
        // If CHOWN fails, it throws before CHGRP is tried.
        if (owner is not null)
        {
            if (!ex.Chown) throw new NotSupportedException(L10n.T("Sunucu SITE CHOWN bildirmiyor."));
            if (!RemoteExtrasRules.IsValidOwner(owner, false))
                throw new ArgumentException(L10n.T("Sahip geçersiz (sayı ya da harfle başlayan ad)."));
            await RequireOkAsync($"SITE CHOWN {owner} {path}", ct).ConfigureAwait(false);
        }
        if (group is not null)
        {
            if (!ex.Chgrp) throw new NotSupportedException(L10n.T("Sunucu SITE CHGRP bildirmiyor."));
            if (!RemoteExtrasRules.IsValidOwner(group, false))
                throw new ArgumentException(L10n.T("Grup geçersiz (sayı ya da harfle başlayan ad)."));
            await RequireOkAsync($"SITE CHGRP {group} {path}", ct).ConfigureAwait(false);
        }
    }

    private async Task RequireOkAsync(string command, CancellationToken ct)
    {
        var r = await _client!.Execute(command, ct).ConfigureAwait(false);
        if (!r.Success)
        {
            var parts = command.Split(' ');
            // Only the first two words are echoed, e.g. "SITE CHOWN: 550 …", not the arguments.
            throw new IOException($"{parts[0]} {parts[1]}: {r.Code} {r.Message}".Trim());
        }
    }

    /// <summary>
    /// If a field is absent, GetField gives null; the ! only silences the warning, so the problem
    /// shows up as a null reference when the field is used.
    /// </summary>
    static readonly FieldInfo ControlStreamField = typeof(BaseFtpClient)
        .GetField("m_stream", BindingFlags.Instance | BindingFlags.NonPublic)!;
    static readonly FieldInfo SocketField = typeof(FtpSocketStream)
        .GetField("m_socket", BindingFlags.Instance | BindingFlags.NonPublic)!;
    static readonly FieldInfo DataSslField = typeof(FtpSocketStream)
        .GetField("m_sslStream", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static readonly Regex StatTotalZero =
        new(@"^\s*total\s+0\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StatOpening =
        new(@"^21[123]-Status of (?:""(?<p>[^""\s]+)""|(?<p>[^""\s:]+)):?$", RegexOptions.CultureInvariant);
    private static readonly char[] StatQuoteChars = ['"', '\'', '`', '‘', '’', '“', '”'];
    private static readonly Regex StatUnixRecord =
        new(@"^[-dlbcpsDL][-rwxsStTlL]{9}[+@.]?\s+\d+\s+\S+(\s+\S+)?\s+\d+\s+(\w{3}\s+\d{1,2}\s+(\d{1,2}:\d{2}|\d{4})|\d{4}-\d{2}-\d{2}\s+\d{1,2}:\d{2})\s(?<ad>.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex StatDosRecord =
        new(@"^\d{1,2}-\d{1,2}-\d{2,4}\s+\d{1,2}:\d{2}\s*(AM|PM)?\s+(<DIR>|\d+)\s+(?<ad>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StatFactsRecord =
        new(@"^(?:[A-Za-z.\-]+=[^;]*;)+ (?<ad>.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex StatTotal =
        new(@"^\s*total\s+\d+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StatListingLike =
        new(@"^([-dlbcpsDL][-rwxsStTlL]{9}|\d{1,2}-\d{1,2}-\d{2,4}\s|[^\s]*type=[^;]+;.*; |\S+;\d+\s)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Known false means the STAT answer could not be interpreted.
    /// </summary>
    private readonly record struct FtpStat(bool Known, bool Exists, bool IsFile, int Mode, string? Owner, string? Group,
        bool IsDir = false, bool SetGid = false);

    /// <summary>
    /// The message comes from the cause, while the first failure stays available as Original.
    /// </summary>
    private sealed class ClientUnavailableException(Exception original, Exception cause)
        : Exception(cause.Message, cause)
    { public Exception Original { get; } = original; }

    private sealed class BinaryScope : IDisposable
    {
        FtpRemoteClient? _f;
        public BinaryScope(FtpRemoteClient f) => _f = f;
        /// <summary>
        /// Exchange makes a second Dispose do nothing. None holds null, so disposing it never
        /// touches the counter.
        /// </summary>
        public void Dispose()
        { var f = Interlocked.Exchange(ref _f, null); if (f != null) Interlocked.Decrement(ref f._forceBinary); }
        public static readonly IDisposable None = new BinaryScope(null!);
    }

    /// <summary>
    /// Checks the listing log lines for a complete, unretried read whose raw count matches what was
    /// parsed.
    /// </summary>
    private sealed class ListCapture
    {
        const string Start = "+---------------------------------------+", End = "-----------------------------------------";
        static readonly Regex TotalLine = new(@"^\s*total\s+\d+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        public IReadOnlyList<string> RawLines { get { lock (_gate) return _lines.ToArray(); } }
        int _starts, _ends, _raw; bool _retry, _open; readonly object _gate = new();
        readonly List<string> _lines = new();
        public void Observe(string msg)
        {
            lock (_gate)
            {
                if (msg == Start) { _starts++; _open = true; return; }
                if (msg == End) { if (_open) _ends++; _open = false; return; }
                if (msg.StartsWith("Listing:  ", StringComparison.Ordinal))
                {
                    // Listing lines outside a start/end block are ignored.
                    if (!_open) return;
                    _lines.Add(msg[10..]);
                    // "total" lines yield no entry, so they are not counted against the parsed
                    // count.
                    if (!TotalLine.IsMatch(msg[10..])) _raw++;
                }
                else if (msg.Contains("Retry GetListing", StringComparison.OrdinalIgnoreCase)) _retry = true;
            }
        }
        public bool Complete(int parsed, out string why)
        {
            lock (_gate)
            {
                // An empty reason means complete. Example: 5 raw lines against 4 parsed entries
                // fail.
                why = _retry ? "yeniden deneme" : _starts != 1 ? $"okuma başlangıcı {_starts}" :
                    _ends != 1 ? "veri okuma yarıda kaldı" : _raw != parsed ? $"ham satır {_raw} ≠ ayrıştırılan {parsed}" :
                    "";
                return why.Length == 0;
            }
        }
    }
}
