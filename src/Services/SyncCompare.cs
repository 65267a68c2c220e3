using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// "Değişenleri Eşitle" karşılaştırma kuralları: iki taraftaki dosyaların içeriğinin aynı olup olmadığına nasıl karar
/// verileceği ve panellerdeki karşılaştırma durumu.
/// </summary>
public static class SyncCompare
{
    public static string Label(CompareMode m) => m switch
    {
        CompareMode.Size => L10n.T("Boyut (en hızlı)"),
        CompareMode.SizeAndTime => L10n.T("Boyut + tarih (önerilen)"),
        CompareMode.Hash => L10n.T("İçerik sağlaması (en kesin, yavaş)"),
        _ => m.ToString()
    };

    /// <summary>Seçili kurala göre iki dosya aynı mı? <paramref name="localTime"/>/<paramref name="remoteTime"/>
    /// en fazla <see cref="TimeTolerance"/> kadar farklı olabilir.</summary>
    public static bool LooksSame(CompareMode mode, long localSize, DateTime? localTime, long remoteSize, DateTime? remoteTime)
    {
        if (localSize != remoteSize) return false;
        if (mode == CompareMode.Size) return true;
        if (localTime == null || remoteTime == null) return true;   // zaman yoksa boyut yeterli sayılıyor (SizeAndTime & Hash)
        // Duration() makes the check symmetric. For example, 10:00:02 against 10:00:00 differs by
        // 2 s, which is within the 3 s tolerance, so the files count as the same.
        return (localTime.Value - remoteTime.Value).Duration() <= TimeTolerance;
    }

    /// <summary>Bir dosyanın paneldeki karşılaştırma durumu.</summary>
    public static CompareState PanelState(CompareMode mode, bool otherExists, bool eitherIsDirectory, long size, DateTime? time, long otherSize, DateTime? otherTime)
    {
        // A missing counterpart is checked before the directory test, so a directory present on
        // one side only still shows as OnlyHere.
        if (!otherExists) return CompareState.OnlyHere;
        if (eitherIsDirectory) return CompareState.None;
        if (LooksSame(mode, size, time, otherSize, otherTime)) return CompareState.None;
        // Reached only when sizes differ or times differ beyond the tolerance. With equal sizes
        // and both times present, NewerHere or OlderHere follows. Mismatched sizes with times
        // within tolerance give Different.
        if (time is DateTime t && otherTime is DateTime o)
        {
            var d = t - o;
            if (d > TimeTolerance) return CompareState.NewerHere;
            if (d < -TimeTolerance) return CompareState.OlderHere;
        }
        return CompareState.Different;
    }

    /// <summary>Panel karşılaştırmasında sağlama uygulanmaz; onun yerine boyut + tarih kullanılır.</summary>
    public static CompareMode ForPanel(CompareMode m) => m == CompareMode.Hash ? CompareMode.SizeAndTime : m;

    /// <summary>
    /// "Sağlama" kuralına göre uzaktaki içeriğin (<paramref name="remotePath"/> / <paramref name="remoteSize"/>) yerel dosya
    /// (<paramref name="localPath"/>) ile aynı olup olmadığı.
    ///
    /// (Same, Uncertain) döner: Uncertain=true ise güvenilir karşılaştırma yapılamadı (sağlama alınamadı/hesaplanamadı) — çağıran farklı sayar.
    ///
    /// Önce sunucunun kendi sağlaması denenir; varsa dosyayı indirmeye gerek kalmaz. Yoksa dosya geçici bir dosyaya indirilir,
    /// iki tarafın SHA256 değeri karşılaştırılır ve geçici dosya silinir.
    /// </summary>
    public static async Task<(bool Same, bool Uncertain)> SameContentAsync(
        IRemoteClient client, string remotePath, long remoteSize, string localPath,
        CancellationToken ct, Action<LogLevel, string>? log = null)
    {
        if (!File.Exists(localPath))
            return (false, false);
        var lfi = new FileInfo(localPath);
        // A size mismatch settles the comparison without hashing, so the result is certain
        // (Uncertain=false).
        if (lfi.Length != remoteSize) return (false, false);

        // 1) Sunucunun kendi sağlaması: içeriği indirmeye gerek kalmaz.
        var srv = await client.TryGetChecksumAsync(remotePath, ct).ConfigureAwait(false);
        if (srv != null)
        {
            var local = await HashService.ComputeAsync(localPath, srv.Value.Algorithm, ct).ConfigureAwait(false);
            // The hex from the two sources may differ in letter case.
            if (local != null)
                return (string.Equals(local, srv.Value.Value, StringComparison.OrdinalIgnoreCase), false);
            // yerel sağlama hesaplanamadıysa indirme yoluna geç
        }

        // 2) İndir, iki tarafın SHA256 değerini hesapla, geçici dosyayı sil.
        var scratch = Path.Combine(AppPaths.HashTempDir, Guid.NewGuid().ToString("N")[..12] + ".bin");
        try
        {
            await LocalStaging.DownloadDirectAsync(client, remotePath, scratch, null, ct,
                false, null, null, true).ConfigureAwait(false);
            var s = await HashService.ComputeAsync(scratch, "SHA256", ct).ConfigureAwait(false);
            var l = await HashService.ComputeAsync(localPath, "SHA256", ct).ConfigureAwait(false);
            if (s == null || l == null)
            {
                log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Sağlama hesaplanamadı ({0}) — farklı sayılıyor."), remotePath));
                return (false, true);
            }
            return (s == l, false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Sağlama alınamadı ({0}): {1} — farklı sayılıyor."), remotePath, ex.Message));
            return (false, true);
        }
        finally
        {
            // A failed delete is ignored so it cannot replace the result or the exception that is
            // already propagating.
            try { if (File.Exists(scratch)) File.Delete(scratch); } catch { /* silinemezse yoksay */ }
        }
    }

    /// <summary>
    /// Applies in both directions, so a difference of up to 3 s either way counts as equal.
    /// </summary>
    public static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(3);
}
