using System.IO;

namespace ObnoTra.Services;

/// <summary>
/// Hazır kod parçaları: klasördeki her dosya = bir snippet (uzantısız dosya adı = ad).
/// Klasör boşsa birkaç örnek parça ile doldurulur.
/// </summary>
public static class Snippets
{
    /// <summary>Snippet klasörü (ayar ya da veri klasörü altında); yoksa oluşturulur.</summary>
    public static string Dir(Settings s)
    {
        // A blank setting falls back to the data folder. A set path is trimmed.
        string d = string.IsNullOrWhiteSpace(s.SnippetDir)
            ? Path.Combine(AppPaths.DataDir, "snippets")
            : s.SnippetDir.Trim();
        // A failed create is ignored. The path is still returned, and listing then yields an empty
        // list.
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }

    /// <summary>(ad, dosya yolu) listesi, ada göre sıralı; 256 KB ve üstü dosyalar atlanır.</summary>
    public static List<(string Name, string Content)> List(Settings s)
    {
        string d = Dir(s);
        // Seeding runs whenever the folder has no files, so deleting every snippet brings the
        // examples back.
        try { if (!Directory.EnumerateFiles(d).Any()) Seed(d); } catch { }   // klasör boşsa örneklerle doldur
        try
        {
            // 262144 bytes is 256 KB, and a file of exactly that size is left out. The second item
            // is the file path, not its content.
            return Directory.EnumerateFiles(d).Where(f => new FileInfo(f).Length < 262144)
                .Select(f => (Path.GetFileNameWithoutExtension(f), f))
                .OrderBy(x => x.Item1).ToList();
        }
        catch { return new List<(string, string)>(); }
    }

    /// <summary>Örnek parçaları klasöre yazar.</summary>
    private static void Seed(string d)
    {
        File.WriteAllText(Path.Combine(d, "html5-iskelet.html"),
            "<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n  <meta charset=\"utf-8\">\n  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n  <title>Başlık</title>\n</head>\n<body>\n\n</body>\n</html>\n");
        File.WriteAllText(Path.Combine(d, "php-baslik.php"),
            "<?php\n// Dosya: \n// Amaç: \ndeclare(strict_types=1);\n\n");
        File.WriteAllText(Path.Combine(d, "htaccess-yonlendirme.txt"),
            "RewriteEngine On\nRewriteCond %{HTTPS} off\nRewriteRule ^(.*)$ https://%{HTTP_HOST}/$1 [R=301,L]\n");
    }
}
