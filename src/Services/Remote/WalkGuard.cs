/*
 * Decides whether a remote tree walk may descend into a folder. CheckRootAsync verifies the
 * starting folder by finding it in its parent's listing, while CheckAsync judges each listed
 * child. Both refuse entries the server marks as links and let non-folders pass. Folders must then
 * pass the PhysicalPath check and then RemoteLinkGuard. Any refusal carries a reason, which
 * Describe turns into a skip warning.
 */
using System.Linq;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>Geçişin izin verdiği dizin değerlendirmesi: Safe true olduğunda gidişe izin var,
/// Reason atlama nedenidir.</summary>
public readonly record struct WalkCheck(bool Safe, string Reason)
{
    /// <summary>
    /// Shared success value with an empty reason.
    /// </summary>
    public static readonly WalkCheck Ok = new(true, "");

    /// <summary>Atlanan klasör için uyarı metni.</summary>
    public string Describe(string path) =>
        string.Format(L10n.T("{0}: bağlantı (symlink/junction) ya da doğrulanamayan klasör — içine inilmedi, atlandı ({1})."), path, Reason);
}

/// <summary>Uzak ağacı gezerken bağlantı-kaçışını durduran kapı.</summary>
public sealed class WalkGuard
{
    private readonly IRemoteClient _client;
    private readonly System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RemoteEntry>>> _list;
    private readonly RemoteLinkGuard _linkGuard;

    public WalkGuard(IRemoteClient client,
        System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RemoteEntry>>>? lister = null)
    {
        _client = client;
        // An injected lister replaces client.ListAsync only for the root's parent lookup. The
        // physical and link checks still go through the client.
        _list = lister ?? client.ListAsync;
        _linkGuard = new RemoteLinkGuard(client);
    }

    /// <summary>Geçişin başlangıç kökünü denetler: kök, üst klasörün listesinden doğrulanır.</summary>
    public async System.Threading.Tasks.Task<WalkCheck> CheckRootAsync(string path,
        System.Threading.CancellationToken ct)
    {
        var normal = RemotePath.Normalize(path);
        // Kökün üstü yok
        if (normal == "/") return WalkCheck.Ok;
        System.Collections.Generic.IReadOnlyList<RemoteEntry> siblings;
        RemoteEntry? hit;
        // Cancellation propagates. Any other listing failure becomes a refusal whose message has
        // session secrets masked.
        try { siblings = await _list(RemotePath.Parent(normal), ct).ConfigureAwait(false); }
        catch (System.OperationCanceledException) { throw; }
        catch (System.Exception ex) { return new WalkCheck(false, L10n.T("üst klasör listelenemedi: ") + SessionSecretMask.MaskAll(ex.Message)); }
        var name = RemotePath.Name(normal);
        // Names are compared case-sensitively, so a root "/a/Docs" is not matched by a listed
        // "docs".
        hit = siblings.FirstOrDefault(x => string.Equals(x.Name, name, System.StringComparison.Ordinal));
        if (hit is null)
            return new WalkCheck(false, L10n.T("üst klasörün listesinde bulunamadı"));
        if (hit.IsLink)
            return new WalkCheck(false, L10n.T("sunucu bağlantı bildiriyor"));
        // A root listed as a non-folder returns Ok without the physical or link checks.
        if (!hit.IsDirectory)
            return WalkCheck.Ok;
        var physical = await Physical(normal, ct).ConfigureAwait(false);
        if (!physical.Safe) return physical;
        // The link check runs only after the physical check passes. Its reason is copied into a
        // new WalkCheck.
        var doneLink = await _linkGuard.CheckRootAsync(normal, ct).ConfigureAwait(false);
        return doneLink.Safe ? WalkCheck.Ok : new WalkCheck(false, doneLink.Reason);
    }

    /// <summary>Bu dizin gidilmeye mi, yoksa atlanmalı mı. parentPath, child'ın bulunduğu dizin.</summary>
    public async System.Threading.Tasks.Task<WalkCheck> CheckAsync(string parentPath, RemoteEntry child,
        System.Threading.CancellationToken ct)
    {
        if (child.IsLink)
            return new WalkCheck(false, L10n.T("sunucu bağlantı bildiriyor"));
        if (!child.IsDirectory)
            return WalkCheck.Ok; // dosyaya inme yok
        // The full path is built from the normalized parent, while RemoteLinkGuard.CheckAsync
        // still receives parentPath as given.
        var full = RemotePath.Combine(RemotePath.Normalize(parentPath), child.Name);
        var physical = await Physical(full, ct).ConfigureAwait(false);
        if (!physical.Safe) return physical;
        var kind = await _linkGuard.CheckAsync(parentPath, full, ct).ConfigureAwait(false);
        return kind.Safe ? WalkCheck.Ok : new WalkCheck(false, kind.Reason);
    }

    /// <summary>
    /// Turns the (ok, why) result of PhysicalPath.VerifyAsync into a WalkCheck, keeping why as the
    /// reason.
    /// </summary>
    private async System.Threading.Tasks.Task<WalkCheck> Physical(string path, System.Threading.CancellationToken ct)
    {
        var (ok, why) = await PhysicalPath.VerifyAsync(_client, path, ct).ConfigureAwait(false);
        return ok ? WalkCheck.Ok : new WalkCheck(false, why);
    }
}
