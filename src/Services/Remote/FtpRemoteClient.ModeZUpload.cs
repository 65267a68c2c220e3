/*
 * Uploads a local file over a compressed MODE Z FTP data channel, and declares an authentication
 * exception type for data-channel security failures. On resume the remote size sets the start
 * offset, or ends the upload early when the sizes already match. After SetModeAsync switches the
 * mode, file bytes pass through a zlib stream into a counting, bandwidth-limited wrapper around
 * the data stream. The channel is then closed, raw and compressed byte counts are recorded, and
 * the mode is switched back. On any failure the channel is aborted and mode S restored before
 * rethrowing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using ConnectRetry = ObnoTra.Services.Remote.ConnectRetry;

namespace ObnoTra.Services.Remote;

public sealed partial class FtpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPathExistence,
    IHiddenListing, IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound,
    IReconnectHint, IAllEntriesListing, ISafeUploadSwap, ISafeUploadControl, IStreamDownload,
    IRemoteExtras
{
    internal enum StatState { Unsupported, Listing, Invalid }

    /// <summary>
    /// Upload through a compressed (MODE Z) data channel. Falls back to the
    /// plain upload when the server refuses the mode; on resume the remote
    /// size decides the start offset.
    /// </summary>
    private async Task UploadCompressedAsync(string localPath, string remotePath,
        IProgress<TransferProgress>? progress, CancellationToken ct, bool resume)
    {
        long total = new FileInfo(localPath).Length;
        long offset = 0;
        if (resume)
        {
            long remoteSize = -1;
            try
            {
                remoteSize = await _client.GetFileSize(remotePath, -1, ct).ConfigureAwait(false);
            }
            catch
            {
                // remote size unknown: upload from the start
            }

            // Only a positive size counts, so a zero size or the -1 default leaves the offset at
            // 0. A remote file larger than the local one also keeps offset 0.
            if (remoteSize > 0)
            {
                if (remoteSize == total)
                {
                    Emit(LogLevel.Info, string.Format(
                        L10n.T("Sürdürme: uzak dosya zaten tam ({0})."), Format.Size(total)));
                    progress?.Report(new TransferProgress { Transferred = total, Total = total });
                    return;
                }
                // For example, with total 1000 and remoteSize 400, the offset is 400, the file
                // seeks to byte 400, and sent starts at 400.
                if (remoteSize < total)
                    offset = remoteSize;
            }
        }

        if (!await SetModeAsync(true, ct).ConfigureAwait(false))
        {
            // The plain path gets the original resume flag, not the offset computed here.
            await UploadPlainAsync(localPath, remotePath, progress, ct, resume).ConfigureAwait(false);
            return;
        }

        Stream? data = null;
        try
        {
            data = await OpenWriteWithDirAsync(remotePath, offset, ct).ConfigureAwait(false);
            var counting = new CountingStream(Bandwidth.Upload(data, true, default));
            long sent = offset;
            var clock = Stopwatch.StartNew();
            using (var file = new FileStream(localPath, FileMode.Open, FileAccess.Read,
                       FileShare.Read, Bandwidth.BufferBytes, true))
            {
                if (offset > 0)
                    file.Seek(offset, SeekOrigin.Begin);
                var zlib = new ZLibStream(counting, CompressionLevel.Optimal, true);
                var buffer = new byte[Bandwidth.BufferBytes];
                int read;
                while ((read = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await zlib.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    sent += read;
                    // The rate counts only this session's bytes (sent minus offset) and stays 0
                    // during the first 0.2 seconds to avoid huge early values.
                    progress?.Report(new TransferProgress
                    {
                        Transferred = sent,
                        Total = total,
                        BytesPerSecond = clock.Elapsed.TotalSeconds > 0.2
                            ? (sent - offset) / clock.Elapsed.TotalSeconds
                            : 0d
                    });
                }
                // Disposing zlib writes the final compressed block. Its leaveOpen flag keeps
                // counting usable, so it must be disposed before the flush and before Bytes is
                // read.
                await zlib.DisposeAsync().ConfigureAwait(false);
                await counting.FlushAsync(ct).ConfigureAwait(false);
            }

            await CloseDataAsync(data, false, ct).ConfigureAwait(false);
            // Cleared so the catch block does not close the channel a second time if a later step
            // throws.
            data = null;
            // Pairs the uncompressed bytes sent in this session with the compressed bytes counted
            // on the wire.
            LastModeZStats = (sent - offset, counting.Bytes);
            Emit(LogLevel.Info, ModeZ.Summary(sent - offset, counting.Bytes));
            await SetModeAsync(false, ct).ConfigureAwait(false);
        }
        catch
        {
            if (data != null)
                await CloseDataAsync(data, true, CancellationToken.None).ConfigureAwait(false);
            // Cleanup uses CancellationToken.None, so the channel close still runs after the
            // caller cancels.
            await RestoreModeSQuietAsync(ct.IsCancellationRequested).ConfigureAwait(false);
            throw;
        }
    }
}

public sealed class DataChannelSecurityException : AuthenticationException
{
    public DataChannelSecurityException(string message) : base(message) { }
}
