/*
 * Runs a destructive remote command only after a caller-supplied check has passed and the
 * connection is shown to be the same one the check ran on. A FenceToken captures three values: the
 * ConnectionFence generation, the connect epoch of the innermost client, and a per-connection
 * instance id. RunAsync waits for the fence, takes the token, runs verify, compares a fresh
 * snapshot with the token, and only then hands op to ConnectionFence.WriteAsync. WalkChainAsync
 * and LinkChainAsync are chain checks that return null when every parent folder of the targets
 * passes, or a localized refusal text.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using FluentFTP.Exceptions;

namespace ObnoTra.Services.Remote;

/// <summary>Zincir doğrulamasının yıkıcı komutu reddettiğini bildiren hata.</summary>
public sealed class RemoteChainRejectedException : UnauthorizedAccessException
{
    public RemoteChainRejectedException(string message) : base(message) { }
}

/// <summary>
/// Record-struct equality compares all three fields, so a change in any of them makes Same fail.
/// </summary>
public readonly record struct FenceToken(long Generation, long Epoch, long Instance);

public static class FencedWrite
{
    /// <summary>
    /// Keyed weakly by the connection object, so an id lives exactly as long as that object; a
    /// replacement object gets a new number.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> Ids = new();
    /// <summary>
    /// Bumped with Interlocked so ids stay unique across threads; the first id handed out is 1.
    /// </summary>
    static long _nextId;

    /// <summary>
    /// Yields 0 when the innermost client does not implement IReconnectHint, so such clients never
    /// differ by epoch.
    /// </summary>
    static long Epoch(IRemoteClient c) => RemoteClientChain.Unwrap(c) is IReconnectHint h ? h.ConnectEpoch : 0;

    static long InstanceId(IRemoteClient c)
    {
        // The fence owner is preferred over the unwrapped client, so wrappers that share one owner
        // get the same id.
        var inner = ConnectionFence.Owner(c) ?? RemoteClientChain.Unwrap(c);
        // The factory runs only for an object with no entry yet, so repeated snapshots of the same
        // object return the same id.
        return (long)Ids.GetValue(inner, static _ => Interlocked.Increment(ref _nextId));
    }

    public static FenceToken Snapshot(IRemoteClient c) => new(ConnectionFence.Generation(c), Epoch(c), InstanceId(c));

    /// <summary>
    /// A disconnected client never counts as the same, even when its three values still match the
    /// token.
    /// </summary>
    public static bool Same(IRemoteClient c, FenceToken t) => c.IsConnected && Snapshot(c) == t;

    public static async Task RunAsync(IRemoteClient c, Func<IRemoteClient, CancellationToken, Task<string?>> verify,
        Func<IRemoteClient, CancellationToken, Task> op, CancellationToken ct)
    {
        // The token uses the generation returned by ReadyAsync rather than a fresh read, so a
        // generation change after this point makes Same fail.
        var gen = await ConnectionFence.ReadyAsync(c, ct).ConfigureAwait(false);
        var tok = new FenceToken(gen, Epoch(c), InstanceId(c));
        // verify returns null to allow the command; any text is the refusal reason and becomes the
        // exception message.
        var bad = await verify(c, ct).ConfigureAwait(false);
        if (bad != null)
            throw new RemoteChainRejectedException(bad);
        // Re-checked after verify because verify makes network round trips, and a reconnect during
        // them would leave its result describing another session.
        if (!Same(c, tok))
            throw new ConnectionChangedException(L10n.T("Bağlantı doğrulama sırasında yenilendi; yıkıcı komut gönderilmedi."));
        // The generation captured before verification is passed to WriteAsync together with op.
        await ConnectionFence.WriteAsync(c, gen, op, ct).ConfigureAwait(false);
    }

    /// <summary>Her hedefin üst yol parçalarını LIST ile çözer; her parçanın gerçek klasör olduğunu ve korumadan
    /// geçtiğini, hedefin köke girdiğini doğrular. newTail verilirse yokluğu kanıtlanan parçanın altı yeni yapı sayılır.</summary>
    public static async Task<string?> WalkChainAsync(IRemoteClient c, string root, IReadOnlyList<string> targets,
        CancellationToken ct, System.Runtime.CompilerServices.StrongBox<bool>? newTail = null)
    {
        // newTail is cleared first, so a true value left over from an earlier call is never
        // reported.
        var otPath = RemotePath.Normalize(root);
        if (newTail != null) newTail.Value = false;
        // The guard gets its own listing delegate on the same client, so it can list folders while
        // it judges entries.
        var guard = new WalkGuard(c, (p, t) => RemoteClientChain.ListAllAsync(c, p, t));
        // Shared across all targets: for /a/b/x and /a/b/y the second target reuses /a and /a/b
        // without listing them again.
        var done = new HashSet<string>(StringComparer.Ordinal);   // doğrulanmış parçalar tekrar listelenmez
        foreach (var raw in targets)
        {
            var t = RemotePath.Normalize(raw);
            // With root /a, the paths /a and /a/b pass, but /ab fails because the prefix must end
            // in a slash; root / accepts every path.
            if (otPath != "/" && t != otPath && !t.StartsWith(otPath + "/", StringComparison.Ordinal))
                return string.Format(L10n.T("{0}: işlem kökünün ({1}) dışında; yapılmadı"), t, otPath);
            string? cur = "/";
            // Only the parents are walked; for /a/b/f the segments are a and b, and f itself is
            // never checked.
            var parts = RemotePath.Parent(t).Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var seg = parts[i];
                // cur becomes null once a missing folder has been proven absent; every segment
                // below it is new and is skipped.
                if (cur == null) break;   // yeni parçanın altı
                var next = RemotePath.Combine(cur, seg);
                if (done.Contains(next)) { cur = next; continue; }
                // Each parent is listed and matched by exact ordinal name before any
                // Unicode-equivalent match is tried.
                var list = await RemoteClientChain.ListAllAsync(c, cur, ct).ConfigureAwait(false);
                var real = list.FirstOrDefault(x => string.Equals(x.Name, seg, StringComparison.Ordinal));
                if (real == null)
                {
                    // Tam adla eşleşmedi: Unicode eşdeğerli aynı klasör olabilir (NFC ≠ NFD; normalize değişmez).
                    var (found, bad) = await EquivalentDirAsync(c, list, cur, seg,
                        async (p, d) => { var v = await guard.CheckAsync(cur!, d, ct).ConfigureAwait(false); return v.Safe ? null : v.Describe(p); }, ct).ConfigureAwait(false);
                    if (found)
                    {
                        if (bad != null) return bad;
                        // The requested spelling is recorded and followed, not the server's
                        // spelling, so later targets with the same prefix hit the cache.
                        done.Add(next);
                        cur = next;
                        continue;
                    }
                    if (newTail != null)
                    {
                        var pr = await RemoteExistence.PresenceAsync(c, next, ct).ConfigureAwait(false);
                        // Only a proven absence makes the rest new structure; cur is set to null,
                        // and the next loop pass stops at the check above.
                        if (pr.State == PresenceState.Absent) { newTail.Value = true; cur = null; continue; }
                        // Unknown presence is a refusal; a folder that exists but is not listed
                        // falls through to the message below.
                        if (pr.State == PresenceState.Unknown)
                            return string.Format(L10n.T("{0}: klasörün yokluğu kanıtlanamadı ({1}); yazılmadı"), next, pr.Why);
                    }
                    // Without newTail any missing parent is a refusal.
                    return string.Format(L10n.T("{0}: üst klasör artık listede yok; yapılmadı"), next);
                }
                // An exact-name match is still refused if it is a link or not a directory.
                if (real.IsLink || !real.IsDirectory)
                    return string.Format(L10n.T("{0}: bağlantı ya da klasör değil; yapılmadı"), next);
                var verdict = await guard.CheckAsync(cur, real, ct).ConfigureAwait(false);
                if (!verdict.Safe) return verdict.Describe(next);
                done.Add(next);
                cur = next;
            }
            // Son eleman doğrulanmaz.
        }
        // null means every target stayed inside the root and every walked parent passed.
        return null;
    }

    /// <summary>Tek hedef için: kökten hedefin üstüne kadar her parçanın gerçek klasör olduğunu ve
    /// bağlantı korumasından geçtiğini doğrular.</summary>
    public static async Task<string?> LinkChainAsync(IRemoteClient c, string root, string target, CancellationToken ct,
        System.Runtime.CompilerServices.StrongBox<bool>? newTail = null, bool checkRoot = true)
    {
        var r = RemotePath.Normalize(root);
        var n = RemotePath.Normalize(target);
        if (newTail != null) newTail.Value = false;
        // Unlike WalkChainAsync, a target equal to the root is refused here, because it must start
        // with the root plus a slash.
        if (r != "/" && !n.StartsWith(r + "/", StringComparison.Ordinal))
            return string.Format(L10n.T("{0}: işlem kökünün ({1}) dışında; yapılmadı"), n, r);
        var guard = new RemoteLinkGuard(c);
        // The root itself is judged by the guard only when checkRoot is set and the root is not /.
        if (checkRoot && r != "/")
        {
            var v = await guard.CheckRootAsync(r, ct).ConfigureAwait(false);
            if (!v.Safe) return v.Describe(r);
        }
        string cur = r;
        // Keeps only the part of the target's parent below the root: root /a with target /a/b/c/f
        // gives b/c, root / with /x/f gives x, and a target directly under the root gives an empty
        // string and no loop.
        var rest = RemotePath.Parent(n).Length > r.Length ? RemotePath.Parent(n).Substring(r == "/" ? 1 : r.Length + 1) : "";
        var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            var seg = parts[i];
            var next = RemotePath.Combine(cur, seg);
            IReadOnlyList<RemoteEntry>? list;
            try
            {
                list = await RemoteClientChain.ListAllAsync(c, cur, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException && newTail != null && !checkRoot && cur == r && r != "/")
            {
                // Kök listelenemedi: yokluğu kanıtlanırsa altı yeni yapı sayılır.
                var rp = await RemoteExistence.PresenceAsync(c, r, ct).ConfigureAwait(false);
                if (rp.State == PresenceState.Absent)
                {
                    newTail.Value = true;
                    break;
                }
                if (rp.State == PresenceState.Unknown)
                    return string.Format(L10n.T("{0}: klasörün yokluğu kanıtlanamadı ({1}); yazılmadı"), r, rp.Why);
                // A root that is proven present but cannot be listed rethrows the original listing
                // error.
                throw;
            }
            var real = list.FirstOrDefault(x => string.Equals(x.Name, seg, StringComparison.Ordinal));
            if (real == null)
            {
                // Unicode eşdeğerliği: sunucu adı başka bir biçimde (NFD) sunuyorsa LIST ile tam eşleşmez.
                var (done, bad) = await EquivalentDirAsync(c, list, cur, seg,
                    async (p, _) => { var v = await guard.CheckAsync(cur, p, ct).ConfigureAwait(false); return v.Safe ? null : v.Describe(p); }, ct).ConfigureAwait(false);
                if (done)
                {
                    if (bad != null) return bad;
                    // Continues under the requested spelling, not the server's name.
                    cur = next;
                    continue;
                }
            }
            // Reached only when neither an exact nor an equivalent match exists.
            if (real == null && newTail != null)
            {
                var pr = await RemoteExistence.PresenceAsync(c, next, ct).ConfigureAwait(false);
                if (pr.State == PresenceState.Absent)
                {
                    newTail.Value = true;
                    break;                      // aşağısı yeni yapı
                }
                if (pr.State == PresenceState.Unknown)
                    return string.Format(L10n.T("{0}: klasörün yokluğu kanıtlanamadı ({1}); yazılmadı"), next, pr.Why);
            }
            if (real == null)
                return string.Format(L10n.T("{0}: üst klasör artık listede yok; yapılmadı"), next);
            if (real.IsLink || !real.IsDirectory)
                return string.Format(L10n.T("{0}: bağlantı ya da klasör değil; yapılmadı"), next);
            // Judged by the requested child path under cur, after the type check above.
            var verdict = await guard.CheckAsync(cur, next, ct).ConfigureAwait(false);
            if (!verdict.Safe) return verdict.Describe(next);
            cur = next;
            list = null;
        }
        return null;
    }

    /// <summary>
    /// Done false means no folded match, so the caller continues its own handling; Done true with
    /// Bad null means an equivalent folder was accepted.
    /// </summary>
    static async Task<(bool Done, string? Bad)> EquivalentDirAsync(IRemoteClient c,
        IReadOnlyList<RemoteEntry> list, string cur, string seg, Func<string, RemoteEntry, Task<string?>> check, CancellationToken ct)
    {
        var key = RemoteExistence.FoldName(seg);
        // Dot entries are excluded, and every remaining name is compared after
        // RemoteExistence.FoldName.
        var hits = list.Where(x => x.Name is not ("." or "..") && RemoteExistence.FoldName(x.Name) == key).ToList();
        if (hits.Count == 0) return (false, null);
        var alias = RemotePath.Combine(cur, seg);
        // Two server names that fold to the same key make the target ambiguous, so the call is
        // refused rather than picking one.
        if (hits.Count > 1)   // aynı kökte iki farklı ad aynı forma iniyordu; hangisine yazılacağı belirsiz
            return (true, string.Format(L10n.T("{0}: sunucuda yalnız harf/Unicode farkıyla eşleşen birden çok klasör var ({1}); hangisine yazılacağı belirsiz, yazılmadı"), alias, string.Join(", ", hits.Select(x => x.Name))));
        var e = hits[0];
        var real = RemotePath.Combine(cur, e.Name);
        if (e.IsLink || !e.IsDirectory)
            return (true, string.Format(L10n.T("{0}: bağlantı ya da klasör değil; yapılmadı"), real));
        // The caller's guard runs on the server's real spelling before the path probe.
        var verdict = await check(real, e).ConfigureAwait(false);
        if (verdict != null) return (true, verdict);
        // Ad eşdeğerliği yetmez; sunucunun bu yolu gerçekten o klasöre çözdüğü yoklanır.
        var real2 = await ResolvesToAsync(c, cur, alias, real, ct).ConfigureAwait(false);
        return real2 == null ? (true, null)
            : (true, string.Format(L10n.T("{0}: sunucuda yalnız harf/Unicode farkıyla eşleşen '{1}' klasörü var ama sunucunun bu yolu ona çözdüğü kanıtlanamadı ({2}); yazılmadı — yerel klasör adını sunucudakiyle aynı yapın"), alias, e.Name, real2));
    }

    /// <summary>
    /// Returns null when the server is shown to resolve alias to real; otherwise it returns a short
    /// reason used inside the refusal text.
    /// </summary>
    static async Task<string?> ResolvesToAsync(IRemoteClient c, string cur, string alias, string real, CancellationToken ct)
    {
        var dp = RemoteClientChain.Unwrap(c) as IDirProbe;
        // Without an IDirProbe on the innermost client nothing can be proven, so the reason is
        // returned directly.
        if (dp == null) return L10n.T("bu protokolde yol yoklaması yok");
        DirProbe ov, rv, pv;
        try
        {
            ov = await ProbeDirAsync(c, alias, want: true, ct).ConfigureAwait(false);
            // The alias is probed first, and if its facts report a link the other two probes are
            // skipped.
            if (ov.FactsSayLink) return L10n.T("sunucu öznitelikleri bağlantı bildiriyor");
            rv = await ProbeDirAsync(c, real, want: false, ct).ConfigureAwait(false);
            pv = await ProbeDirAsync(c, cur, want: false, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return SessionSecretMask.MaskAll(e.Message); }
        var a = Canon(ov.RealPath); var b = Canon(rv.RealPath); var p = Canon(pv.RealPath);
        if (a == null || b == null || p == null) return L10n.T("sunucunun bildirdiği yol geçersiz");
        if (a == b) return null;   // iki ad aynı gerçek yola çözülüyor
        // Otherwise both may still be accepted when each resolves to its own name directly under
        // the parent's real path, e.g. parent /srv/x giving /srv/x/alias-name and
        // /srv/x/real-name.
        if (a == RemotePath.Combine(p, RemotePath.Name(alias)) && b == RemotePath.Combine(p, RemotePath.Name(real)))
        {
            var strict = dp.AlwaysStrict || App.Settings.LinkGuardStrict;
            // In strict mode this case is accepted only when both probes report physical paths.
            if (!strict || ov.PathIsPhysical && rv.PathIsPhysical) return null;
        }
        // The refusal reason carries the alias's resolved path.
        return string.Format(L10n.T("gerçek yolu {0}"), a);
    }

    static Task<DirProbe> ProbeDirAsync(IRemoteClient c, string path, bool want, CancellationToken ct)
    {
        // When a reconnecting wrapper is in the chain, the probe runs through ReadInnerAsync on
        // its current inner client; the cast assumes IDirProbe, which ResolvesToAsync has already
        // checked.
        var rec = RemoteClientChain.FirstReconnecting(c);
        return rec == null ? ((IDirProbe)RemoteClientChain.Unwrap(c)).ProbeDirAsync(path, want, ct)
            : rec.ReadInnerAsync((inner, t) => ((IDirProbe)RemoteClientChain.Unwrap(inner)).ProbeDirAsync(path, want, t), ct);
    }

    /// <summary>
    /// Accepts only absolute paths no longer than RemoteParent.MaxPathLength and free of control
    /// characters and DEL, then normalizes them; "srv/x", an empty string or null gives null.
    /// </summary>
    static string? Canon(string? r) => !string.IsNullOrEmpty(r) && r.StartsWith('/') &&
        r.Length <= RemoteParent.MaxPathLength && !r.Any(ch => ch < ' ' || ch == 127) ? RemotePath.Normalize(r) : null;
}
