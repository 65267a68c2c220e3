using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Downloads one large file over several connections at once. Servers often
/// limit the speed of each data channel, so each connection fetches its own
/// byte range (a retrieve from an offset) and writes it at that offset into a
/// sparse partial file, which is renamed into place once complete. When the
/// server refuses the extra channels the caller falls back to a plain
/// single-connection download.
/// </summary>
public static class SegmentedDownload
{
    /// <summary>
    /// An 8 MiB floor that applies even when the configured minimum is lower.
    /// </summary>
    public const long MinSizeBytes = 8L * 1024 * 1024;

    /// <summary>Held back from the free-space check, so a file that fits
    /// exactly does not fill the disk.</summary>
    public const long FreeSpaceReserve = 512L * 1024 * 1024;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        nint inBuf, uint inSize, nint outBuf, uint outSize, out uint returned, nint overlapped);

    /// <summary>
    /// NTFS only records the byte runs that were actually written, so an
    /// interrupted download's half-file takes up what was received. False off
    /// NTFS or off Windows, where the unwritten expanse is real zeros.
    /// </summary>
    internal static bool MarkSparse(FileStream fs)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Returns false when the file system refuses the request, and the caller then
            // preallocates instead.
            return DeviceIoControl(fs.SafeFileHandle, 0x000900C4, nint.Zero, 0, nint.Zero, 0, out _, nint.Zero);
        }
        catch { return false; }
    }

    /// <summary>
    /// A server that refused a data channel on security grounds — directly or
    /// wrapped once — gains nothing from more channels; the download falls back
    /// to a single connection.
    /// </summary>
    private static bool IsSecurityRejection(Exception ex) =>
        ex is DataChannelSecurityException or { InnerException: DataChannelSecurityException };

    /// <summary>
    /// A segment is retried as a whole, and every retry creates a new client —
    /// so the client's own reconnect attempts are turned off.
    /// </summary>
    private static IRemoteClient NoRetry(IRemoteClient c)
    {
        // Only a client that unwraps to ConnectRetry.ITunable has its retries set to zero. Other
        // clients pass through unchanged.
        if (RemoteClientChain.Unwrap(c) is ConnectRetry.ITunable t)
            t.ConnectRetriesOverride = 0;
        return c;
    }

    /// <summary>
    /// False: this file should not be split; download it over one connection.
    /// True when acceleration is on, the file is large enough and at least two
    /// segments fit under the site's connection limit.
    /// </summary>
    public static bool Eligible(Site site, string remotePath, long size, out int segments)
    {
        segments = 1;
        if (!App.Settings.AccelerateDownloads) return false;
        // With AccelerateMinMB 20 the threshold is 20 MiB. With 4 the 8 MiB floor applies.
        if (size < Math.Max(MinSizeBytes, App.Settings.AccelerateMinMB * 1024L * 1024L)) return false;
        // In ASCII mode line endings are translated, so byte offsets on the
        // server do not match local ones and the assembled file would be
        // corrupt. Such files use the plain download.
        if (AsciiTypes.UsesAscii(site, remotePath, App.Settings)) return false;
        var n = Math.Clamp(App.Settings.AccelerateSegments, 2, 8);
        var ceiling = SiteOptions.Effective(site, App.Settings).MaxConnections;
        // One connection is left for the main session: MaxConnections 4 allows 3 segments, and 2
        // allows only 1, so the file is not split.
        n = Math.Min(n, Math.Max(1, ceiling - 1));   // main connection + segments
        n = (int)Math.Min(n, Math.Max(1, size / (1024L * 1024)));   // at least 1 MB
        if (n < 2) return false;
        segments = n;
        return true;
    }

    /// <summary>
    /// True when the file was downloaded and moved to <paramref name="localPath"/>.
    /// False when the server refused the parallel data channels; the partial
    /// file is removed and the caller downloads over a single connection. Any
    /// other transfer error is thrown.
    /// </summary>
    public static async Task<bool> TryRunAsync(Site site, string? password,
        string remotePath, string localPath, long size, int segments,
        IProgress<TransferProgress>? progress, Action<LogLevel, string>? log,
        CancellationToken ct, Func<CancellationToken, Task<IRemoteClient>>? connect = null)
    {
        // Callers may inject their own connect. The default disposes a client whose connect
        // failed, so no half-open session is left behind.
        connect ??= async c =>
        {
            // Retry zero: a refused logon ends here, and the caller downloads
            // over the one channel it has already opened.
            var cl = NoRetry(RemoteClientFactory.Create(site, password));
            try { await cl.ConnectAsync(c).ConfigureAwait(false); }
            catch
            {
                try { await cl.DisposeAsync().ConfigureAwait(false); } catch { }
                throw;
            }
            return cl;
        };
        var dir = Path.GetDirectoryName(localPath);
        var name = Path.GetFileName(localPath);
        // Checked before the partial file is created, so a full disk fails without leaving
        // anything behind.
        if (!FitsOnDisk(localPath, size, out var free))
            throw new IOException(string.Format(L10n.T("'{0}' için yerel diskte yer yok ({1} gerekli, {2} boş)."),
                name, Format.Size(size), Format.Size(free)));
        log?.Invoke(LogLevel.Info, string.Format(L10n.T("'{0}' parçalı yöntemle indiriliyor ({1} bağlantı)."), name, segments));

        // The partial file sits beside the target, so the final move stays in the same directory.
        var dest = LocalStaging.PathFor(localPath);
        var ranges = Split(size, segments);

        try
        {
            // All segments write through this one handle at explicit offsets with RandomAccess, so
            // no shared stream position is involved. Create truncates any earlier partial file.
            await using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, Bandwidth.BufferBytes, FileOptions.RandomAccess))
            {
                var handle = fs.SafeFileHandle;
                if (!MarkSparse(fs))
                {
                    // Without a sparse file the space is reserved now at the
                    // final size, so a full disk shows up before any segment runs.
                    try { fs.SetLength(size); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        throw new IOException(string.Format(L10n.T("'{0}' için yerel diskte yer yok."), name), ex);
                    }
                }

                // Cancelling this linked source stops sibling segments without touching the
                // caller's token.
                using var segCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var sct = segCts.Token;
                var done = 0L;
                var started = DateTime.UtcNow;
                var clients = new List<IRemoteClient>();
                try
                {
                    await Task.WhenAll(ranges.Select(async r =>
                    {
                        try
                        {
                            var cl = await connect(sct).ConfigureAwait(false);
                            // Segments connect concurrently. Each client is registered as soon as
                            // it exists, so the finally below disposes it even if a later step
                            // throws.
                            lock (clients) clients.Add(cl);
                            var s = await cl.OpenReadAsync(remotePath, r.offset, sct).ConfigureAwait(false);
                            await using (s.ConfigureAwait(false))
                            {
                                var buf = new byte[Bandwidth.BufferBytes];
                                var pos = r.offset;
                                var left = r.length;
                                while (left > 0)
                                {
                                    sct.ThrowIfCancellationRequested();
                                    var want = (int)Math.Min(buf.Length, left);
                                    var n = await s.ReadAsync(buf.AsMemory(0, want), sct).ConfigureAwait(false);
                                    // A stream that ends early reports the segment's offset and
                                    // how many bytes it got.
                                    if (n <= 0)
                                        throw new IOException(string.Format(L10n.T("Parça beklenenden erken bitti ({0}+{1})."), r.offset, r.length - left));
                                    await RandomAccess.WriteAsync(handle, buf.AsMemory(0, n), pos, sct).ConfigureAwait(false);
                                    pos += n;
                                    left -= n;
                                    var total = Interlocked.Add(ref done, n);
                                    var el = (DateTime.UtcNow - started).TotalSeconds;
                                    // Speed is held at zero for the first 0.2 s, when a few bytes
                                    // over a tiny interval would show a huge rate.
                                    progress?.Report(new TransferProgress { Transferred = total, Total = size, BytesPerSecond = el > 0.2 ? total / el : 0 });
                                }
                            }
                        }
                        catch when (!ct.IsCancellationRequested)
                        {
                            // One broken part stops the others; the original
                            // error is the one that surfaces.
                            segCts.Cancel();
                            throw;
                        }
                    })).ConfigureAwait(false);
                }
                finally
                {
                    // Runs only after every segment has finished. Disposal errors are swallowed so
                    // the segment's own error is the one that surfaces.
                    foreach (var c in clients)
                    {
                        try { await c.DisposeAsync().ConfigureAwait(false); } catch { }
                    }
                }
            }

            // If the source file changed size mid-transfer, some parts read the
            // wrong bytes without any segment failing — say so instead.
            var check = await connect(ct).ConfigureAwait(false);
            await using (check.ConfigureAwait(false))
            {
                var now = await check.GetFileSizeAsync(remotePath, ct).ConfigureAwait(false);
                if (now >= 0 && now != size)
                    throw new IOException(string.Format(L10n.T("'{0}' indirilirken sunucudaki dosya değişti."), name));
            }
        }
        catch (Exception ex) when (IsSecurityRejection(ex))
        {
            TryDelete(dest);
            log?.Invoke(LogLevel.Info, string.Format(L10n.T("'{0}': sunucu paralel kaynakları desteklemiyor — tek kaynaktan devam edilecek."),
                Path.GetFileName(remotePath)));
            return false;
        }

        // Replace an existing local file; retry briefly while it is locked.
        Exception? lastErr = null;
        // Eight attempts with delays of 50, 100 … 400 ms, up to 1.8 s in all. Cancelling during a
        // delay throws and leaves the partial file.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                File.Move(dest, localPath, true);
                lastErr = null;
                break;
            }
            catch (Exception ex)
            {
                lastErr = ex;
                await Task.Delay(50 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }
        if (lastErr is not null)
            throw new IOException(string.Format(L10n.T("'{0}' yerleştirilemedi (dosya kilitli)."), Path.GetFileName(localPath)), lastErr);

        log?.Invoke(LogLevel.Info, string.Format(L10n.T("'{0}' indirildi (parçalı, {1} bağlantı)."), Path.GetFileName(remotePath), segments));
        return true;
    }

    /// <summary>The range math, isolated so it can be tested without a server.
    /// Segments are non-empty and contiguous, and they give the file back
    /// exactly once — no gap, no overlap, whatever the count.</summary>
    public static List<(long offset, long length)> Split(long size, int segments)
    {
        var ranges = new List<(long, long)>();
        if (size <= 0) return ranges;
        // Each segment gets at least one byte. Size 10 in 3 segments gives 3, 3, 4, and size 2
        // with 8 requested gives two 1-byte ranges.
        segments = (int)Math.Clamp(segments, 1, size);
        var len = size / segments;
        long off = 0;
        for (int i = 0; i < segments; i++)
        {
            var l = i == segments - 1 ? size - off : len;
            ranges.Add((off, l));
            off += l;
        }
        return ranges;
    }

    /// <summary>
    /// Disk space in tests, where the answer should not depend on how full the
    /// machine happens to be.
    /// </summary>
    internal static Func<string, long>? FreeSpaceOverride;

    internal static bool FitsOnDisk(string localPath, long size, out long free)
    {
        free = long.MaxValue;
        try
        {
            if (FreeSpaceOverride is not null) free = FreeSpaceOverride(localPath);
            else
            {
                var root = Path.GetPathRoot(Path.GetFullPath(localPath));
                // A path with no root gives nothing to measure, so the write is allowed.
                if (string.IsNullOrEmpty(root)) return true;
                free = new DriveInfo(root).AvailableFreeSpace;
            }
        }
        catch { return true; } // Unknown free space: let the write be attempted.
        // With 1 GiB free, files up to 512 MiB fit. With less free space than the reserve, nothing
        // fits.
        return size <= free - FreeSpaceReserve;
    }

    private static void TryDelete(string? path)
    {
        try { if (path is not null && File.Exists(path)) File.Delete(path); } catch { }
    }
}
