/*
 * Creates a remote directory for the mkdir command and confirms it exists afterward.
 * FindEntryAsync resolves one path by listing its parent directory. MkdirAsync uses it three
 * times: to check for an existing entry, to check the parent when -p is absent, and to verify the
 * result after CreateDirectoryAsync.
 */
using System.Collections.Concurrent;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using static ObnoTra.Services.L10n;
using SshNetKeyboardInteractiveAuthenticationMethod = Renci.SshNet.KeyboardInteractiveAuthenticationMethod;
using SshNetKeyboardInteractiveAuthenticationPrompt = Renci.SshNet.Common.AuthenticationPrompt;

namespace ObnoTra.Cli;

public static partial class Cli
{
    /// <summary>
    /// Matches the last path segment against the parent's listing by exact string equality, and
    /// returns null when nothing matches.
    /// </summary>
    static async Task<RemoteEntry?> FindEntryAsync(IRemoteClient c, string path, CancellationToken ct)
    {
        path = RemotePath.Normalize(path);
        // The root has no parent to list, so its entry is built directly.
        if (path == "/") return new RemoteEntry { Name = "/", FullPath = "/", IsDirectory = true };
        var dir = await RemoteClientChain.ListAllAsync(c, RemotePath.Parent(path), ct).ConfigureAwait(false);
        var name = RemotePath.Name(path);
        var hit = dir.FirstOrDefault(x => x.Name == name);
        // The copy carries the normalized requested path as FullPath instead of whatever the
        // listing reported.
        return hit == null ? null : new RemoteEntry
        {
            Name = hit.Name, FullPath = path, IsDirectory = hit.IsDirectory,
            IsLink = hit.IsLink, Size = hit.Size, Modified = hit.Modified, Mode = hit.Mode,
            Permissions = hit.Permissions, Owner = hit.Owner, Group = hit.Group,
        };
    }

    static async Task<int> MkdirAsync(Args a, CancellationToken ct)
    {
        var (site, raw) = ParseUrl(a.Need(1, "ADRES"), a, 1);
        var path = Nz(CleanRemote(raw, "mkdir"));
        RefuseRoot(path, "mkdir");
        await using var c = await ConnectAsync(site, ct);
        RemoteEntry? existing = null;
        // A failed lookup counts as nothing being there, so creation goes ahead. Cancellation is
        // still rethrown.
        try { existing = await FindEntryAsync(c, path, ct); }
        catch (OperationCanceledException) { throw; }
        catch { }
        if (existing != null)
        {
            // -p treats an existing directory as success; anything that isn't a
            // directory there is still an error, since that's not what was asked for.
            if (a.Flag("-p") && existing.IsDirectory) { Out(path); return 0; }
            throw new IOException(existing.IsDirectory ? T("Klasör zaten var (yoksa varlığı sorun olmasın diye -p kullanın): ") + Clean(path) : T("Aynı adlı bir dosya var: ") + Clean(path));
        }

        if (!a.Flag("-p"))
        {
            // Without -p the parent directory must already exist.
            var parent = RemotePath.Parent(path);
            RemoteEntry? parentEntry = null;
            try { parentEntry = await FindEntryAsync(c, parent, ct); }
            catch (OperationCanceledException) { throw; }
            catch { }
            // This also fails when the parent lookup threw or when the parent is a file.
            if (parentEntry is not { IsDirectory: true })
                throw new IOException(string.Format(T("Üst klasör yok: {0} (eksik klasörleri de oluşturmak için -p kullanın)"), Clean(parent)));
        }

        // This point is reached only with -p, or once the parent has been confirmed to be a
        // directory.
        await c.CreateDirectoryAsync(path, ct);

        // Checked after the fact rather than trusted: some servers reply to MKD
        // without making the directory, and would otherwise be believed.
        if (await FindEntryAsync(c, path, ct) is not { IsDirectory: true })
            throw new IOException(T("Klasör oluşturuldu görünüyor ama listede yok: ") + Clean(path));

        Out(path);
        return 0;
    }
}
