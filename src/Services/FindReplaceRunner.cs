using System.Text;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Bul/değiştir'in dosya başına işi: indir, eşleşmeleri say, Uygula'da yedekle ve değiştirilmiş
/// içeriği geri yaz. Yazma, hedefin yazma kilidi altında yapılır; kilit başka bir aktarımdaysa
/// dosya beklenmeden atlanır.
/// </summary>
public static class FindReplaceRunner
{
    /// <summary>
    /// Files are read whole into memory to run the expression, so very large files are left out
    /// with a note instead of being pulled in.
    /// </summary>
    public const long MaxBytes = 32L * 1024 * 1024;

    /// <summary>Bir sitenin sonucu.</summary>
    public sealed class Result
    {
        /// <summary>Eşleşme toplamı (tüm dosyalar).</summary>
        public int Matches { get; set; }
        /// <summary>En az bir eşleşmesi olan dosya sayısı.</summary>
        public int Files { get; set; }
        /// <summary>Sunucuya yazılan dosya sayısı.</summary>
        public int Written { get; set; }
        /// <summary>Okunamayan ya da yazılamayan dosya sayısı.</summary>
        public int Errors { get; set; }
        /// <summary>Yazma kilidi başka bir aktarımda olduğu için atlanan yollar.</summary>
        public List<string> LockSkipped { get; } = new();
        /// <summary>Dosya başına notlar (hata, ikili içerik, boyut).</summary>
        public List<string> Notes { get; } = new();
    }

    /// <summary>
    /// <paramref name="apply"/> false ise yalnız sayar, sunucuya hiçbir şey yazmaz.
    /// <paramref name="save"/> (uzak yol, özgün içeriğin yerel kopyası) yazmadan önce çağrılır;
    /// atarsa o dosya yazılmaz.
    /// </summary>
    public static async Task<Result> ProcessAsync(IRemoteClient c, IEnumerable<string> files, Regex rx, string replacement,
        bool apply, Func<string, string, Task>? save, CancellationToken ct, Site site)
    {
        var r = new Result();
        foreach (var fp in files)
        {
            ct.ThrowIfCancellationRequested();
            // The lock is held from the read to the write, so no other transfer of this program can
            // change the file in between and have its change overwritten by ours.
            string? key = null;
            if (apply)
            {
                key = RemoteWriteLocks.Key(site, fp);
                if (!RemoteWriteLocks.TryAcquire(key)) { r.LockSkipped.Add(fp); continue; }
            }
            var tmp = Path.Combine(AppPaths.FindTempDir, Guid.NewGuid().ToString("N"));
            var outTmp = tmp + ".yeni";
            try
            {
                await c.DownloadAsync(fp, tmp, null, ct).ConfigureAwait(false);
                if (new FileInfo(tmp).Length > MaxBytes)
                { r.Notes.Add(string.Format(L10n.T("{0}: {1} üstü, atlandı."), fp, Format.Size(MaxBytes))); continue; }
                var bytes = await File.ReadAllBytesAsync(tmp, ct).ConfigureAwait(false);
                if (!TryDecode(bytes, out var text, out var enc, out var preamble))
                { r.Notes.Add(string.Format(L10n.T("{0}: ikili içerik, atlandı."), fp)); continue; }
                int n = rx.Matches(text).Count;
                if (n == 0) continue;
                r.Matches += n;
                r.Files++;
                if (!apply) continue;
                var changed = rx.Replace(text, replacement);
                // A replacement equal to the match leaves the file as it was: nothing to write.
                if (changed == text) continue;
                if (save != null) await save(fp, tmp).ConfigureAwait(false);
                await File.WriteAllBytesAsync(outTmp, [.. preamble, .. enc.GetBytes(changed)], ct).ConfigureAwait(false);
                await c.UploadAsync(outTmp, fp, null, ct).ConfigureAwait(false);
                r.Written++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                r.Errors++;
                r.Notes.Add(fp + ": " + SessionSecretMask.UserMessage(e));
            }
            finally
            {
                if (key != null) RemoteWriteLocks.Release(key);
                try { File.Delete(tmp); } catch { }
                try { File.Delete(outTmp); } catch { }
            }
        }
        return r;
    }

    /// <summary>
    /// Text with a BOM keeps it; otherwise strict UTF-8, and failing that Latin-1, which maps every
    /// byte to one character and back, so bytes outside the matches are written back unchanged.
    /// A NUL byte marks binary content, which is never rewritten.
    /// </summary>
    private static bool TryDecode(byte[] bytes, out string text, out Encoding enc, out byte[] preamble)
    {
        text = ""; preamble = [];
        enc = new UTF8Encoding(false, true);
        foreach (var bom in new Encoding[] { new UTF8Encoding(true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true) })
        {
            var p = bom.GetPreamble();
            if (bytes.AsSpan().StartsWith(p))
            {
                preamble = p;
                enc = bom is UTF8Encoding ? new UTF8Encoding(false) : new UnicodeEncoding(bom.GetPreamble()[0] == 0xFE, false);
                text = enc.GetString(bytes, p.Length, bytes.Length - p.Length);
                return true;
            }
        }
        if (Array.IndexOf(bytes, (byte)0) >= 0) return false;
        try { text = enc.GetString(bytes); }
        catch (DecoderFallbackException) { enc = Encoding.Latin1; text = enc.GetString(bytes); }
        return true;
    }
}
