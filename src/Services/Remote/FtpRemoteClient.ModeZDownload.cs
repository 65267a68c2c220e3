/*
 * Downloads a remote file over an FTP data channel in compressed MODE Z, and checks whether a
 * remote path exists. The download reads the remote size, works out a resume offset from the local
 * file, and switches the session to MODE Z. If that switch fails, it hands off to the plain
 * download. Otherwise it inflates the compressed stream into the local file, then switches back to
 * stream mode, or restores it quietly on failure. The existence check leans towards reporting true
 * and returns false only when absence is proven.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace ObnoTra.Services.Remote;

public sealed partial class FtpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPathExistence, IHiddenListing, IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound, IReconnectHint, IAllEntriesListing, ISafeUploadSwap, ISafeUploadControl, IStreamDownload, IRemoteExtras
{
    /// <summary>MODE Z ile indirir; sunucu MODE Z'yi reddederse düz indirmeye düşer.
    /// Sürdürmede yerel dosya zaten tamsa aktarım yapılmaz.</summary>
    private async Task DownloadModeZAsync(string remotePath, string localPath, IProgress<TransferProgress>? progress, CancellationToken ct, bool resume)
    {
        // -1 marks an unknown size, and a failed size query is swallowed. Every later size check
        // requires total > 0, so an unknown or zero size disables them.
        long total = -1;
        try
        {
            total = await _client.GetFileSize(remotePath, -1, ct).ConfigureAwait(false);
        }
        catch
        {
        }

        long offset = 0;
        if (resume && File.Exists(localPath))
        {
            // On resume, the local length is the restart offset. For example, with local 1200 and
            // remote 1000 the file is larger than the remote, so the offset drops back to 0 and
            // the file is recreated through FileMode.Create.
            offset = new FileInfo(localPath).Length;
            if (total > 0 && offset >= total)
            {
                // An equal size means the file is already complete: 100% progress is reported and
                // no data channel is opened.
                if (offset == total)
                {
                    Emit(LogLevel.Info,
                        string.Format(L10n.T("Sürdürme: yerel dosya zaten tam ({0})."), Format.Size(total)));
                    progress?.Report(new TransferProgress { Transferred = total, Total = total });
                    return;
                }
                offset = 0;
            }
        }

        var dir = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // When MODE Z cannot be enabled, the plain download receives the original resume flag and
        // works out its own offset.
        if (!await SetModeAsync(true, ct).ConfigureAwait(false))
        {
            await DownloadPlainAsync(remotePath, localPath, progress, ct, resume).ConfigureAwait(false);
            return;
        }

        Stream? data = null;
        try
        {
            // The overflow and short-download checks below apply only to binary transfers.
            bool binary = DataTypeFor(remotePath) == FtpDataType.Binary;
            var raw = await _client.OpenRead(remotePath, DataTypeFor(remotePath), offset, -1, ct).ConfigureAwait(false);
            data = VerifyDataChannel(raw);
            // The counter sits beneath the inflater, so it counts compressed bytes from the wire.
            // leaveOpen keeps the counter and data stream open for CloseDataAsync.
            var counter = new CountingStream(Bandwidth.Download(data, true));
            // written starts at the offset, so it is an absolute file position comparable with
            // total.
            long written = offset;
            var clock = Stopwatch.StartNew();
            using (var file = LocalStaging.OpenDownloadFile(localPath,
                       offset > 0 ? FileMode.Append : FileMode.Create,
                       FileShare.Read, Bandwidth.BufferBytes, true))
            {
                using (var inflate = new ZLibStream(counter, CompressionMode.Decompress, true))
                {
                    var buffer = new byte[Bandwidth.BufferBytes];
                    int read;
                    while ((read = await inflate.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        // Excess data is rejected before it is written to disk. For example, with
                        // total 1000, written 900 and read 200, 1100 > 1000 and the download
                        // throws.
                        if (total > 0 && written + read > total && binary)
                            throw new IOException(
                                string.Format(L10n.T("Sunucu bildirdiğinden fazla veri gönderdi ({0} > {1} bayt)"), written + read, total)
                                + " — MODE Z " + remotePath);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        written += read;
                        progress?.Report(new TransferProgress
                        {
                            Transferred = written,
                            Total = total > 0 ? total : 0,
                            BytesPerSecond = clock.Elapsed.TotalSeconds > 0.2
                                ? (written - offset) / clock.Elapsed.TotalSeconds
                                : 0d
                        });
                    }
                }
            }

            await CloseDataAsync(data, false, ct).ConfigureAwait(false);
            // Clearing data stops the catch block from closing the stream a second time.
            data = null;
            // Stores the decompressed byte count next to the compressed byte count.
            LastModeZStats = (written - offset, counter.Bytes);
            Emit(LogLevel.Info, ModeZ.Summary(written - offset, counter.Bytes));
            if (total > 0 && written != total && DataTypeFor(remotePath) == FtpDataType.Binary)
                throw new IOException(
                    string.Format(L10n.T("Eksik indirme: {0}/{1} bayt"), written, total)
                    + " — MODE Z " + remotePath);
            // Stream mode is restored here only on success. Failures go through
            // RestoreModeSQuietAsync instead.
            await SetModeAsync(false, ct).ConfigureAwait(false);
        }
        catch
        {
            if (data is not null)
                await CloseDataAsync(data, true, CancellationToken.None).ConfigureAwait(false);
            await RestoreModeSQuietAsync(ct.IsCancellationRequested).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Güçlü SIZE/MLST yanıtı varlıktır.
    /// Okunamayan karar VAR sayılır: seçili satır yanlışlıkla ezilmez.</summary>
    public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        // A path that cannot be resolved, or a rejected name, counts as existing.
        var abs = await AbsoluteForEvidenceAsync(path, cancellationToken).ConfigureAwait(false);
        if (abs is null || BadName(abs) is not null || BadName(path) is not null)
        {
            Emit(LogLevel.Warn,
                string.Format(L10n.T("Varlık doğrulanamadı, VAR sayıldı (güvenli taraf): {0}"), path)); return true;
        }
        path = abs;
        await EnsureBinaryAsync(cancellationToken).ConfigureAwait(false);
        // SIZE and MLST are sent only for paths without CR, LF or NUL, which would split the
        // command line.
        if (path.IndexOfAny(['\r', '\n', '\0']) < 0)
        {
            var reply = await _client.Execute($"SIZE {path}", cancellationToken).ConfigureAwait(false);
            if (reply.Success) return true;
            if (_client.HasFeature(FtpCapability.MLST))
            {
                reply = await _client.Execute($"MLST {path}", cancellationToken).ConfigureAwait(false);
                if (reply.Success) return true;
            }
        }
        PathState state = await ProbePathAsync(path, cancellationToken).ConfigureAwait(false);
        if (state == PathState.Exists) return true;

        bool missing;
        try
        {
            // Absence requires both a Missing probe result and confirmation from
            // ProvenMissingAsync. Non-cancellation errors are noted for reconnect and treated as
            // unproven.
            missing = state == PathState.Missing && await RemoteExistence.ProvenMissingAsync(
                path, state, ProbePathAsync, ListHiddenOrNullAsync, cancellationToken, true).ConfigureAwait(false);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            ((IReconnectHint)this).NoteFailure(x);
            missing = false;
        }
        if (missing)
            return false;
        Emit(LogLevel.Warn,
            string.Format(L10n.T("Varlık doğrulanamadı, VAR sayıldı (güvenli taraf): {0}"), path));
        return true;
    }
}
