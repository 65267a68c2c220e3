/*
 * Records transfers as one JSON object per line appended to history.jsonl in the data directory,
 * and reads them back for display. Add serializes under a lock, first rotating the file to a
 * single ".1" backup once it reaches MaxBytes, and swallows all errors. Read walks the current
 * file and then the backup from the end, skipping broken lines, and sorts the result newest first.
 * Summarize turns a list into one status line, and Clear shares the lock with Add, while Read
 * takes no lock.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Aktarım geçmişi kaydı: <c>history.jsonl</c> dosyasında her satır bir JSON kaydıdır ve dosyaya yalnız eklenir.
/// Bozuk bir satır yalnız kendi kaydını kaybettirir.</summary>
public sealed class HistoryEntry
{
    public DateTime When { get; set; }
    public string Site { get; set; } = "";
    public string Direction { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public long Size { get; set; }
    public double Seconds { get; set; }
    public string Status { get; set; } = ""; // Tamamlandı | Hata
    public string Message { get; set; } = "";

    [JsonIgnore] public string WhenLabel => DateFmt.DateTime(When);
    [JsonIgnore] public string SizeLabel => Format.Size(Size);
    /// <summary>
    /// Speed appears only for runs over 0.2 s with bytes: 10,000,000 bytes in 2 s gives
    /// Format.Size(5,000,000) plus "/s".
    /// </summary>
    [JsonIgnore] public string SpeedLabel => Seconds > 0.2 && Size > 0 ? Format.Size((long)(Size / Seconds)) + "/s" : "";
    /// <summary>
    /// Prefers the last segment of the remote path and falls back to the local file name.
    /// </summary>
    [JsonIgnore] public string FileName => RemotePath.Length > 0 ? Remote.RemotePath.Name(RemotePath) : Path.GetFileName(LocalPath);
}

public static class TransferHistory
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes, checked before each append, so the file can pass it by
    /// one line.
    /// </summary>
    private const long MaxBytes = 8 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Opts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Geçmiş yazımını kapatır (yalnız bu oturum).</summary>
    public static bool Disabled { get; set; }

    /// <summary>
    /// Recomputed on each access from AppPaths.DataDir.
    /// </summary>
    public static string FilePath => Path.Combine(AppPaths.DataDir, "history.jsonl");

    public static void Add(HistoryEntry e)
    {
        if (Disabled) return;
        try
        {
            // The lock keeps rotation and appends from interleaving between threads;
            // FileShare.Read still lets readers open the file.
            lock (Gate)
            {
                Rotate();
                using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                // UTF8Encoding(false) writes no byte-order mark into the file.
                using var sw = new StreamWriter(fs, new UTF8Encoding(false));
                sw.WriteLine(JsonSerializer.Serialize(e, Opts));
            }
        }
        catch { /* geçmiş yazımı uygulamayı etkilemesin */ }
    }

    /// <summary>Dosya boyut sınırını aşınca önceki yedek silinir ve geçerli dosya ".1" yedeğine taşınır.</summary>
    private static void Rotate()
    {
        try
        {
            var path = FilePath;
            var fi = new FileInfo(path);
            // A missing file or one under the limit is left alone.
            if (!fi.Exists || fi.Length < MaxBytes) return;
            var bak = path + ".1";
            // File.Move fails when the target exists, so the old backup is deleted first and only
            // one generation is kept.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(path, bak);
        }
        catch { /* kırpılamadı — sınırsız büyütme pahasına kayıt kaybolmasın */ }
    }

    /// <summary>En yeni kayıtlar önce; geçerli dosyadan, gerekirse ".1" yedeğinden en çok <paramref name="max"/> kayıt.
    /// Bozuk satırlar atlanır.</summary>
    public static List<HistoryEntry> Read(int max = 5000)
    {
        var list = new List<HistoryEntry>();
        foreach (var path in new[] { FilePath, FilePath + ".1" })
        {
            // Once max is reached the backup file is not opened.
            if (list.Count >= max || !File.Exists(path)) continue;
            try
            {
                // Reverse buffers the whole file to yield the newest appended lines first: with
                // max 5000 and 3000 lines in the current file, those 3000 are taken, then the last
                // 2000 of the backup.
                foreach (var line in File.ReadLines(path).Reverse())
                {
                    if (list.Count >= max) break;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try { var e = JsonSerializer.Deserialize<HistoryEntry>(line, Opts); if (e != null) list.Add(e); }
                    catch { }
                }
            }
            catch { }
        }
        // Sorting by When orders the result even where append order and timestamps differ.
        return list.OrderByDescending(x => x.When).ToList();
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // Separate try blocks, so a failure on one file still lets the other be deleted.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            try { if (File.Exists(FilePath + ".1")) File.Delete(FilePath + ".1"); } catch { }
        }
    }

    /// <summary>Özet satırı: kayıt, tamam ve hata sayıları, toplam boyut ve ortalama hız.</summary>
    public static string Summarize(IReadOnlyList<HistoryEntry> rows)
    {
        if (rows.Count == 0) return L10n.T("Kayıt yok.");
        // Only "Tamamlandı" rows add to bytes and time; "Hata" rows are counted separately, and
        // other statuses appear only in the total.
        var ok = rows.Where(r => r.Status == "Tamamlandı").ToList();
        var bytes = ok.Sum(r => r.Size);
        var secs = ok.Sum(r => r.Seconds);
        // Average is total bytes over total seconds of completed rows, shown only above 1 s.
        var speed = secs > 1 && bytes > 0 ? " · ort. " + Format.Size((long)(bytes / secs)) + "/s" : "";
        return string.Format(L10n.T("{0:N0} kayıt · {1:N0} tamam, {2:N0} hata · {3}{4}"),
            rows.Count, ok.Count, rows.Count(r => r.Status == "Hata"), Format.Size(bytes), speed);
    }
}
