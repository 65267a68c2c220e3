namespace ObnoTra.Services.Remote;

/// <summary>
/// Decides whether a remote directory is trustworthy as an ancestor of a
/// transfer target.
/// <para>
/// This walks the remote, component by component from an anchor. A
/// <i>missing</i> component means nothing has been written yet, so nothing
/// exists to escape through, and the answer is safe. A link or a
/// non-directory where a directory must be is a denial; where the client can
/// report real paths, a segment whose canonical directory differs from the
/// expected one is denied as well. A failed listing or an unverifiable real
/// path is reported as unknown.
/// </para>
/// </summary>
public sealed class AncestorGuard {
    private readonly IRemoteClient _c;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<RemoteEntry>>> _list;
    private readonly List<string> _anchors;
    // One real-path identity per anchor.
    private readonly Dictionary<string, string?> _realAnchor = new(StringComparer.Ordinal);
    // Positive results only: a directory that stops existing mid-run must be
    // re-checkable, never pinned.
    private readonly HashSet<string> _ok = new(StringComparer.Ordinal);

    /// <summary>
    /// A guard over the supplied anchors; "/" is always added. The deepest
    /// anchor that contains a directory is where its walk starts, and every
    /// segment below it is listed relative to where the walk currently stands.
    /// </summary>
    public AncestorGuard(IRemoteClient client, IEnumerable<string> anchors,
            Func<string, CancellationToken, Task<IReadOnlyList<RemoteEntry>>>? lister = null) {
        _c = client;
        // Without an explicit lister the walk routes through ListAsync.
        _list = lister ?? ((p, ct) => client.ListAsync(p, ct));
        // Longest first makes First in CheckDirAsync pick the deepest containing anchor. "/" is
        // shortest, so it sorts last and is the fallback that always matches.
        _anchors = anchors.Select(RemotePath.Normalize).Append("/").Distinct(StringComparer.Ordinal)
                          .OrderByDescending(a => a.Length).ToList();
    }

    /// <summary>Segment is <c>anchor</c> itself or strictly inside it. Prefix
    /// alone is not containment: <c>/untrustedstuff</c> is NOT under
    /// <c>/untrusted</c>.</summary>
    private static bool IsSelfOrUnder(string path, string root) =>
        root == "/" || path == root || path.StartsWith(root + "/", StringComparison.Ordinal);

    public async Task<AncestorCheck> CheckDirAsync(string dir, CancellationToken ct) {
        string target = RemotePath.Normalize(dir);
        // A hit skips all listing and probing; only fully verified directories are stored.
        if (_ok.Contains(target))
            return AncestorCheck.Ok;
        // The deepest anchor that contains the target; "/" always does.
        string anchor = _anchors.First(a => IsSelfOrUnder(target, a));
        IPhysicalPathProbe? probe = RemoteRead.Unwrap(_c) as IPhysicalPathProbe;
        // "/" is the server's canonical root, so the root anchor needs no probe.
        string? realCur = "/";
        // The walk is only meaningful when the anchor's canonical identity is
        // known.
        if (anchor != "/" && probe != null) {
            // A null identity is stored here but removed just below, so only resolved identities
            // stay cached.
            if (!_realAnchor.TryGetValue(anchor, out realCur)) {
                try { realCur = await probe.RealDirectoryPathAsync(anchor, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { realCur = null; }
                if (realCur != null) realCur = RemotePath.Normalize(realCur);
                _realAnchor[anchor] = realCur;
            }
            if (realCur == null) {
                _realAnchor.Remove(anchor); // transient: re-check on the next call
                return AncestorCheck.Unknown(string.Format(L10n.T("kök klasörün ({0}) gerçek yolu doğrulanamadı"), anchor));
            }
        }
        // The listing path from the anchor (empty when already there).
        string rel = anchor == "/" ? target.TrimStart('/')
            : target.Length > anchor.Length ? target.Substring(anchor.Length + 1) : "";
        string cur = anchor;
        // realNext is the expected canonical path: the anchor's real path plus the segments walked
        // so far. With anchor /data resolving to /srv/data, segment /data/a must canonicalise to
        // /srv/data/a.
        string realNext = realCur ?? "/";
        var segs = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < segs.Length; i++) {
            string seg = segs[i];
            string next = RemotePath.Combine(cur, seg);
            string nextReal = RemotePath.Combine(realNext, seg);
            // A verified segment is not listed again, but realNext still advances so deeper
            // comparisons use the right expected path.
            if (_ok.Contains(next)) { cur = next; realNext = nextReal; continue; }
            IReadOnlyList<RemoteEntry> entries;
            // The parent is listed to find the segment's entry; the segment itself is not listed.
            try { entries = await _list(cur, ct).ConfigureAwait(false); }
            // Never let a connection secret ride along in the reason (it is logged).
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) {
                return AncestorCheck.Unknown(string.Format(L10n.T("{0} listelenemedi: {1}"),
                    cur, SessionSecretMask.MaskAll(ex.Message)));
            }
            // An exact-case name wins over a case-insensitive one, so a case-insensitive server
            // still finds the entry while an exact match is preferred when both exist.
            RemoteEntry? e = entries.FirstOrDefault(x => string.Equals(x.Name, seg, StringComparison.Ordinal))
                ?? entries.FirstOrDefault(x => string.Equals(x.Name, seg, StringComparison.OrdinalIgnoreCase));
            if (e == null)
                // Not reported now: nothing exists to escape through. Deeper
                // segments need nothing more — a tree below a missing directory
                // is empty by construction.
                return AncestorCheck.Ok;
            // The link test comes before the directory test, so a link to a directory is denied
            // rather than walked through.
            if (e.IsLink)
                return AncestorCheck.Denied(string.Format(L10n.T("{0}: sunucu bağlantı bildiriyor"), next));
            if (!e.IsDirectory)
                return AncestorCheck.Denied(string.Format(L10n.T("{0}: klasör değil"), next));
            // A server that ignores links would serve a symlink's target as this
            // segment's own listing, so check where this segment really
            // canonicalises to.
            if (probe != null) {
                string? real;
                try { real = await probe.RealDirectoryPathAsync(next, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return AncestorCheck.Unknown(string.Format(L10n.T("{0}: gerçek yol doğrulanamadı ({1})"), next, SessionSecretMask.MaskAll(ex.Message))); }
                if (real == null)
                    return AncestorCheck.Unknown(string.Format(L10n.T("{0}: gerçek yol doğrulanamadı"), next));
                // Ordinal comparison of normalised paths; any difference, including case, is a
                // denial.
                if (!string.Equals(RemotePath.Normalize(real), nextReal, StringComparison.Ordinal))
                    return AncestorCheck.Denied(string.Format(L10n.T("{0}: klasör gibi listeleniyor ama başka bir yere ({1}) açılıyor (sembolik bağlantı?)"), next, RemotePath.Normalize(real)));
            }
            // Reached only after every check for this segment passed, including the real-path
            // check when a probe exists.
            _ok.Add(next);
            cur = next;
            realNext = nextReal;
        }
        return AncestorCheck.Ok;
    }

    /// <summary>The parent of a file is checked like any directory.</summary>
    public Task<AncestorCheck> CheckParentAsync(string path, CancellationToken ct) =>
        CheckDirAsync(RemotePath.Parent(RemotePath.Normalize(path)), ct);
}

/// <summary>
/// Safe with an empty reason is Ok. Not safe and not transient is a denial, while not safe and
/// transient means the check could not decide.
/// </summary>
public readonly record struct AncestorCheck(bool Safe, bool Transient, string Reason) {
    public static readonly AncestorCheck Ok = new(true, false, "");
    /// <summary>Remote facts establish denial.</summary>
    public static AncestorCheck Denied(string reason) => new(false, false, reason);
    /// <summary>The check itself failed (listing or real-path error): not proof
    /// of anything, so the caller must treat the answer as unknown rather than
    /// as "escaped".</summary>
    public static AncestorCheck Unknown(string reason) => new(false, true, reason);
    public string Describe(string path) => new WalkCheck(false, Reason).Describe(path);
}
