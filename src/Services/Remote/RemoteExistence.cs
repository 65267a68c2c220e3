/*
 * Sorts a remote path into exists, absent or undetermined, and counts absence as proven only from
 * a listing of the parent folder. PresenceAsync is the entry point. It lists the parent, either
 * through a ListingCache or directly, and matches the name first exactly and then in folded form.
 * If neither match settles it, it calls ProvenAbsentAsync. That method hands off to
 * ProvenMissingAsync, which climbs past missing ancestors, when the unwrapped client offers hidden
 * listings. Otherwise it combines a ProbeAsync result with plain parent listings. ListingCache
 * shares per-directory listing tasks and drops them all when the connection fence token changes.
 */
using System.Text;
using System.Text.RegularExpressions;
using FluentFTP;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Uzak yol var/yok sınıflandırması — bilerek, tek noktada.
///
/// Yokluk yalnız üst klasörün listesiyle kanıtlanır. Üst klasör listelenemezse
/// ya da ad yalnız büyük-küçük harf/Unicode farkıyla eşleşirse sonuç
/// <b>Belirsiz</b> olur; belirsizlik hiçbir zaman "yok" diye okunmaz.
/// </summary>
public static class RemoteExistence
{
    /// <summary>İstemci gizli dosyaları da döndüren bir liste sunuyor mu?
    /// True ise yokluk, gizli-dosyalı liste kanıtıyla denetlenir.</summary>
    public static bool NeedsHiddenListing(IRemoteClient client) =>
        Unwrap(client) is IHiddenListing;

    /// <summary>Gizli-dosyalı liste. Destek yoksa ya da bağlantı hatası olursa null.</summary>
    public static async Task<IReadOnlyList<string>?> ListWithHiddenAsync(IRemoteClient client, string dir, CancellationToken ct)
    {
        // When the chain has a reconnecting client, the listing runs through ReadInnerAsync, so it
        // uses that client's current inner connection, which is unwrapped again inside the lambda.
        var inner = RemoteClientChain.FirstReconnecting(client);
        var inspector = Unwrap(client) as IHiddenListing;
        // Lack of support and a failed listing both give null, so callers see the same "no
        // evidence" result.
        if (inspector is null) return null;
        try { return inner is not null ? await inner.ReadInnerAsync(
            (i, t) => ((IHiddenListing)Unwrap(i)).ListNamesWithHiddenAsync(dir, t), ct).ConfigureAwait(false) : await inspector.ListNamesWithHiddenAsync(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>Hedef ve eksik ataları <see cref="PathState.Missing"/> ise yukarı
    /// doğru tırmanılır; üst klasörün gizli-dosyalı listesinde ad tam ya da
    /// katlanmış biçimde yoksa ve ham liste kanıtı bunu destekliyorsa true.
    /// Listelenebilen ama ham kanıtı olmayan bir üst klasörde sonuç
    /// <paramref name="requireRaw"/>'ın tersidir.</summary>
    public static async Task<bool> ProvenMissingAsync(
        string path, PathState? first,
        Func<string, CancellationToken, Task<PathState>> probe,
        Func<string, CancellationToken, Task<IReadOnlyList<string>?>> listHidden,
        CancellationToken ct, bool requireRaw = false)
    {
        // A relative path, a path with '.'/'..' or a backslash, or a path with a component that
        // cannot be found again in a listing is never proven missing.
        if (!IsPlainAbsolute(path) || !ListRepresentable(path)) return false;
        var d = RemotePath.Normalize(path);
        var ownState = first;
        // Reaching the root means no parent on the way could be listed, so the result is false.
        while (d != "/")
        {
            /* Her eksik atanın KENDİ liste kanıtı gerekir. */
            var state = ownState ?? await probe(d, ct).ConfigureAwait(false);
            // Exists, Unknown or Unsupported at any level ends the climb with false; only a
            // Missing probe lets the listing be checked.
            if (state != PathState.Missing) return false;
            var parent = RemotePath.Parent(d);
            // A null list means the parent could not be listed; the loop then moves up, and the
            // parent must itself probe as Missing.
            var parentHidden = await listHidden(parent, ct).ConfigureAwait(false);
            if (parentHidden is not null)
            {
                var name = RemotePath.Name(d);
                if (parentHidden.Contains(name, StringComparer.Ordinal)) return false;
                var folded = FoldName(name);
                // A name that differs only by case or Unicode form is ambiguous, so absence is not
                // proven.
                if (parentHidden.Any(n => FoldName(n) == folded)) return false;
                // With raw listing lines, absence also requires that the name appears in no raw
                // line and no second-source line.
                if (parentHidden is IRawListingEvidence ie)
                {
                    /* Yalnız "total N" satırından oluşan ham liste, boş olduğu
                       doğrulanmadıkça yokluk kanıtı sayılmaz. */
                    if (requireRaw && ie.RawLines.All(IsTotalLine) && !ie.VerifiedEmpty) return false;
                    /* Parça eşleşmeli listede boşluk içeren ad güvenle aranamaz. */
                    if (ie.SubstringMatch && name.Any(char.IsWhiteSpace)) return false;
                    // In substring mode any containing line blocks: for name "log", the line
                    // "catalog.txt" gives false. In the other mode RawLineNames needs a bounded
                    // token, so that line does not block.
                    return ie.SubstringMatch
                        ? !ie.RawLines.Concat(ie.SecondSource ?? Array.Empty<string>())
                            .Any(l => l.Contains(name, StringComparison.Ordinal) || FoldName(l).Contains(folded, StringComparison.Ordinal))
                        : !ie.RawLines.Concat(ie.SecondSource ?? Array.Empty<string>())
                            .Any(l => RawLineNames(l, name) || RawLineNames(FoldName(l), folded));
                }
                // A listable parent without raw evidence proves absence only when requireRaw is
                // false.
                return !requireRaw;
            }
            d = parent;
            ownState = null;
        }
        return false;
    }

    /// <summary>Ad satırda başında ve sonunda boşluk, ';' ya da (sonda) '/' ile
    /// sınırlanmış tam bir parça olarak geçiyor mu?</summary>
    internal static bool RawLineNames(string line, string name)
    {
        // An empty name would match at every position, so it is rejected.
        if (name.Length == 0) return false;
        // Each search restarts one character past the previous hit, so overlapping occurrences are
        // also tested.
        for (var at = line.IndexOf(name, StringComparison.Ordinal); at >= 0; at = line.IndexOf(name, at + 1, StringComparison.Ordinal))
        {
            var end = at + name.Length;
            bool start = at == 0 || char.IsWhiteSpace(line[at - 1]) || line[at - 1] == ';';
            // Example: in "-rw-r--r-- 1 u g 5 a.txt", "a.txt" has whitespace before it and the
            // line ends after it, so it matches; in "xa.txt" it does not. A trailing '/' bounds
            // the end, but a leading '/' does not bound the start.
            bool stop = end == line.Length || char.IsWhiteSpace(line[end]) || line[end] is '/' or ';';
            if (start && stop) return true;
        }
        return false;
    }

    /// <summary>Liste başlık/özeti (Unix "total N") kanıt değildir.</summary>
    static bool IsTotalLine(string l) => Regex.IsMatch(l, @"^\s*total\s+\d+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /* Baş/son boşluklu, denetim karakterli ya da '.' ile biten bileşenler
       listelerde güvenle geri bulunamaz; böyle yollar için yokluk kanıtlanmaz. */
    public static bool ListRepresentable(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries).All(c => c == c.Trim() && !c.Any(char.IsControl) && !c.EndsWith('.'));

    /* Unicode ad denkliği: NFC, büyük harf, İ/ı → I. Normalleştirme hata verirse
       ad olduğu gibi kullanılır. */
    public static string FoldName(string name)
    {
        string normal;
        // string.Normalize throws ArgumentException for invalid code points such as lone
        // surrogates.
        try { normal = name.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { normal = name; }
        // Example: "fiş" folds to "FIŞ" through the invariant upper-casing, and "FİŞ" folds to
        // "FIŞ" through the İ replacement, so the two compare equal.
        return normal.ToUpperInvariant().Replace('İ', 'I').Replace('ı', 'I');
    }

    /// <summary>
    /// Capability checks such as IHiddenListing and IPathExistence run against the unwrapped
    /// client.
    /// </summary>
    static IRemoteClient Unwrap(IRemoteClient c) => RemoteClientChain.Unwrap(c);

    /* Yolun yokluğu kanıtlanabiliyorsa true; kanıt yoksa false. */
    public static async Task<bool> ProvenAbsentAsync(
        IRemoteClient client, string path, CancellationToken ct,
        Func<string, CancellationToken, Task<IReadOnlyList<RemoteEntry>>>? list = null,
        Func<string, CancellationToken, Task<IReadOnlyList<string>?>>? listHidden = null)
    {
        if (!IsPlainAbsolute(path)) return false;
        var p = RemotePath.Normalize(path);
        // The root is never reported absent.
        if (p == "/") return false;

        // Clients with hidden listings take the stricter climb with requireRaw set, so a parent
        // list without raw lines is not enough.
        if (NeedsHiddenListing(client))
            return await ProvenMissingAsync(p, null,
                (d, t) => ProbeAsync(client, d, t),
                listHidden ?? ((d, t) => ListWithHiddenAsync(client, d, t)), ct, requireRaw: true).ConfigureAwait(false);

        var direct = await ProbeAsync(client, p, ct).ConfigureAwait(false);
        // Only a Missing or Unsupported probe lets the listing check go on.
        if (direct is PathState.Exists or PathState.Unknown) return false;

        // The loop moves up only while parent listings throw; the first listing that succeeds
        // decides the result.
        while (p != "/")
        {
            var parent = RemotePath.Parent(p);
            IReadOnlyList<RemoteEntry> children;
            try { children = await (list ?? client.ListAsync)(parent, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch
            {
                if (parent == "/") break;
                // The failed parent is treated as the next name to look up, in the grandparent's
                // listing.
                p = parent; continue;
            }
            var name = RemotePath.Name(p);
            // Only an exact ordinal match counts here; case-only variants do not block.
            if (children.Any(e => string.Equals(e.Name, name, StringComparison.Ordinal)))
                return false; /* ad gerçekten var */
            return direct is PathState.Missing or PathState.Unsupported;
        }

        return direct == PathState.Missing;
    }

    public static async Task<PresenceProbe> PresenceAsync(
        IRemoteClient c, string path, CancellationToken ct, ListingCache? cache = null)
    {
        // Without a cache the check runs once, with no fence comparison.
        if (cache is null) return await PresenceCoreAsync(c, path, ct, null).ConfigureAwait(false);
        /* Denetim sırasında bağlantı yenilenirse önbellek bayattır: temizlenip yeniden denenir. */
        for (var round = 0; round < 3; round++)
        {
            // Waits until the connection is ready, then records its generation token before
            // checking.
            await ConnectionFence.ReadyAsync(c, ct).ConfigureAwait(false);
            var token = FencedWrite.Snapshot(c);
            var probe = await PresenceCoreAsync(c, path, ct, cache).ConfigureAwait(false);
            // The result is kept only if the connection stayed the same throughout. Otherwise the
            // cache is cleared and the check retried, up to three rounds, before Unknown is
            // returned.
            if (FencedWrite.Same(c, token)) return probe;
            cache.Clear();
        }
        return new PresenceProbe(PresenceState.Unknown, null,
            L10n.T("Bağlantı son denetimden sonra yenilendi; işlem gönderilmedi, yeniden denetlenecek."));
    }

    static async Task<PresenceProbe> PresenceCoreAsync(IRemoteClient c, string path, CancellationToken ct, ListingCache? cache)
    {
        /* '.'/'..' bileşeni ya da ters bölü içeren yol için sonuç 'Bilinmiyor'. */
        if (!IsPlainAbsolute(path))
            return new(PresenceState.Unknown, null,
                L10n.T("yol '.'/'..' bileşeni ya da ters bölü içeriyor; varlığı doğrulanamaz"));
        var p = RemotePath.Normalize(path);
        // The root always exists as a directory.
        if (p == "/") return new(PresenceState.Exists, new RemoteEntry { Name = "/", FullPath = "/", IsDirectory = true }, "");

        IReadOnlyList<RemoteEntry> list;
        try { list = cache is not null ? await cache.All(c, RemotePath.Parent(p), ct).ConfigureAwait(false)
                                       : await RemoteClientChain.ListAllAsync(c, RemotePath.Parent(p), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception listError)
        {
            // Even when the parent listing fails, absence may still be provable; any
            // non-cancellation failure there leaves absent false.
            var absent = false;
            try { absent = await ProvenAbsentAsync(c, p, ct,
                cache is not null ? (d, t) => cache.All(c, d, t) : null,
                cache is not null ? (d, t) => cache.Hidden(c, d, t) : null).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; } catch { }
            if (absent) return new(PresenceState.Absent, null, "");
            // The listing error text is passed through SessionSecretMask before it reaches the
            // message.
            return new(PresenceState.Unknown, null, string.Format(L10n.T("üst klasör listelenemedi ({0})"), SessionSecretMask.MaskAll(listError.Message)));
        }
        var name = RemotePath.Name(p);
        // The matching entry is copied with FullPath set to the normalized path.
        if (list.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal)) is { } exact)
            return new(PresenceState.Exists, new RemoteEntry
            {
                Name = exact.Name, FullPath = p, IsDirectory = exact.IsDirectory,
                IsLink = exact.IsLink, Size = exact.Size, Modified = exact.Modified,
                Mode = exact.Mode, Permissions = exact.Permissions, Owner = exact.Owner, Group = exact.Group
            }, "");

        var key = FoldName(name);
        // Entries named '.' and '..' are skipped; "Rapor.txt" against a listed "rapor.TXT" gives
        // Unknown and names the near match.
        if (list.FirstOrDefault(x => x.Name is not "." and not ".." && FoldName(x.Name) == key) is { } near)
            return new(PresenceState.Unknown, null,
                string.Format(L10n.T("yalnız harf/Unicode farkıyla eşleşen ad var: {0}"), near.Name));

        /* Tam eşleşme yok. Bazı sunucular LIST'i KISMİ döndürür; listede
           görünmemek tek başına yokluk kanıtı değildir. */
        var absent2 = false;
        try { absent2 = await ProvenAbsentAsync(c, p, ct,
            cache is not null ? (d, t) => cache.All(c, d, t) : null,
            cache is not null ? (d, t) => cache.Hidden(c, d, t) : null).ConfigureAwait(false); } catch (OperationCanceledException) { throw; } catch { }
        if (absent2) return new(PresenceState.Absent, null, "");
        return new(PresenceState.Unknown, null,
            L10n.T("listede görünmüyor ama yokluğu kanıtlanamadı (eksik/kesik liste olabilir)"));
    }

    public static async Task<PathState> ProbeAsync(IRemoteClient client, string path, CancellationToken ct)
    {
        var innerC = RemoteClientChain.FirstReconnecting(client);
        // Clients without IPathExistence report Unsupported, which ProvenAbsentAsync still lets
        // proceed to the listing check.
        if (Unwrap(client) is not IPathExistence) return PathState.Unsupported;
        /* Başarısız varlık denetimi bağlantıyı kapatmaz; sonuç Unknown olur. */
        try { return innerC is not null ? await innerC.ReadInnerAsync((i, t) => Inner(i).ProbePathAsync(path, t), ct).ConfigureAwait(false) : await ((IPathExistence)Unwrap(client)).ProbePathAsync(path, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; } catch { return PathState.Unknown; }
    }
    /// <summary>
    /// Used inside ReadInnerAsync, so the cast applies to the reconnecting client's current inner
    /// client.
    /// </summary>
    static IPathExistence Inner(IRemoteClient c) => (IPathExistence)Unwrap(c);

    /// <summary>
    /// Example: "/a/./b" and "a/b" fail; "/a//b" passes, since empty segments are allowed.
    /// </summary>
    public static bool IsPlainAbsolute(string path) =>
        path.StartsWith('/') && !path.Contains('\\') &&
        !path.Split('/').Any(s => s is "." or "..");

    /* Yalnız 550/450 ve izin, erişim ya da geçici hata bildirmeyen bir ileti
       "bulunamadı" sayılır. */
    static readonly string[] Engel = ["permission","denied","not permitted","not allowed","access","forbidden","refused",
        "i/o","input/output","timed out","timeout","busy","unavailable","reddedildi","izin","erişim"];

    public static bool IsNotFoundReply(string? code, string? message)
    {
        // Only codes 550 and 450 can mean not found.
        if (code != "550" && code != "450") return false;

        // Turkish 'İ' is replaced before lower-casing so that "İzin" matches "izin"; a null
        // message becomes empty, so a bare 550 counts as not found.
        var err = (message ?? "").Replace('İ', 'i').ToLowerInvariant();
        return !Engel.Any(d => err.Contains(d));
    }

    /* Dizin listelerinin bağlantı kuşağına bağlı önbelleği: bağlantı
       yenilenince tüm girdiler düşürülür. */
    public sealed class ListingCache
    {
        readonly object _gate = new();
        /// <summary>
        /// Storing tasks rather than results lets concurrent callers for one directory share a
        /// single in-flight fetch.
        /// </summary>
        readonly Dictionary<string, Task<IReadOnlyList<RemoteEntry>>> _all = new(StringComparer.Ordinal);
        readonly Dictionary<string, Task<IReadOnlyList<string>?>> _hidden = new(StringComparer.Ordinal);
        /// <summary>
        /// The fence token the stored entries belong to; null after Clear, so the next Get resets
        /// both maps.
        /// </summary>
        FenceToken? _token;

        internal void Clear()
        {
            lock (_gate) { _all.Clear(); _hidden.Clear(); _token = null; }
        }

        async Task<T> Get<T>(IRemoteClient c, string dir, CancellationToken ct,
            Dictionary<string, Task<T>> map, Func<IRemoteClient, string, CancellationToken, Task<T>> fetch,
            Func<T, bool>? retry = null)
        {
            // Up to three rounds; each one ends early only if the connection generation held
            // during the wait.
            for (var round = 0; round < 3; round++)
            {
                ct.ThrowIfCancellationRequested();
                await ConnectionFence.ReadyAsync(c, ct).ConfigureAwait(false);
                var token = FencedWrite.Snapshot(c);
                Task<T> task;
                lock (_gate)
                {
                    // A new connection generation invalidates both maps, not only the requested
                    // one.
                    if (_token != token) { _all.Clear(); _hidden.Clear(); _token = token; }
                    // Faulted or canceled tasks are refetched; a new fetch runs with the token of
                    // the caller that starts it.
                    if (!map.TryGetValue(dir, out task!) || task.IsFaulted || task.IsCanceled)
                        map[dir] = task = fetch(c, dir, ct);
                }
                // WaitAsync lets this caller stop waiting on its own cancellation without
                // canceling the shared fetch.
                var result = await task.WaitAsync(ct).ConfigureAwait(false);
                if (FencedWrite.Same(c, token))
                {
                    /* Yeniden denenmesi gereken sonuç önbellekte tutulmaz. */
                    if (retry?.Invoke(result) == true)
                        lock (_gate) { if (map.TryGetValue(dir, out var cur) && cur == task) map.Remove(dir); }
                    return result;
                }
                // Clears only if the cache still belongs to this token, because another caller may
                // already have reset it to a newer one.
                lock (_gate) { if (_token == token) Clear(); }
                task = null!;
            }
            // Three rounds that each saw a connection change end in ConnectionChangedException.
            throw new ConnectionChangedException(L10n.T("Bağlantı son denetimden sonra yenilendi; işlem gönderilmedi, yeniden denetlenecek."));
        }

        /// <summary>
        /// Listings are copied to an array before caching.
        /// </summary>
        public Task<IReadOnlyList<RemoteEntry>> All(IRemoteClient c, string dir, CancellationToken ct) =>
            Get(c, dir, ct, _all, async (client, path, t) =>
                (IReadOnlyList<RemoteEntry>)(await RemoteClientChain.ListAllAsync(client, path, t).ConfigureAwait(false)).ToArray());

        /* Gizli-dosyalı liste; null sonuç önbellekte tutulmaz. Ham liste
           kanıtı varsa kopyasıyla birlikte saklanır. */
        public Task<IReadOnlyList<string>?> Hidden(IRemoteClient c, string dir, CancellationToken ct) =>
            Get(c, dir, ct, _hidden, async (client, path, t) =>
            {
                var result = await ListWithHiddenAsync(client, path, t).ConfigureAwait(false);
                // Raw evidence is kept together with array copies of its lines. The retry
                // predicate drops a null result, so a failed hidden listing is requested again
                // next time.
                return result is IRawListingEvidence e
                    ? (IReadOnlyList<string>)new RawEvidenceList(result, e.RawLines.ToArray(), e.VerifiedEmpty, e.SecondSource?.ToArray(), e.SubstringMatch)
                    : result?.ToArray();
            }, result => result is null);
    }
}
