/*
 * Turns FluentFTP listing results into RemoteEntry records, and recovers after a failed upload
 * swap. BuildEntriesAsync rejects error replies and empty listings of folders that cannot be
 * confirmed. It resolves link targets with a capped number of directory probes and derives time,
 * mode and permission text for each entry. RecoverFailedSwapAsync reconnects and stats both the
 * target and the set-aside old version, then picks an outcome from what it finds. Every path
 * through it ends in an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ObnoTra.Models;
using FluentFTP;

namespace ObnoTra.Services.Remote;

public sealed partial class FtpRemoteClient : IRemoteClient, IAsyncDisposable, IDirProbe, IPathExistence, IHiddenListing,
    IPhysicalParent, ConnectRetry.ITunable, IPhysicalPathProbe, ISiteBound, IReconnectHint, IAllEntriesListing,
    ISafeUploadSwap, ISafeUploadControl, IStreamDownload,
    IRemoteExtras
{
    /// <summary>
    /// machine and offset shape each Modified value, and hiddenUnknown selects the list type
    /// returned at the end.
    /// </summary>
    private async Task<IReadOnlyList<RemoteEntry>> BuildEntriesAsync(FtpListItem[] items, FtpReply? lastReply, string path,
        bool machine, int offset, bool hiddenUnknown, CancellationToken ct)
    {
        var settings = App.Settings;

        // An empty list with a 4xx or 5xx reply raises, with the server message masked. A reply
        // containing "no files found" is instead treated as an empty folder.
        if (items.Length == 0 && lastReply is { Success: false } reply && !string.IsNullOrEmpty(reply.Code)
            && (reply.Code[0] == '4' || reply.Code[0] == '5')
            && !(reply.Message ?? "").Contains("no files found", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(string.Format(L10n.T("Klasör listelenemedi ({0} {1}): {2}"),
                reply.Code, _mask.Mask(reply.Message ?? ""), path));
        }

        // An empty listing of any path but root is confirmed with a directory probe. A missing or
        // unreadable folder then raises instead of looking empty.
        if (items.Length == 0 && RemotePath.Normalize(path) != "/"
            && !await LockedDirectoryExistsAsync(path, ct).ConfigureAwait(false))
        {
            throw new IOException(string.Format(L10n.T("Klasör listelenemedi (yok ya da erişim izni yok): {0}"), path));
        }

        var entries = new List<RemoteEntry>(items.Length);
        // Probes per listing are capped, since each costs a server round trip. The post-decrement
        // allows exactly 50 probes; later unknown links use the name-based fallback.
        int probeBudget = 50;
        foreach (var item in items)
        {
            if (item.Name == "." || item.Name == "..")
                continue;

            bool isDirectory = item.Type == FtpObjectType.Directory;
            bool isLink = item.Type == FtpObjectType.Link;
            if (isLink)
            {
                bool? targetIsDirectory = item.LinkObject is null
                    ? null
                    : item.LinkObject.Type == FtpObjectType.Directory;
                // Probing runs only when the listing gave no target type and LinkResolve is at its
                // default. A failed probe is ignored and leaves the target unknown.
                if (!targetIsDirectory.HasValue && settings.LinkResolve == default && probeBudget-- > 0)
                {
                    try
                    {
                        targetIsDirectory = await LockedDirectoryExistsAsync(RemotePath.Combine(path, item.Name), ct)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                // A probe or listing result wins; otherwise Navigation.LinkIsDirectory decides
                // from the setting and the name.
                isDirectory = targetIsDirectory ?? Navigation.LinkIsDirectory(settings.LinkResolve, item.Name);
            }

            // Directories, including links resolved to directories, get Size -1. DateTime.MinValue
            // means no time, giving null; other times go through ListBase and are shifted by
            // offset minutes. A positive Chmod takes priority over parsing RawPermissions for
            // Mode.
            entries.Add(new RemoteEntry
            {
                Name = item.Name,
                FullPath = RemotePath.Combine(path, item.Name),
                IsDirectory = isDirectory,
                IsLink = isLink,
                Size = isDirectory ? -1L : item.Size,
                Modified = item.Modified == DateTime.MinValue
                    ? (DateTime?)null
                    : ListBase(item, machine).AddMinutes(offset),
                Mode = item.Chmod > 0 ? OctalToMode(item.Chmod) : RemotePath.StringToMode(item.RawPermissions ?? ""),
                Permissions = string.IsNullOrEmpty(item.RawPermissions)
                    ? RemotePath.ModeToString(OctalToMode(item.Chmod))
                    : item.RawPermissions,
                Owner = item.RawOwner ?? "",
                Group = item.RawGroup ?? "",
            });
        }

        // Only when hiddenUnknown is set is the list wrapped in HiddenUnknownList.
        return hiddenUnknown ? new HiddenUnknownList(entries) : entries;
    }

    private async Task RecoverFailedSwapAsync(string remotePath, Exception cause, string oldName, long epoch, string tmp)
    {
        var parent = RemotePath.Parent(remotePath);
        // Default stats count as unknown, so if reconnecting or stating throws, both restore
        // branches are skipped.
        FtpStat targetStat = default;
        FtpStat oldStat = default;
        ((IReconnectHint)this).NoteFailure(cause);
        var reason = SessionSecretMask.MaskAll(cause.Message);

        try
        {
            // Stats run on a fresh connection with an uncancellable token, after the parent's
            // cached listing is dropped.
            await ReconnectForCleanupAsync().ConfigureAwait(false);
            ForgetDirListing(parent);
            targetStat = await StatAsync(remotePath, CancellationToken.None).ConfigureAwait(false);
            oldStat = await StatAsync(oldName, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }

        // Target present and old name absent means the set-aside rename never took effect, so the
        // target is left as it was.
        if (targetStat.Known && targetStat.Exists && oldStat.Known && !oldStat.Exists)
        {
            throw new IOException(string.Format(
                L10n.T("Eski sürüm kenara alınamadı (yanıt alınamadı); hedef yerinde, dokunulmadı ({0}): {1}"),
                remotePath, reason), cause);
        }

        // A changed epoch means the connection was rebuilt mid-swap. Nothing is renamed or
        // deleted, and the staged temp is kept and marked abandoned.
        if (Interlocked.Read(ref _epoch) != epoch)
        {
            _keepStagedTemp = true;
            RemoteWriteLocks.MarkAbandoned(_site, tmp);
            var message = string.Format(
                L10n.T("{0}: bağlantı takas sırasında yeniden kuruldu; klasör yolu yeni bağlantıda doğrulanmadığı için otomatik geri koyma/silme yapılmadı. Eski sürüm {1}, yeni sürüm {2} adıyla duruyor olabilir; elle inceleyin."),
                remotePath, oldName, tmp);
            Emit(LogLevel.Error, message);
            throw new IOException(message + " (" + reason + ")", cause);
        }

        // Target absent and old name present: rename the old version back into place.
        if (targetStat.Known && !targetStat.Exists && oldStat.Known && oldStat.Exists)
        {
            bool restored = false;
            try
            {
                var reply = await RenameRawAsync(oldName, remotePath).ConfigureAwait(false);
                restored = reply.Success;
            }
            catch
            {
            }

            ForgetDirListing(parent);
            // Even after a successful restore the upload itself failed, so it still throws.
            if (restored)
            {
                Emit(LogLevel.Warn, string.Format(
                    L10n.T("{0}: eski sürümü kenara alma adımının yanıtı alınamadı; eski sürüm geri kondu, yükleme yapılmadı."),
                    remotePath));
                throw new IOException(string.Format(L10n.T("Geçici dosya yerine konamadı ({0} → {1}): {2}"),
                    tmp, remotePath, reason), cause);
            }
        }

        // Reached when the state is unclear or the restore rename failed. The temp file is kept
        // and no copy is deleted.
        _keepStagedTemp = true;
        Emit(LogLevel.Error, string.Format(
            L10n.T("{0}: yükleme yarıda kaldı ve durum doğrulanamadı/geri alınamadı! Hiçbir kopya silinmedi — eski sürüm {1} (ya da hedef adında), yeni sürüm {2} adıyla duruyor olabilir; elle inceleyin."),
            remotePath, oldName, tmp));
        throw new IOException(string.Format(L10n.T("Geçici dosya yerine konamadı ({0} → {1}): {2}"),
            tmp, remotePath, reason), cause);
    }
}
