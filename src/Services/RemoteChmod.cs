using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Uzak (FTP/SFTP) sunucudaki dosya ve klasörlere <c>chmod</c> uygular; istenirse
/// klasörlerin alt ağacını da gezer. Sembolik bağlantılar ve güvensiz adlar atlanır.
/// </summary>
public static class RemoteChmod
{
    /// <summary>Sonuçta saklanan hata ve atlama notlarının üst sınırı.</summary>
    public const int MaxErrors = 50;

    /// <summary>Sahibin okuma ve çalıştırma bitleri (0500).</summary>
    private const int OwnerRx = 320;

    /// <summary>
    /// Seçimi işler. Her <paramref name="roots"/> öğesi için, dosyaysa dosya modu,
    /// klasörse klasör modu uygulanır; recursive ise alt ağaç da gezilir.
    /// </summary>
    public static async Task<ChmodResult> RunAsync(
        IRemoteClient client,
        IReadOnlyList<RemoteEntry> roots,
        ChmodRequest req,
        IProgress<ChmodProgress>? progress,
        Action<string, int>? changed,
        CancellationToken ct)
    {
        var r = new ChmodResult();
        var guard = new WalkGuard(client);
        try
        {
            foreach (var e in roots)
            {
                ct.ThrowIfCancellationRequested();
                // Sembolik bağlantı: izin bağlantının hedefine uygulanırdı, atlanır.
                if (e.IsLink)
                {
                    Skip(r, e.FullPath, L10n.T("bağlantı (symlink): izni hedefine uygulanırdı, atlandı"));
                    continue;
                }
                if (!e.IsDirectory)
                {
                    if (req.FileMode is { } fm) await ApplyAsync(client, e.FullPath, fm, r, progress, changed, ct).ConfigureAwait(false);
                    continue;
                }
                // Only directories go through the guard. A file given as a root is chmodded
                // without this check.
                var rc = await guard.CheckRootAsync(e.FullPath, ct).ConfigureAwait(false);
                if (!rc.Safe) { Skip(r, e.FullPath, rc.Reason); continue; }
                // In non-recursive mode only the folder itself gets DirMode, and its entries are
                // never listed.
                if (!req.Recursive)
                {
                    if (req.DirMode is { } dm) await ApplyAsync(client, e.FullPath, dm, r, progress, changed, ct).ConfigureAwait(false);
                    continue;
                }
                await WalkAsync(client, guard, e.FullPath, req, r, progress, changed, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { r.Cancelled = true; }
        // This line is reached after cancellation too, so the caller always gets final counts. The
        // empty path marks this closing report.
        progress?.Report(new ChmodProgress(r.Changed, r.Failed, r.Skipped, ""));
        return r;
    }

    /// <summary>
    /// Tek bir dizini gezer. Dosyalara dosya modu, klasörlere klasör modu uygulanır.
    /// <para>
    /// Klasör modu sahibe okuma ve çalıştırma (0500) veriyorsa chmod önce uygulanır,
    /// sonra alt ağaç işlenir; aksi halde önce alt ağaç, en sonda klasörün kendisi —
    /// kısıtlayıcı bir mod klasöre girişi kendi kendine keserdi.
    /// </para>
    /// </summary>
    private static async Task WalkAsync(
        IRemoteClient client,
        WalkGuard guard,
        string dir,
        ChmodRequest req,
        ChmodResult r,
        IProgress<ChmodProgress>? progress,
        Action<string, int>? changed,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // OwnerRx is 0500 octal (320). Example: 0755 & 0500 = 0500, so the folder is changed
        // first. 0600 lacks owner execute, so it is changed last, after its entries were listed
        // under the old mode.
        var preOwnership = (req.DirMode is { } dm) && (dm & OwnerRx) == OwnerRx;
        if (preOwnership) await ApplyAsync(client, dir, req.DirMode!.Value, r, progress, changed, ct).ConfigureAwait(false);

        IReadOnlyList<RemoteEntry> list;
        // Cancellation is rethrown so RunAsync stops the whole run. Any other error only fails
        // this folder.
        try { list = await client.ListAsync(dir, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A listing failure counts once as failed. With the empty list, the folder's own mode
            // is still applied below unless it was applied already.
            Fail(r, dir, L10n.T("listelenemedi: ") + SessionSecretMask.UserMessage(ex));
            list = Array.Empty<RemoteEntry>();
        }

        foreach (var e in list)
        {
            ct.ThrowIfCancellationRequested();
            var path = RemotePath.Combine(dir, e.Name);

            // Checked first, so such a name is never combined into a path that gets chmodded or
            // walked.
            if (RemotePath.IsTraversalName(e.Name))
            {
                Skip(r, path, L10n.T("güvensiz ad"));
                continue;
            }
            // Sembolik bağlantı: izin bağlantının hedefine uygulanırdı, atlanır.
            if (e.IsLink)
            {
                Skip(r, path, L10n.T("bağlantı (symlink): izni hedefine uygulanırdı, atlandı"));
                continue;
            }
            if (!e.IsDirectory)
            {
                if (req.FileMode is { } fm) await ApplyAsync(client, path, fm, r, progress, changed, ct).ConfigureAwait(false);
                continue;
            }
            if (RemotePath.TooDeep(path))
            {
                Skip(r, path, string.Format(L10n.T("{0} seviyeden derin"), 64));
                continue;
            }
            // The guard judges the entry against its parent. An unsafe verdict skips the whole
            // subtree and records the guard's reason.
            var check = await guard.CheckAsync(dir, e, ct).ConfigureAwait(false);
            if (!check.Safe) { Skip(r, path, check.Reason); continue; }
            await WalkAsync(client, guard, path, req, r, progress, changed, ct).ConfigureAwait(false);
        }

        // With no DirMode, folders are walked but never changed.
        if (!preOwnership && req.DirMode is { } dm2)
            await ApplyAsync(client, dir, dm2, r, progress, changed, ct).ConfigureAwait(false);
    }

    private static async Task ApplyAsync(
        IRemoteClient client,
        string path,
        int mode,
        ChmodResult r,
        IProgress<ChmodProgress>? progress,
        Action<string, int>? changed,
        CancellationToken ct)
    {
        try
        {
            // Mod 0777 maskesiyle sınırlanır; bildirilen değer de sunucuya gidenle aynıdır.
            var masked = mode & 511;
            // Example: mode 4755 octal (2541) is masked to 755 octal (493). Both the server and
            // the changed callback get the masked value.
            await client.ChmodAsync(path, masked, ct).ConfigureAwait(false);
            r.Changed++;
            changed?.Invoke(path, masked);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Fail(r, path, SessionSecretMask.UserMessage(ex)); }
        progress?.Report(new ChmodProgress(r.Changed, r.Failed, r.Skipped, path));
    }

    private static void Fail(ChmodResult r, string path, string why)
    {
        r.Failed++;
        // Failed keeps counting past the cap. Only the stored messages stop at MaxErrors, and the
        // same holds for Skip.
        if (r.Errors.Count < MaxErrors) r.Errors.Add(path + ": " + why);
    }

    private static void Skip(ChmodResult r, string path, string why)
    {
        r.Skipped++;
        // Not, oturum sırları maskelenerek saklanır.
        if (r.SkippedNotes.Count < MaxErrors) r.SkippedNotes.Add(SessionSecretMask.MaskAll(path + ": " + why));
    }
}
