/*
 * Gives the FTP client its probes and extras on top of FluentFTP: the parent folder as the server
 * resolves it (CWD then CDUP), name listings with hidden files (NLST -a) checked against captured
 * log lines, existence and mode read from a STAT listing on the control channel, and file size,
 * small whole-file reads, checksums and SITE SYMLINK/CHOWN/CHGRP. Names are checked before they go
 * into a command, so line breaks and characters the encoding cannot carry never reach the server.
 * _cwdLock guards every step here that moves or depends on the working directory, and listings
 * take _listLock before it. STAT listings are cached per folder in _statCache until
 * ForgetDirListing or the TTL ends them, and SITE support is cached per _epoch.
 */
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
    /// <summary>
    /// StatAsync reuses a folder's STAT listing for 10 seconds and then asks again.
    /// </summary>
    private static readonly TimeSpan StatCacheTtl = TimeSpan.FromSeconds(10);
    private static readonly Regex DurationSuffix =
        new(@"\s\[[<>\d.,]+\s?(ms|s|m|d)\]$", RegexOptions.Compiled);

    /// <summary>
    /// Gets the parent the server itself reaches by entering path and sending CDUP, which can
    /// differ from cutting the last segment off the text. Unsendable names give null instead of an
    /// exception. _cwdLock is held throughout, so no other command runs while the directory is
    /// moved.
    /// </summary>
    public async Task<string?> PhysicalParentAsync(string path, CancellationToken ct)
    {
        if (path.IndexOfAny(['\r', '\n', '\0']) >= 0 || BadName(path) is not null)
            return null;
        await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Saved so the finally below can return to it.
            var before = await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            try
            {
                // CWD and the raw CDUP move the directory past what FluentFTP remembers, so its
                // remembered value is cleared first.
                _client!.Status.LastWorkingDir = null;
                await _client.SetWorkingDirectory(path, ct).ConfigureAwait(false);
                var r = await _client.Execute("CDUP", ct).ConfigureAwait(false);
                // Throwing here still runs the restore in the finally; the reply text passes
                // through _mask before it goes into the message.
                if (!r.Success) throw new IOException(string.Format(L10n.T("CDUP reddedildi: {0} {1}"), r.Code, _mask.Mask(r.Message)));
                return await RealWorkingDirectoryAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success and on failure; if the old directory cannot be set again, the
                // connection is dropped.
                await RestoreCwdOrDropAsync(before).ConfigureAwait(false);
            }
        }
        finally { _cwdLock.Release(); }
    }

    /// <summary>
    /// Turns path into a normalized absolute path: a relative one is joined to the current
    /// directory, e.g. cwd "/" and "a/b" give "/a/b", since TrimEnd leaves "" before the added
    /// slash. Gives null for empty text, line breaks or NUL, an unknown or non-absolute cwd, any
    /// failure other than cancellation, or a result that is not plainly absolute.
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

    /// <summary>
    /// Returns null instead of throwing, after passing the failure to NoteFailure; cancellation
    /// still propagates.
    /// </summary>
    async Task<IReadOnlyList<string>?> ListHiddenOrNullAsync(string dir, CancellationToken ct)
    {
        try { return await ListNamesWithHiddenAsync(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { ((IReconnectHint)this).NoteFailure(ex); return null; }
    }

    /// <summary>
    /// NLST -a, read through FluentFTP's listing so its log lines are captured: the raw lines go
    /// with the names as evidence, and a read that was cut short or retried is refused rather than
    /// passed on as a short list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListNamesWithHiddenAsync(string dir, CancellationToken ct)
    {
        if (BadName(dir) is { } bad) throw bad;
        // Only a client that implements IHiddenNlstClient can send NLST -a.
        if (_client is not IHiddenNlstClient nlst)
            throw new NotSupportedException(L10n.T("Bu bağlantı gizli dosyalı ad listesi (NLST -a) alamıyor."));
        // _listCapture points at this capture only while both locks are held, so log lines from
        // any other command cannot reach it.
        var capture = new ListCapture();
        List<string> raw;
        // _listLock before _cwdLock, as in every listing; one capture at a time.
        await _listLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _cwdLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _listCapture = capture;
                raw = await nlst.GetHiddenNlstAsync(dir, ct).ConfigureAwait(false);
            }
            finally { _listCapture = null; _cwdLock.Release(); }
        }
        finally { _listLock.Release(); }
        RemotePath.CheckListSize(raw.Count);
        // A 550 before any data is the server's answer for a folder that is not there (or not
        // readable): a bad path, not a cut-off read.
        if (!capture.Complete(raw.Count(l => !StatTotal.IsMatch(l)), out var why))
            throw capture.Refused ? new DirectoryNotFoundException(dir) : new IOException(string.Format(L10n.T("Gizli dosyalı ad listesi eksik okundu ({0}): {1}"), why, dir));
        // Some servers answer with full paths: under /pub, "/pub/a" is the name "a".
        var prefix = dir.TrimEnd('/') + "/";
        // With dir "/" the prefix is "/", so "/a" becomes "a"; "." and ".." and total lines are
        // dropped.
        var names = raw.Select(n => n.StartsWith(prefix, StringComparison.Ordinal) ? n[prefix.Length..] : n)
            .Where(n => n is not ("." or "..") && !StatTotal.IsMatch(n)).ToList();
        // A complete read with no lines is a listed empty folder (or a missing one, which proves the
        // same for every name under it).
        return new RawEvidenceList(names, capture.RawLines, verifiedEmpty: raw.Count == 0);
    }

    /// <summary>
    /// Null when path can go into a command as it is. CR, LF or NUL would end the command line
    /// early, and a character the chosen encoding cannot carry would reach the server as another
    /// name.
    /// </summary>
    private Exception? BadName(string path)
    {
        // These three characters make the path unusable in any encoding, so they are checked
        // before the encoding test.
        if (path.IndexOfAny(['\r', '\n', '\0']) >= 0)
            return new ArgumentException(L10n.T("Yol satır sonu ya da NUL karakteri içeriyor; sunucuya gönderilmedi."));
        if (LossyName(path) is { } lossy)
            return new ArgumentException(string.Format(L10n.T("Ad seçili karakter kodlamasında ({0}) bozulmadan gönderilemiyor (sunucuya '{1}' olarak gider): {2}"),
                _client.Encoding.WebName.ToUpperInvariant(), lossy, path));
        return null;
    }

    /// <summary>The text as the server would receive it, when the encoding does not round-trip it; else null.</summary>
    private string? LossyName(string text)
    {
        // Round trip through the control encoding: with ASCII, "café" comes back as "caf?", which
        // differs and is returned as what the server would get.
        var enc = _client.Encoding;
        try { var back = enc.GetString(enc.GetBytes(text)); return back == text ? null : back; }
        catch (System.Text.EncoderFallbackException)
        {
            // A strict encoding throws instead of substituting; "?" then shows what is lost.
            var loose = System.Text.Encoding.GetEncoding(enc.WebName, new System.Text.EncoderReplacementFallback("?"), new System.Text.DecoderReplacementFallback("?"));
            return loose.GetString(loose.GetBytes(text));
        }
    }

    /// <summary>
    /// Whether path is there, read from a STAT listing of its folder on the control channel, so it
    /// needs no data connection. The folder is cached for StatCacheTtl, so the several checks of
    /// one swap cost one round trip; ForgetDirListing drops it after a change. Anything that does
    /// not read as a whole listing of that very folder gives Known = false.
    /// </summary>
    private async Task<FtpStat> StatAsync(string path, CancellationToken ct)
    {
        // dir and name come from the normalized path, so the cache key matches the one
        // ForgetDirListing removes.
        var norm = RemotePath.Normalize(path);
        var dir = RemotePath.Parent(norm);
        var name = RemotePath.Name(norm);
        // A quote in the path cannot be told apart from the quoting of the reply's opening line.
        if (name.Length == 0 || norm.IndexOfAny(StatQuoteChars) >= 0 || BadName(norm) != null) return default;
        (DateTime At, FtpListItem[] Entries, bool Sorted) hit;
        bool cached;
        // An entry counts only while it is younger than StatCacheTtl; the lock guards the
        // dictionary against concurrent callers.
        lock (_statCache) cached = _statCache.TryGetValue(dir, out hit) && DateTime.UtcNow - hit.At < StatCacheTtl;
        if (!cached)
        {
            var reply = await _client.Execute("STAT " + dir, ct).ConfigureAwait(false);
            // Unsupported and Invalid replies both give Known = false and are not cached.
            if (ParseStat(reply, dir, out var items) != StatState.Listing) return default;
            var names = items.Select(i => i.Name).ToArray();
            // Sorted is worked out once per fetch by comparing the names with their ordinal order.
            hit = (DateTime.UtcNow, items, names.SequenceEqual(names.Order(StringComparer.Ordinal)));
            lock (_statCache) _statCache[dir] = hit;
        }
        // Most servers list in name order, which allows a binary search in a large folder.
        var at = hit.Sorted ? Array.BinarySearch(Array.ConvertAll(hit.Entries, i => i.Name), name, StringComparer.Ordinal)
            : Array.FindIndex(hit.Entries, i => string.Equals(i.Name, name, StringComparison.Ordinal));
        var it = at >= 0 ? hit.Entries[at] : null;
        // The folder listing was read whole, so a missing name is known to be absent; Mode -1
        // means no mode.
        if (it == null) return new FtpStat(true, false, false, -1, null, null);
        var mode = RemotePath.StringToMode(it.RawPermissions ?? "");
        // 0x400 is the setgid bit (octal 2000) in the mode from the record's permission string.
        return new FtpStat(true, true, it.Type == FtpObjectType.File, mode, it.RawOwner, it.RawGroup,
            it.Type == FtpObjectType.Directory, mode >= 0 && (mode & 0x400) != 0);
    }

    /// <summary>
    /// Reads a STAT reply: an opening line naming dir, then records in Unix, DOS or MLSx form.
    /// Lines that do not look like records are server chatter and skipped; a line that looks like
    /// one but does not parse spoils the whole reply. A reply with no records counts only with
    /// its "total 0" line, since silence may also mean the server listed nothing.
    /// </summary>
    private static StatState ParseStat(FtpReply reply, string dir, out FtpListItem[] items)
    {
        // items is empty on every path that does not return Listing.
        items = [];
        // A failed reply means the server gave no STAT listing: Unsupported rather than Invalid.
        if (!reply.Success) return StatState.Unsupported;
        var lines = (reply.InfoMessages ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        var open = lines.Count > 0 ? StatOpening.Match(lines[0]) : Match.Empty;
        // The first non-blank line must be "211-", "212-" or "213-Status of" followed by dir after
        // normalization; a path with spaces or quotes cannot match, so such a folder is Invalid.
        if (!open.Success || RemotePath.Normalize(open.Groups["p"].Value) != dir) return StatState.Invalid;
        var list = new List<FtpListItem>();
        var emptyShown = false;
        // Leading spaces are dropped, so indented records still match the record patterns, which
        // are anchored at the start.
        foreach (var line in lines.Skip(1).Select(l => l.TrimStart(' ')))
        {
            // Total lines are never records; only "total 0" proves that an empty reply is a listed
            // empty folder.
            if (StatTotal.IsMatch(line)) { emptyShown |= StatTotalZero.IsMatch(line); continue; }
            Match m;
            FtpObjectType type;
            // Tried in order Unix, DOS, facts; the Unix type is the first character, and d or l
            // mark folder or link.
            var unix = (m = StatUnixRecord.Match(line)).Success;
            if (unix)
                type = char.ToLowerInvariant(line[0]) switch { 'd' => FtpObjectType.Directory, 'l' => FtpObjectType.Link, _ => FtpObjectType.File };
            else if ((m = StatDosRecord.Match(line)).Success)
                type = line.Contains("<DIR>", StringComparison.OrdinalIgnoreCase) ? FtpObjectType.Directory : FtpObjectType.File;
            else if ((m = StatFactsRecord.Match(line)).Success)
                type = Regex.IsMatch(line, @"(^|;)type=(dir|cdir|pdir);", RegexOptions.IgnoreCase) ? FtpObjectType.Directory
                    : Regex.IsMatch(line, @"(^|;)type=OS\.unix=s(lin|ym)k", RegexOptions.IgnoreCase) ? FtpObjectType.Link : FtpObjectType.File;
            else if (StatListingLike.IsMatch(line)) return StatState.Invalid;
            else continue;
            var name = m.Groups["ad"].Value;
            // A Unix link record reads "name -> target".
            if (unix && type == FtpObjectType.Link && name.IndexOf(" -> ", StringComparison.Ordinal) is var arrow and > 0)
                name = name[..arrow];
            if (name is "." or "..") continue;
            list.Add(new FtpListItem
            {
                Name = name, FullName = RemotePath.Combine(dir, name), Type = type,
                RawPermissions = unix ? line[..10] : "",
            });
        }
        // E.g. "211-Status of /pub:" then "total 0" gives Listing with no items, while the opening
        // line alone gives Invalid.
        if (list.Count == 0 && !emptyShown) return StatState.Invalid;
        RemotePath.CheckListSize(list.Count);
        items = list.ToArray();
        return StatState.Listing;
    }

    /// <summary>Drops what is cached about a folder's entries after a change in it.</summary>
    private void ForgetDirListing(string dir)
    {
        var key = RemotePath.Normalize(dir);
        // _knownDirs is cleared with the STAT entry under the same lock, so neither outlives a
        // change to the folder.
        lock (_statCache) { _statCache.Remove(key); _knownDirs.Remove(key); }
    }

    /// <summary>
    /// Puts the working directory back after a probe moved it. If that fails, the connection is
    /// closed, so no later relative command runs in an unknown directory.
    /// </summary>
    private async Task RestoreCwdOrDropAsync(string before)
    {
        // CancellationToken.None lets a cancelled probe still put the directory back.
        try { await _client.SetWorkingDirectory(before, CancellationToken.None).ConfigureAwait(false); }
        catch
        {
            // Set before the disconnect, so it stands even if the disconnect itself throws.
            _needsReconnect = true;
            try { await _client.Disconnect(CancellationToken.None).ConfigureAwait(false); } catch { }
        }
    }

    public async Task<long> GetFileSizeAsync(string path, CancellationToken ct)
    {
        // A SIZE answer depends on the transfer type, so binary is set first to get a byte count.
        await EnsureBinaryAsync(ct).ConfigureAwait(false);
        return await _client!.GetFileSize(path, -1, ct).ConfigureAwait(false);
    }

    private async Task EnsureBinaryAsync(CancellationToken ct)
    {
        try
        {
            // Failures other than cancellation are ignored; the command after this one then runs
            // in whatever type was set before.
            var r = await _client!.Execute("TYPE I", ct).ConfigureAwait(false);
            // Records the type in FluentFTP's status only when the server accepted it.
            if (r.Success) _client.Status.CurrentDataType = FtpDataType.Binary;
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    bool ResumeAllowed(string remotePath, bool resume)
    {
        // Only an ASCII transfer with resume asked is changed: its byte offsets need not match the
        // local file, so it restarts from zero with a warning.
        if (!resume || DataTypeFor(remotePath) != FtpDataType.ASCII) return resume;
        Emit(LogLevel.Warn, string.Format(L10n.T("{0}: metin (ASCII) kipinde sürdürme yapılamaz; baştan aktarılıyor."), RemotePath.Name(remotePath)));
        return false;
    }

    public async Task<string?> ExecuteRawAsync(string command, CancellationToken ct)
    {
        // The whole command line is checked, not just a path, and nothing is sent if any character
        // would change.
        var loss = LossyName(command);
        if (loss is not null)
            throw new IOException(string.Format(L10n.T("Ham komut seçili karakter kodlamasında ({0}) bozulmadan gönderilemiyor; komut gönderilmedi."),
                _client!.Encoding.WebName.ToUpperInvariant()));
        // Taken because a raw command may move the working directory under a listing or probe.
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
        // A file larger than limit is refused before any data connection is opened.
        if (await _client!.GetFileSize(path, -1, ct).ConfigureAwait(false) > limit) return null;
        var old = _client.Config.DownloadDataType;
        _client.Config.DownloadDataType = FtpDataType.Binary;
        // The download stops at limit + 1 bytes, so a file that grew after the size check shows as
        // over the limit: with limit 1000, 1001 bytes read give null.
        try { using var ms = new MemoryStream(); if (!await _client.DownloadStream(ms, path, 0L, null, ct, limit + 1L).ConfigureAwait(false)) throw new IOException(L10n.T("İndirilemedi: ") + path); return ms.Length <= limit ? ms.ToArray() : null; }
        finally { _client.Config.DownloadDataType = old; }
    }

    public async Task<Stream?> OpenReadAsync(string path, long offset, CancellationToken ct)
        => Bandwidth.Download(VerifyDataChannel(await _client!.OpenRead(path, FtpDataType.Binary, offset, 0, ct).ConfigureAwait(false)));

    public async Task<(string Algorithm, string Value)?> TryGetChecksumAsync(string path, CancellationToken ct)
    {
        try
        {
            // NONE leaves the choice of algorithm to FluentFTP and the server.
            var h = await _client!.GetChecksum(path, FtpHashAlgorithm.NONE, ct).ConfigureAwait(false);
            if (h is null || !h.IsValid || string.IsNullOrWhiteSpace(h.Value)) return null;
            // CRC and any unnamed algorithm map to "", which makes the result null; every
            // exception, cancellation included, also gives null.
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
            // Pending cleanup gets at most 500 ms; a timeout or its failure is ignored so disposal
            // finishes.
            try { await pending.WaitAsync(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false); }
            catch { }
        }
    }

    public async Task<RemoteExtrasSupport> GetExtrasAsync(CancellationToken ct)
    {
        // A cached answer is reused only while _epoch is unchanged; Interlocked.Read keeps the
        // 64-bit read whole.
        var epoch = Interlocked.Read(ref _epoch);
        if (_extras is not null && _extrasEpoch == epoch) return _extras;
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var r = await _client!.Execute("SITE HELP", ct).ConfigureAwait(false);
            // 500, 501, 502 and 504 mean the server does not do SITE HELP, which is read as no
            // extras and cached; any other refusal is treated as temporary and returned uncached.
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
        // The fourth flag is false here on every path.
        return _extras = new RemoteExtrasSupport(symlink, chown, chgrp, false, note);
    }

    public async Task CreateSymlinkAsync(string target, string linkPath, CancellationToken ct)
    {
        if (!(await GetExtrasAsync(ct).ConfigureAwait(false)).Symlink)
            throw new NotSupportedException(L10n.T("Sunucu SITE SYMLINK bildirmiyor."));
        var bad = RemoteExtrasRules.CheckTarget(target, true);
        if (bad is not null) throw new ArgumentException(bad);
        // The command line is separated by spaces, so the link path must pass FtpPathOk and hold
        // no dot segment.
        if (RemoteExtrasRules.CheckLinkName(RemotePath.Name(linkPath)) is not null || !RemoteExtrasRules.FtpPathOk(linkPath) || RemotePath.HasDotSegment(linkPath))
            throw new ArgumentException(L10n.T("Bağ yolu FTP'de boşluk/denetim karakteri içeremez."));
        await RequireOkAsync($"SITE SYMLINK {target} {linkPath}", ct).ConfigureAwait(false);
    }

    public async Task SetOwnerAsync(string path, string? owner, string? group, CancellationToken ct)
    {
        // Support is read even when neither owner nor group is given.
        var ex = await GetExtrasAsync(ct).ConfigureAwait(false);
        if (!RemoteExtrasRules.FtpPathOk(path))
            throw new ArgumentException(L10n.T("Yol FTP SITE komutunda boşluk/denetim karakteri içeremez."));
        if (owner is not null)
        {
            if (!ex.Chown) throw new NotSupportedException(L10n.T("Sunucu SITE CHOWN bildirmiyor."));
            if (!RemoteExtrasRules.IsValidOwner(owner, false))
                throw new ArgumentException(L10n.T("Sahip geçersiz (sayı ya da harfle başlayan ad)."));
            // CHOWN goes before CHGRP as a separate command; if CHGRP then fails, the owner change
            // stays.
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
            // Only the first two words go into the message, e.g. "SITE CHOWN: 550 ...", without
            // the arguments; every command passed here has at least two words.
            throw new IOException($"{parts[0]} {parts[1]}: {r.Code} {r.Message}".Trim());
        }
    }

    /// <summary>
    /// FluentFTP's private fields, looked up by name once when the type is first used.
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
    /// <summary>
    /// Ten type and permission characters with an optional marker, link count, owner, optional
    /// group, size, then "Mon dd hh:mm", "Mon dd yyyy" or "yyyy-mm-dd hh:mm", and the name as the
    /// rest.
    /// </summary>
    private static readonly Regex StatUnixRecord =
        new(@"^[-dlbcpsDL][-rwxsStTlL]{9}[+@.]?\s+\d+\s+\S+(\s+\S+)?\s+\d+\s+(\w{3}\s+\d{1,2}\s+(\d{1,2}:\d{2}|\d{4})|\d{4}-\d{2}-\d{2}\s+\d{1,2}:\d{2})\s(?<ad>.+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// E.g. "01-15-24  10:30AM  &lt;DIR&gt;  docs" or the same with a size in place of &lt;DIR&gt;.
    /// </summary>
    private static readonly Regex StatDosRecord =
        new(@"^\d{1,2}-\d{1,2}-\d{2,4}\s+\d{1,2}:\d{2}\s*(AM|PM)?\s+(<DIR>|\d+)\s+(?<ad>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// One or more "fact=value;" pairs, a single space, then the name, e.g. "type=file;size=5;
    /// a.txt".
    /// </summary>
    private static readonly Regex StatFactsRecord =
        new(@"^(?:[A-Za-z.\-]+=[^;]*;)+ (?<ad>.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex StatTotal =
        new(@"^\s*total\s+\d+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Starts that look like a record of some form; a line matching here but not parsed makes the
    /// reply Invalid, and the last form is "name;number" followed by a blank.
    /// </summary>
    private static readonly Regex StatListingLike =
        new(@"^([-dlbcpsDL][-rwxsStTlL]{9}|\d{1,2}-\d{1,2}-\d{2,4}\s|[^\s]*type=[^;]+;.*; |\S+;\d+\s)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Known = false means nothing was learned; Mode is -1 when there was no permission string.
    /// </summary>
    private readonly record struct FtpStat(bool Known, bool Exists, bool IsFile, int Mode, string? Owner, string? Group,
        bool IsDir = false, bool SetGid = false);

    /// <summary>
    /// Carries the message and inner exception of cause while keeping original.
    /// </summary>
    private sealed class ClientUnavailableException(Exception original, Exception cause)
        : Exception(cause.Message, cause)
    { public Exception Original { get; } = original; }

    private sealed class BinaryScope : IDisposable
    {
        FtpRemoteClient? _f;
        public BinaryScope(FtpRemoteClient f) => _f = f;
        public void Dispose()
        { var f = Interlocked.Exchange(ref _f, null); if (f != null) Interlocked.Decrement(ref f._forceBinary); }
        public static readonly IDisposable None = new BinaryScope(null!);
    }

    private sealed class ListCapture
    {
        /// <summary>
        /// A line equal to Start opens a read and one equal to End closes it; log lines between
        /// them hold the data.
        /// </summary>
        const string Start = "+---------------------------------------+", End = "-----------------------------------------";
        static readonly Regex TotalLine = new(@"^\s*total\s+\d+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        public IReadOnlyList<string> RawLines { get { lock (_gate) return _lines.ToArray(); } }
        int _starts, _ends, _raw; bool _retry, _open, _refused; readonly object _gate = new();
        public bool Refused { get { lock (_gate) return _refused && _starts == 0; } }
        readonly List<string> _lines = new();
        /// <summary>
        /// Fed log messages while _listCapture points here; the lock guards against calls from
        /// other threads.
        /// </summary>
        public void Observe(string msg)
        {
            lock (_gate)
            {
                if (msg == Start) { _starts++; _open = true; return; }
                // An End with no open read is not counted, so a stray closing line cannot make a
                // read look whole.
                if (msg == End) { if (_open) _ends++; _open = false; return; }
                if (msg.StartsWith("Listing:  ", StringComparison.Ordinal))
                {
                    if (!_open) return;
                    // Strips the 10-character "Listing:  " prefix; lines outside an open read are
                    // ignored, and total lines are kept in RawLines but not counted.
                    _lines.Add(msg[10..]);
                    if (!TotalLine.IsMatch(msg[10..])) _raw++;
                }
                else if (msg.Contains("Retry GetListing", StringComparison.OrdinalIgnoreCase)) _retry = true;
                else if (msg.StartsWith("Response: 550", StringComparison.Ordinal)) _refused = true;
            }
        }
        public bool Complete(int parsed, out string why)
        {
            lock (_gate)
            {
                // The first failing test names the reason, in order: a retry, not exactly one
                // start, not exactly one end, then differing counts; an empty reason means the
                // read was whole.
                why = _retry ? "yeniden deneme" : _starts != 1 ? $"okuma başlangıcı {_starts}" :
                    _ends != 1 ? "veri okuma yarıda kaldı" : _raw != parsed ? $"ham satır {_raw} ≠ ayrıştırılan {parsed}" :
                    "";
                return why.Length == 0;
            }
        }
    }
}
