using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Integration;

/// <summary>Dosya Gezgini'nden gelen yolları sayar ve hedef klasörü doğrular. Ağ yok, yazı yok.</summary>
public static class ShellSend
{
    /// <summary>
    /// When Partial is true, the counts are lower bounds.
    /// </summary>
    public sealed record Summary(int Files, int Folders, long Bytes, bool Partial);

    /// <summary>
    /// Yolları sayar. Üst uca değince durur ve "Partial" olarak işaretler.
    /// Simge bağlantısına (junction) girmez. Hiçbir dosyaya yazmaz, ağa çıkmaz.
    /// </summary>
    public static Summary Measure(IEnumerable<string> paths, int maxEntries = 200_000,
        int maxMs = 2000, CancellationToken ct = default, IProgress<Summary>? progress = null)
    {
        int files = 0, folders = 0, seen = 0;
        long bytes = 0;
        bool partial = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long lastReport = 0;

        bool Stop()
        {
            // Every top-level path and every child entry counts toward maxEntries. Once this
            // returns true, partial stays set.
            if (ct.IsCancellationRequested || ++seen > maxEntries || sw.ElapsedMilliseconds > maxMs)
                { partial = true; return true; }
            // Progress is sent at most every 100 ms and is always marked Partial, because counting
            // is still running.
            if (progress != null && sw.ElapsedMilliseconds - lastReport >= 100)
            {
                lastReport = sw.ElapsedMilliseconds;
                progress.Report(new Summary(files, folders, bytes, true));
            }
            return false;
        }

        var stack = new Stack<string>();
        foreach (var p in paths)
        {
            // This early return sends no final progress report.
            if (Stop()) return new Summary(files, folders, bytes, true);
            try
            {
                // A path that is neither a file nor a folder, or that throws, is skipped without
                // marking the result partial.
                if (System.IO.File.Exists(p)) { files++; bytes += new System.IO.FileInfo(p).Length; }
                else if (System.IO.Directory.Exists(p)) { folders++; stack.Push(p); }
            }
            catch { }
        }
        while (stack.Count > 0 && !partial)
        {
            var d = stack.Pop();
            try
            {
                foreach (var e in new System.IO.DirectoryInfo(d).EnumerateFileSystemInfos())
                {
                    // break only leaves this folder. The while condition on partial ends the walk.
                    if (Stop()) break;
                    // Simge bağlantısına girilmez (döngü riski).
                    if ((e.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue;
                    if (e is System.IO.DirectoryInfo di) { folders++; stack.Push(di.FullName); }
                    else if (e is System.IO.FileInfo fi) { files++; bytes += fi.Length; }
                }
            }
            catch { partial = true; }
        }
        var result = new Summary(files, folders, bytes, partial);
        progress?.Report(result);
        return result;
    }

    /// <summary>
    /// Ayrı iş parçacığında sayar. Ağ klasörü ya da eşitlemeli klasör gibi yavaş olanlarda ölçüm
    /// saniyeler alabilir; bunu arayüz iş parçacığında yapmak pencereyi dondurur. Bu yüzden süre
    /// sınırı burada daha yüksektir.
    /// </summary>
    public static Task<Summary> MeasureAsync(IEnumerable<string> paths, IProgress<Summary> progress,
        CancellationToken ct, int maxEntries = 200_000, int maxMs = 10_000, Action<int>? onThread = null)
    {
        // The sequence is read once on the caller's thread, before the worker starts.
        var list = paths.ToList();
        // If ct is already cancelled, the task is cancelled instead of returning a partial
        // Summary.
        return Task.Run(() => { onThread?.Invoke(Environment.CurrentManagedThreadId); return Measure(list, maxEntries, maxMs, ct, progress); }, ct);
    }

    /// <summary>
    /// Gönderimin hedef klasörü. Düz metin kabul edilir; boşsa hedef verilmemiş sayılır,
    /// geçersiz ya da şüpheliyse false döner ve gönderim yapılmaz.
    /// </summary>
    public static bool TryTarget(string? text, out string? target)
    {
        target = null;
        var t = (text ?? "").Trim();
        // Empty input means no target. It returns true with target null.
        if (t.Length == 0) return true;
        if (!t.StartsWith('/') || t.Length > Remote.RemoteParent.MaxPathLength) return false;
        // Sunucu klasör adında ters eğik çizgi kabul edebilir; burada yol ayraç türü sayılır.
        if (t.Contains('\\') || t.Any(c => char.IsControl(c) || ShellSendMenu.IsBidiOrInvisible(c))) return false;
        // Normalleştirme sonrası bakılmaz: "/.." geçersiz, "/..." geçerli.
        if (t.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(s => s == "." || s == "..")) return false;
        // Normalize runs only after every check has passed.
        target = RemotePath.Normalize(t);
        return true;
    }
}
