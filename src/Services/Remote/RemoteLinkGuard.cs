/*
 * Decides whether a remote folder is a link. It compares the real path the server reports for the
 * child with the parent's real path joined to the child's name. Parent real paths are cached per
 * guard instance, and the cache is cleared whenever the chain's reconnecting client reports a new
 * reconnect count. Probes run through ReadInnerAsync when a reconnecting client exists, so they
 * always reach the live inner session. Strict mode turns undecidable cases into Unverified instead
 * of Real. LinkCheck carries the verdict and reason and formats the skip and mirror-root messages.
 */
namespace ObnoTra.Services.Remote;

/// Uzak dizin yoklamasının sonucu: sunucunun bildirdiği gerçek yol, yolun fiziksel olup
/// olmadığı ve özniteliklerin bağlantı bildirip bildirmediği.
public sealed record DirProbe(string? RealPath, bool PathIsPhysical, bool FactsSayLink);

/// <summary>
/// Both Linked and Unverified make Safe false, so callers treat "could not prove" like "is a link".
/// </summary>
public readonly record struct LinkCheck(LinkVerdict Verdict, string Reason)
{
    public bool Safe => Verdict == LinkVerdict.Real;

    /// Ayna eşitlemesinde seçilen kök için mesaj: ayna silmesinin neden engellendiğini açıklar.
    public string DescribeSyncRoot(string path)
        => Verdict == LinkVerdict.Linked
            ? string.Format(L10n.T("{0}: seçilen kök bir bağlantı (symlink/junction) ({1}) — ayna silmesi engellendi; aktarım (kopyalama) sürüyor."), path, Reason)
            : string.Format(L10n.T("{0}: seçilen kökün bağlantı olmadığı doğrulanamadı ({1}) — ayna silmesi engellendi; aktarım (kopyalama) sürüyor."), path, Reason);

    /// Klasör atlandığında gösterilen mesaj.
    public string Describe(string path)
        => Verdict == LinkVerdict.Linked
            ? string.Format(L10n.T("{0}: bağlantı (symlink/junction) klasörü — içine inilmedi, atlandı ({1})."), path, Reason)
            : string.Format(L10n.T("{0}: bağlantı olmadığı doğrulanamadı — işlem bu klasörde uygulanmadı ({1})."), path, Reason);
}

public sealed class RemoteLinkGuard
{
    private readonly ReconnectingClient? _rc;
    private readonly IDirProbe? _probe;
    /// <summary>
    /// Holds the reconnect count under which the entries in _real were gathered.
    /// </summary>
    private int _reconnects;
    /// <summary>
    /// Null means the app setting is read again on every check.
    /// </summary>
    private readonly bool? _strict;
    /// <summary>
    /// Maps a normalized path to its canonical real path.
    /// </summary>
    private readonly Dictionary<string, string> _real = new(StringComparer.Ordinal);

    public RemoteLinkGuard(IRemoteClient client, bool? strict = null)
    {
        _strict = strict;
        _rc = RemoteClientChain.FirstReconnecting(client);
        _probe = RemoteClientChain.Unwrap(client) as IDirProbe;
        _reconnects = _rc?.ReconnectCount ?? 0;
    }

    /// Üst klasörün listesinde bu ad bağlantı olarak görünüyor mu?
    /// Listeleme başarısızsa false döner.
    public static async Task<bool> ListedAsLinkAsync(IRemoteClient client, string path, CancellationToken ct)
    {
        var norm = RemotePath.Normalize(path);
        // The root has no parent listing to look in.
        if (norm == "/") return false;
        var name = RemotePath.Name(norm);
        IReadOnlyList<RemoteEntry> items;
        // A listing failure counts as "not listed as a link"; only cancellation propagates.
        try { items = await client.ListAsync(RemotePath.Parent(norm), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return false; }
        return items.Any(e => e.IsLink && MirrorPlan.Equivalent.Equals(e.Name, name));
    }

    /// İstemci dizin yoklamasını destekliyorsa koruma devrededir.
    public bool Active => _probe is not null;

    /// Klasörün güvenli olduğu doğrulanamadıysa true.
    public async Task<bool> IsLinkedDirAsync(string parentPath, string childPath, CancellationToken ct)
        => (await CheckAsync(parentPath, childPath, ct).ConfigureAwait(false)).Safe == false;

    /// Seçilen kök için bağlantı denetimi; üst klasörüne göre yapılır, "/" her zaman güvenlidir.
    public Task<LinkCheck> CheckRootAsync(string path, CancellationToken ct)
    {
        var p = RemotePath.Normalize(path);
        return p == "/" ? Task.FromResult(new LinkCheck(LinkVerdict.Real, "")) : CheckAsync(RemotePath.Parent(p), p, ct);
    }

    /// Alt klasörün gerçek yolunu üst klasörün gerçek yoluyla karşılaştırarak bağlantı olup olmadığını denetle.
    public async Task<LinkCheck> CheckAsync(string parentPath, string childPath, CancellationToken ct)
    {
        // Without probe support every folder passes, which is why Active reports false.
        if (_probe is null) return new LinkCheck(LinkVerdict.Real, "");
        var child = RemotePath.Normalize(childPath);
        var parent = RemotePath.Normalize(parentPath);
        // A probe that is always strict overrides both the constructor argument and the setting.
        var strict = _probe.AlwaysStrict ? true : (_strict ?? App.Settings.LinkGuardStrict);
        // Yoklamalar sırasında oturum yeniden bağlanırsa sonuçlar karşılaştırılmaz:
        // bir kez daha denenir, yine yeniden bağlanırsa yanıt Unverified olur.
        DirProbe? cp = null;
        string? parentReal = null;
        Exception? err = null;
        // The loop runs at most twice. It leaves the first time only if no reconnect happened
        // during its probes.
        for (var retry = 0; ; retry++)
        {
            // Syncing first keeps parent paths cached under an older session from being mixed with
            // fresh child results.
            SyncGeneration();
            var gen = Generation;
            cp = null; parentReal = null; err = null;
            // Only the child probe asks for attributes (facts true); the parent probe needs just
            // the real path.
            try { cp = await ProbeAsync(child, true, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { err = e; }
            // An attribute-reported link is final even if the session reconnected meanwhile.
            if (cp is not null && cp.FactsSayLink)
                return new LinkCheck(LinkVerdict.Linked, L10n.T("sunucu öznitelikleri bağlantı bildiriyor"));

            // The parent is probed only when the child probe succeeded.
            if (err is null)
            {
                try { parentReal = await RealAsync(parent, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { err = e; }
            }

            // If the generation is unchanged, both results come from one session and can be
            // compared.
            if (Generation == gen) break;
            if (retry >= 1)
                return new LinkCheck(LinkVerdict.Unverified, L10n.T("oturum yoklama sırasında iki kez yeniden bağlandı (bağlantı tespiti değil; yeniden deneyin)"));
        }
        // A failed or empty child probe is Unverified in strict mode and Real otherwise.
        if (err is not null || cp is null)
            return strict ? new LinkCheck(LinkVerdict.Unverified, Friendly(err) + Advice(strict)) : new LinkCheck(LinkVerdict.Real, "");

        var childReal = Canon(cp.RealPath);
        if (childReal is null || parentReal is null)
            return strict ? new LinkCheck(LinkVerdict.Unverified, L10n.T("sunucunun bildirdiği yol geçersiz") + Advice(strict)) : new LinkCheck(LinkVerdict.Real, "");
        var expected = RemotePath.Normalize(RemotePath.Combine(parentReal, RemotePath.Name(child)));
        if (!string.Equals(childReal, expected, StringComparison.Ordinal))
            return new LinkCheck(LinkVerdict.Linked, string.Format(L10n.T("gerçek yolu {0}"), childReal));

        // The verified child path is cached, so it can serve as a parent real path when descending
        // further.
        _real[child] = childReal;
        // Matching paths still prove nothing in strict mode when the server does not report
        // physical paths.
        if (cp.PathIsPhysical || !strict) return new LinkCheck(LinkVerdict.Real, "");
        return new LinkCheck(LinkVerdict.Unverified,
            L10n.T("bu FTP sunucusu fiziksel yol bildirmiyor; katı kipte bağlantı olmadığı kanıtlanamıyor") + Advice(strict));
    }

    /// <summary>
    /// For probes that are not always strict, the advice points to the setting or to SFTP. For
    /// always-strict probes it suggests reconnecting and checking REALPATH support.
    /// </summary>
    private string Advice(bool strict)
    {
        var p = _probe;
        if (p is null || !p.AlwaysStrict)
            return strict ? " — " + L10n.T("Seçenekler → Güvenlik → Uzak bağlantı koruması 'Standart' yapılarak ya da SFTP ile bağlanılarak uygulanabilir") : "";
        return " — " + L10n.T("yeniden bağlanıp tekrar deneyin; sürerse sunucu yöneticisinden REALPATH desteğini doğrulamasını isteyin");
    }

    /// <summary>
    /// Exception text passes through SessionSecretMask.MaskAll before it reaches the message.
    /// </summary>
    private static string Friendly(Exception? ex) => ex is null ? L10n.T("yanıt yok")
        : ex is NotSupportedException ? L10n.T("SSH kitaplığı beklenen doğrulama işlevini sunmuyor (obnoTra güncellemesi gerekir)")
        : SessionSecretMask.MaskAll(ex.Message);

    /// <summary>
    /// This is 0 when there is no reconnecting client, so the retry loop always breaks on its first
    /// pass.
    /// </summary>
    private int Generation => _rc?.ReconnectCount ?? 0;

    /// Oturum yeniden bağlandıysa gerçek yol önbelleğini temizle.
    private void SyncGeneration()
    {
        if (Generation != _reconnects) { _real.Clear(); _reconnects = Generation; }
    }

    private async Task<string?> RealAsync(string path, CancellationToken ct)
    {
        // A cache hit skips the server round trip entirely.
        if (_real.TryGetValue(path, out var r)) return r;
        var p = Canon((await ProbeAsync(path, false, ct).ConfigureAwait(false)).RealPath);
        if (p is not null) _real[path] = p;
        return p;
    }

    /// <summary>
    /// The lambda casts the current inner client to IDirProbe, so it depends on the inner client
    /// still implementing it after a reconnect.
    /// </summary>
    private Task<DirProbe> ProbeAsync(string path, bool facts, CancellationToken ct)
        => _rc is not null
            ? _rc.ReadInnerAsync((inner, c) => ((IDirProbe)Unwrap(inner)!).ProbeDirAsync(path, facts, c), ct)
            : _probe!.ProbeDirAsync(path, facts, ct);

    private static IRemoteClient Unwrap(IRemoteClient c) => RemoteClientChain.Unwrap(c);

    /// <summary>
    /// Returns null for empty, relative, over-long or control-character paths; otherwise it returns
    /// the normalized path.
    /// </summary>
    private static string? Canon(string? r)
    {
        if (string.IsNullOrEmpty(r) || !r.StartsWith('/') || r.Length > RemoteParent.MaxPathLength) return null;
        foreach (var ch in r)
            if (ch < ' ' || ch == 0x7F) return null;
        return RemotePath.Normalize(r);
    }
}
