using System;
using System.IO;

namespace ObnoTra.Services;

/// <summary>Kasa temp kökü (<c>obnotra-kasa-{rnd}</c>) temizliği (saf, test edilebilir).</summary>
public static class VaultTemp
{
    /// <summary>Temizlik hedef önek obnotra-kasa- + rnd.</summary>
    public const string Prefix = "obnotra-kasa-";

    /// <summary><paramref name="tempRoot"/> altında <see cref="Prefix"/> ile başlayan doğrudan alt dizinlerden son yazımı
    /// <paramref name="age"/> süresinden eski olanları siler; reparse noktaları atlanır. Silinen dizin sayısını döndürür, hatalar yutulur.</summary>
    public static int PurgeStale(string tempRoot, DateTime utcNow, TimeSpan age)
    {
        // Counts only deletions that Tree reported as successful, and the count survives a later
        // failure.
        var n = 0;
        try
        {
            if (Directory.Exists(tempRoot) == false)
            {
                return 0;
            }
            // Only direct children of tempRoot are matched, never deeper folders.
            foreach (var d in Directory.GetDirectories(tempRoot, Prefix + "*"))
            {
                try
                {
                    var di = new DirectoryInfo(d);
                    // Reparse/symlink: hedefi izlenmez, atlanır.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    // Uses the folder's own last-write time. A timestamp in the future gives a
                    // negative difference, so the folder is kept.
                    if (utcNow - di.LastWriteTimeUtc < age)
                    {
                        continue; // yakın zamanda yazılmış: hâlâ kullanımda olabilir
                    }
                    if (VerifiedDelete.Tree(d, false))
                    {
                        n++;
                    }
                }
                catch
                {
                    // tek bir dizin takıldı → sonraki turda ya da gelecekteki açılışta
                }
            }
        }
        catch
        {
            // temp kökü yazma yok/okunamıyor — ana akışı bozmaz
        }
        return n;
    }
}
