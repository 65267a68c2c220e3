/*
 * Downloads remote files to local paths in two ways: through a hidden stage file beside the target
 * that replaces it only after the transfer finishes, or straight into the target. Stage names
 * start with Prefix, followed by a hash of the target path and a random suffix, so IsTempName
 * recognizes them. DownloadAsync validates the target, runs OpenStage and DownloadToStreamAsync,
 * then calls Commit or a no-overwrite move; any failure triggers Discard. Most refusals surface as
 * UnauthorizedAccessException with a localized message naming the target.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

public static class LocalStaging
{
    /// <summary>
    /// These are all the name prefixes IsTempName treats as temporary; Prefix and
    /// RecycleUploadPrefix are two of them.
    /// </summary>
    public static readonly string[] TempPrefixes =
    {
        ".obnotra-yeni-", ".obnotra-parca-", ".obnotra-eski-",
        ".obnotra-cop-yeni-",
        ".obnotra-hazirlik-",
        ".obnotra-sya-",
    };
    public const string Prefix = ".obnotra-yeni-";

    public const string RecycleUploadPrefix = ".obnotra-cop-yeni-";

    /// <summary>
    /// Validates path against its own parent directory and throws IOException on rejection. The
    /// stream is write-only, and on Unix a newly created file gets owner read and write only
    /// (0600).
    /// </summary>
    public static System.IO.FileStream OpenDownloadFile(
        string path, System.IO.FileMode mode, System.IO.FileShare share,
        int bufferSize, bool useAsync = false)
    {
        if (LocalPathSafety.Validate(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)),
                path, out var pathErr) == null)
            throw new System.IO.IOException(L10n.T("Yerel hedef reddedildi: ") + pathErr);

        var opts = new System.IO.FileStreamOptions
        {
            Mode = mode,
            Access = System.IO.FileAccess.Write,
            Share = share,
            BufferSize = bufferSize,
            Options = useAsync
                ? System.IO.FileOptions.Asynchronous
                : System.IO.FileOptions.None,
        };
        if (!OperatingSystem.IsWindows())
            opts.UnixCreateMode = System.IO.UnixFileMode.UserRead
                                  | System.IO.UnixFileMode.UserWrite;
        return new System.IO.FileStream(path, opts);
    }

    public static bool IsTempName(string name) => TempPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Derives a stable name in the target's directory: SHA-256 of the upper-cased full path,
    /// keeping the first 6 bytes as 12 lowercase hex digits after Prefix. Paths differing only in
    /// case therefore map to the same name.
    /// </summary>
    public static string PathFor(string localPath)
    {
        var full = System.IO.Path.GetFullPath(localPath);
        var key = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(full.ToUpperInvariant()));
        return System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(full)!,
            Prefix + System.Convert.ToHexString(key, 0, 6).ToLowerInvariant());
    }

    /// <summary>
    /// Throws UnauthorizedAccessException if the file has the read-only attribute, or if opening it
    /// for writing fails with IOException, such as when another process blocks it. The probe stream
    /// is closed at once and nothing is written. Other exceptions from the open propagate
    /// unchanged.
    /// </summary>
    public static void EnsureReplaceable(string localPath)
    {
        if ((System.IO.File.GetAttributes(localPath) & System.IO.FileAttributes.ReadOnly) != 0)
            throw new System.UnauthorizedAccessException(string.Format(
                ObnoTra.Services.L10n.T("{0}: dosya salt okunur, üzerine yazılamaz; eski dosya korundu."), localPath));
        try
        {
            using var _ = new System.IO.FileStream(localPath, System.IO.FileMode.Open,
                System.IO.FileAccess.Write,
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
        }
        catch (System.IO.IOException ex)
        {
            throw new System.UnauthorizedAccessException(string.Format(
                ObnoTra.Services.L10n.T("{0}: dosya başka bir programda açık, üzerine yazılamaz; eski dosya korundu."), localPath), ex);
        }
    }

    public static async System.Threading.Tasks.Task DownloadAsync(
        IRemoteClient client, string remotePath, string localPath,
        System.IProgress<TransferProgress>? progress,
        System.Threading.CancellationToken ct)
    {
        // The target is validated against its parent directory before anything is created.
        if (LocalPathSafety.ValidateDownload(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(localPath)),
                localPath, out var dlErr) == null)
            throw new System.IO.IOException(L10n.T("Yerel hedef reddedildi: ") + dlErr);

        // This value decides the final step: an existing file is replaced via Commit, while a new
        // one is moved in without overwrite. A directory or link at the target is refused before
        // any stage exists.
        var existed = System.IO.File.Exists(localPath);
        if (existed) EnsureReplaceable(localPath);
        else if (System.IO.Directory.Exists(localPath) || LocalPathSafety.IsLinkPath(localPath))
            throw new System.UnauthorizedAccessException(string.Format(
                L10n.T("{0}: hedef bir klasör ya da bağlantı; indirilmedi."), localPath));

        // The stream must be disposed by the await using block before the stage is moved or
        // replaced.
        var (stage, fs) = OpenStage(localPath);
        try
        {
            await using (fs.ConfigureAwait(false))
            {
                await DownloadToStreamAsync(client, remotePath, fs, progress, ct)
                    .ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }
            // Checked after writing, so the file that gets committed is still a regular stage file
            // rather than a link.
            if (LocalPathSafety.IsLinkPath(stage))
                throw new System.UnauthorizedAccessException(string.Format(
                    L10n.T("{0}: yan dosya indirme sırasında bağlantıya dönüştü; eski dosya korundu."),
                    localPath));
            Motw.Mark(stage);

            if (existed)
            {
                Commit(stage, localPath);
            }
            else
            {
                // Overwrite is false so that a file which appeared at the target during the
                // download is not replaced; the failure becomes UnauthorizedAccessException.
                try { System.IO.File.Move(stage, localPath, overwrite: false); }
                catch (System.IO.IOException ex)
                {
                    throw new System.UnauthorizedAccessException(string.Format(
                        L10n.T("{0}: indirme sürerken aynı adla bir dosya oluştu; üzerine yazılmadı ({1})."),
                        localPath, ex.Message), ex);
                }
            }
        }
        catch
        {

            // Every failure, including cancellation, deletes the stage and rethrows the original
            // exception.
            Discard(stage);
            throw;
        }
        finally
        {
            // Runs on every exit path with a null root.
            Motw.MarkIfSafe(null, stage);
        }
    }

    /// <summary>
    /// Writes straight into localPath with no stage file, so the target receives bytes as they
    /// arrive. root defaults to the target's parent directory. On a failed or cancelled transfer,
    /// MarkIfSafe runs with root and site; after success, Mark runs only when markOnSuccess is
    /// true.
    /// </summary>
    public static async System.Threading.Tasks.Task DownloadDirectAsync(
        IRemoteClient client, string remotePath, string localPath,
        System.IProgress<TransferProgress>? progress,
        System.Threading.CancellationToken ct, bool resume = false,

        string? root = null, ObnoTra.Models.Site? site = null, bool markOnSuccess = true)
    {

        root ??= System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(localPath))!;
        if (LocalPathSafety.ValidateDownload(root, localPath, out var dlErr) == null)
            throw new System.IO.IOException(L10n.T("Yerel hedef reddedildi: ") + dlErr);

        bool completed = false;
        try
        {
            // Outside Windows, a non-resumed download opens the target with FileMode.Create, which
            // truncates it, and streams into it. Every other case delegates to the client, passing
            // the resume flag.
            if (!OperatingSystem.IsWindows() && !resume)
            {
                await using var fs = OpenDownloadFile(localPath, System.IO.FileMode.Create,
                    System.IO.FileShare.None, 65536, useAsync: true);
                await DownloadToStreamAsync(client, remotePath, fs, progress, ct)
                    .ConfigureAwait(false);
            }
            else
            {
                await client.DownloadAsync(remotePath, localPath, progress, ct, resume).ConfigureAwait(false);
            }
            completed = true;
        }
        finally
        {
            if (!completed) Motw.MarkIfSafe(root, localPath, site);
            else if (markOnSuccess) Motw.Mark(localPath, site);
        }
    }

    /// <summary>
    /// Run empties dst at its start, so after each invocation, whether made directly or through
    /// ReconnectingClient.ReadInnerAsync, dst holds only that invocation's bytes. dst must
    /// therefore be seekable.
    /// </summary>
    public static async System.Threading.Tasks.Task DownloadToStreamAsync(
        IRemoteClient client, string remotePath, System.IO.Stream dst,
        System.IProgress<TransferProgress>? progress,
        System.Threading.CancellationToken ct)
    {
        async System.Threading.Tasks.Task<bool> Run(IRemoteClient c, System.Threading.CancellationToken t)
        {

            dst.Position = 0;
            dst.SetLength(0);

            // A client that, once unwrapped, implements IStreamDownload writes into dst itself.
            // Otherwise the file is read from offset 0 and copied with a 64 KiB buffer.
            if (RemoteClientChain.Unwrap(c) is IStreamDownload sd)
                await sd.DownloadToStreamAsync(remotePath, dst, progress, t).ConfigureAwait(false);
            else
            {
                await using var fs = await c.OpenReadAsync(remotePath, 0, t).ConfigureAwait(false);
                await fs.CopyToAsync(dst, 65536, t).ConfigureAwait(false);
            }
            return true;
        }

        if (client is ReconnectingClient rc)
            await rc.ReadInnerAsync<bool>(Run, ct).ConfigureAwait(false);
        else
            await Run(client, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends a hyphen and 12 random hex digits to the PathFor name, so downloads to the same
    /// target get distinct stages that share one prefix.
    /// </summary>
    public static string NewStagePath(string localPath) =>
        PathFor(localPath) + "-" +
        System.Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(6))
            .ToLowerInvariant();

    /// <summary>
    /// CreateNew fails if the name already exists, and FileShare.None keeps others out. That
    /// IOException, like any other, becomes UnauthorizedAccessException. The caller owns the
    /// returned stream and must Commit or Discard the stage.
    /// </summary>
    public static (string stage, System.IO.FileStream fs) OpenStage(string localPath)
    {
        var stage = NewStagePath(localPath);
        try
        {
            var opts = new System.IO.FileStreamOptions
            {
                Mode = System.IO.FileMode.CreateNew,
                Access = System.IO.FileAccess.ReadWrite,
                Share = System.IO.FileShare.None,
                BufferSize = 65536,
            };

            if (!OperatingSystem.IsWindows())
                opts.UnixCreateMode = System.IO.UnixFileMode.UserRead
                                      | System.IO.UnixFileMode.UserWrite;
            return (stage, new System.IO.FileStream(stage, opts));
        }
        catch (System.IO.IOException ex)
        {
            throw new System.UnauthorizedAccessException(string.Format(
                L10n.T("{0}: yan dosya münhasır oluşturulamadı ({1}); eski dosya korundu."),
                localPath, ex.Message), ex);
        }
    }

    /// <summary>
    /// Creates an empty stage and closes it, returning only the path for callers that fill the
    /// stage by other means.
    /// </summary>
    public static string PrepareStage(string localPath)
    {
        var (stage, fs) = OpenStage(localPath);
        fs.Dispose();
        return stage;
    }

    /// <summary>
    /// On Windows an existing target is swapped in with File.Replace without a backup; otherwise
    /// the stage is moved in. Only UnauthorizedAccessException and IOException are converted.
    /// Commit never deletes the stage on failure, so the caller must Discard it.
    /// </summary>
    public static void Commit(string stage, string localPath)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (System.IO.File.Exists(localPath))
                    System.IO.File.Replace(stage, localPath, null, ignoreMetadataErrors: true);
                else
                    System.IO.File.Move(stage, localPath);
            }
            else
            {



                if (System.IO.File.Exists(localPath))
                {
                    // Copies the old file's permission bits onto the stage, so the replacement
                    // keeps them instead of the stage's 0600; failures are ignored.
                    try { System.IO.File.SetUnixFileMode(stage, System.IO.File.GetUnixFileMode(localPath)); }
                    catch { }
                }
                System.IO.File.Move(stage, localPath, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is System.UnauthorizedAccessException or System.IO.IOException)
        {
            throw new System.UnauthorizedAccessException(string.Format(
                L10n.T("{0}: yeni sürüm yerine konamadı ({1}); eski dosya korundu."), localPath, ex.Message), ex);
        }
    }

    /// <summary>
    /// Ignores null and swallows every error, so it can run inside catch blocks.
    /// </summary>
    public static void Discard(string? stage)
    {
        if (stage == null) return;
        try { if (System.IO.File.Exists(stage)) System.IO.File.Delete(stage); }
        catch { }
    }
}
