using ObnoTra.Models;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Vault;

/// <summary>Zamanlanmış kasa yedeğinin tanımı: hangi kasaya, hangi kaynaktan, hangi saklama kuralıyla.</summary>
public sealed class VaultJobSpec
{
    public required Site VaultSite { get; init; }
    public string VaultPath { get; init; } = "/";
    public required string VaultPassword { get; init; }
    /// <summary>Kaynak site; null ise SourcePath yerel bir klasördür.</summary>
    public Site? SourceSite { get; init; }
    public string SourcePath { get; init; } = "";
    /// <summary>Hariç tutma şablonu (GalnozoIgnore metni, satır başına bir kalıp).</summary>
    public string Excludes { get; init; } = "";
    public RetentionPolicy Retention { get; init; } = new();

    /// <summary>
    /// The snapshot's Source: a new backup continues the newest snapshot with the same label, so
    /// this must match what the CLI and the vault window give (host + ": " + normalised path for a
    /// site, the full local path otherwise).
    /// </summary>
    public string SourceLabel => SourceSite is { } s
        ? s.Host + ": " + PublishPaths.Norm(SourcePath)
        : LocalFolderSource.LabelFor(SourcePath);
}

public sealed record VaultJobResult(bool Ok, string Summary);

/// <summary>
/// Zamanlanmış kasa yedeği: kasa sitesine bağlanır, kasayı açar, kaynağı yedekler, saklama kuralı
/// varsa eski yedekleri siler ve budar. Silme korumaları (yerel kayıt, eksik yedekler) Vault'ta
/// kalır; burada yalnız sonuç özetlenir.
/// </summary>
public static class VaultJob
{
    /// <param name="localRoot">Yerel kaynak için çağıranın doğruladığı gerçek kök; null ise SourcePath.</param>
    public static async Task<VaultJobResult> RunAsync(VaultJobSpec spec, Func<Site, string?> resolvePassword,
        Action<LogLevel, string> log, string? localRoot, CancellationToken ct)
    {
        IRemoteClient? vc = null, sc = null;
        try
        {
            vc = await ConnectAsync(spec.VaultSite, resolvePassword, ct).ConfigureAwait(false);
            using var vault = await Vault.OpenAsync(vc, spec.VaultPath, spec.VaultPassword, log, ct).ConfigureAwait(false);
            var exclude = string.IsNullOrWhiteSpace(spec.Excludes) ? null : GalnozoIgnore.Parse(spec.Excludes);
            IVaultSource source;
            if (spec.SourceSite is { } ss)
            {
                sc = await ConnectAsync(ss, resolvePassword, ct).ConfigureAwait(false);
                source = new RemoteFolderSource(sc, spec.SourcePath, spec.SourceLabel, exclude);
            }
            else source = new LocalFolderSource(localRoot ?? spec.SourcePath, exclude);

            var snap = await vault.BackupAsync(source, new BackupOptions(), null, ct).ConfigureAwait(false);
            var st = snap.Stats;
            var summary = string.Format(L10n.T("Yedek {0}: {1} dosya ({2}), {3} yeni, {4} değişmiş, {5} gönderildi."),
                snap.Id, st.Files, Format.Size(st.Bytes), st.NewFiles, st.ChangedFiles, Format.Size(st.UploadedBytes));
            bool ok = st.Failed == 0;
            if (!ok) summary += " " + string.Format(L10n.T("{0} öğe okunamadı veya atlandı"), st.Failed) + ": " + string.Join(", ", st.FailedPaths.Take(5));
            if (!spec.Retention.IsEmpty)
            {
                try
                {
                    var gone = await vault.ForgetAsync(spec.Retention, dryRun: false, ct).ConfigureAwait(false);
                    if (gone.Count > 0)
                    {
                        var pr = await vault.PruneAsync(null, ct).ConfigureAwait(false);
                        summary += " " + string.Format(L10n.T("{0} eski yedek silindi, {1} boşaldı"), gone.Count, Format.Size(pr.BytesFreed)) + ".";
                    }
                }
                // The snapshot is safe; only the deletion was refused, and that needs the user
                // (adopt or acknowledge in the vault window), so the run is reported as not clean.
                catch (Exception ex) when (ex is VaultLocalStateException or VaultMissingSnapshotsException or VaultFormatException or VaultBusyException)
                {
                    ok = false;
                    summary += " " + L10n.T("Saklama kuralı uygulanmadı:") + " " + ex.Message;
                }
            }
            return new VaultJobResult(ok, summary);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new VaultJobResult(false, L10n.T("Kasa yedeği başarısız:") + " " + SessionSecretMask.MaskAll(ex.Message));
        }
        finally
        {
            if (sc is not null) await sc.DisposeAsync().ConfigureAwait(false);
            if (vc is not null) await vc.DisposeAsync().ConfigureAwait(false);
        }
    }

    static async Task<IRemoteClient> ConnectAsync(Site site, Func<Site, string?> resolvePassword, CancellationToken ct)
    {
        var pw = resolvePassword(site);
        // Key-auth sites go ahead with an empty password, as in TaskRunner's backups.
        if (pw is null && !site.UsesKeyAuth) throw new InvalidOperationException(string.Format(L10n.T("{0}: parola yok."), site.Name));
        var c = RemoteClientFactory.Create(site, pw ?? "");
        try { await c.ConnectAsync(ct).ConfigureAwait(false); }
        catch { await c.DisposeAsync().ConfigureAwait(false); throw; }
        return c;
    }
}
