using System.Security.Cryptography;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Panels;

/// <summary>Panel kokpitinin arayüzden bağımsız mantığı: panel kayıtlarını sunuculara gruplar,
/// SSL etiketini üretir ve veritabanı dökümlerini doğrulayarak indirir.</summary>
public static class Cockpit
{
    /// <summary>Bir sunucu (host ve SSH portu) ve ona bağlı panel siteleri.</summary>
    public sealed record Server(string Host, int Port, IReadOnlyList<Site> Sites)
    {
        /// <summary>
        /// The default port is left out, so only non-standard ports show, such as "host:2222".
        /// </summary>
        public override string ToString() => Port != 22 ? $"{Host}:{Port}" : Host;
    }

    /// <summary>Panel kaynaklı siteleri host ve porta göre gruplar; SFTP olmayan sitelerde port 22 sayılır.</summary>
    public static List<Server> Servers(IEnumerable<Site> all) =>
        all.Where(s => s.Source == "panel" && (s.SourceKey?.Contains('|') ?? false))
            .GroupBy(s => (s.SourceKey![..s.SourceKey.IndexOf('|')], s.Protocol == Protocol.Sftp ? s.Port : 22))
            .Select(g => new Server(g.Key.Item1, g.Key.Item2, g.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList()))
            .OrderBy(s => s.Host, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Panel kaydı anahtarındaki alan adı ('|' sonrası); yoksa boş.</summary>
    public static string DomainOf(Site s)
    {
        var k = s.SourceKey;
        // Everything after the first '|' is kept, so "h|a|b" gives "a|b".
        return k != null && k.Contains('|') ? k[(k.IndexOf('|') + 1)..] : "";
    }

    /// <summary>SSL sertifikası için metin ve önem derecesi (0 iyi, 1 uyarı, 2 kritik).</summary>
    public static (string Text, int Tier) SslLabel(PanelAgent.Status st, DateTime nowUtc)
    {
        var days = st.SslDaysLeft(nowUtc);
        if (days is null) return (L10n.T("sertifika yok"), 2);
        // Negating shows how long ago expiry was, so -3 becomes "3 days ago".
        if (days < 0) return (string.Format(L10n.T("SÜRESİ DOLDU ({0} gün önce)"), -days), 2);
        // 0 to 13 days left is a warning, and 14 or more is fine.
        if (days < 14) return (string.Format(L10n.T("{0} gün kaldı"), days), 1);
        return (string.Format(L10n.T("{0} gün kaldı"), days), 0);
    }

    /// <summary>Siteye bağlanır ve veritabanı dökümünü yerel klasöre indirir.</summary>
    public static async Task<string> DownloadDumpAsync(Site site, string password, PanelAgent.DbDump dump, string localDir, CancellationToken ct)
    {
        await using (var c = RemoteClientFactory.Create(site, password ?? ""))
        {
            await c.ConnectAsync(ct);
            return await DownloadDumpFromClientAsync(c, dump, localDir, ct);
        }
    }

    /// <summary>Dökümü geçici dosyaya indirir, SHA-256 sağlamasını doğrular, dosyayı işaretler ve hedefe atomik olarak taşır.
    /// Doğrulanamayan ya da yarım kalan indirme silinir.</summary>
    internal static async Task<string> DownloadDumpFromClientAsync(IRemoteClient c, PanelAgent.DbDump dump, string localDir, CancellationToken ct)
    {
        var file = Path.GetFileName(dump.Relative);
        // GetFileName drops any directories, so the dump can only land directly in localDir.
        if (string.IsNullOrEmpty(file) || !file.EndsWith(".sql.gz", StringComparison.Ordinal) || RemotePath.IsUnsafeName(file))
            throw new IOException(L10n.T("Beklenmeyen döküm adı: ") + dump.Relative);
        Directory.CreateDirectory(localDir);
        var target = Path.Combine(localDir, file);
        if (LocalPathSafety.ValidateRootChain(localDir, out var d) == null || LocalPathSafety.Validate(localDir, target, out d) == null)
            throw new IOException(L10n.T("Güvenlik: ") + d);

        if (File.Exists(target))
            LocalStaging.EnsureReplaceable(target);
        var (stage, fs) = LocalStaging.OpenStage(target);

        try
        {
            await using (fs.ConfigureAwait(false))
            {
                // önce tam yol, olmazsa göreli yol denenir; iptal yeniden denenmez
                try { await LocalStaging.DownloadToStreamAsync(c, dump.Path, fs, null, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    await LocalStaging.DownloadToStreamAsync(c, dump.Relative, fs, null, ct);
                }
                // This is checked after the download so the failed file is thrown away. Without a
                // full 64-character hash there is nothing to compare.
                if (dump.Sha256.Length != 64)
                    throw new IOException(L10n.T("Sunucudaki obnoTra ajanı eski (döküm sağlaması vermiyor); indirilen döküm doğrulanamadığı için silindi. Ajanı güncelleyin."));

                // The written bytes are flushed and the stream is rewound so the hash covers the
                // whole file from its start.
                await fs.FlushAsync(ct);
                fs.Position = 0;
                var got = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
                // The server's hex may be in either case, while the local hash is lowercase.
                if (!string.Equals(got, dump.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(L10n.T("İndirilen veritabanı dökümü sunucuda üretilenle aynı değil (sağlama tutmuyor); dosya silindi."));
            }
            // Cancellation is checked before commit so a cancelled download never replaces the
            // target.
            ct.ThrowIfCancellationRequested();
            // Paths are checked again because the folder may have changed during the download.
            if (LocalPathSafety.ValidateRootChain(localDir, out d) == null || LocalPathSafety.Validate(localDir, stage, out d) == null || LocalPathSafety.Validate(localDir, target, out d) == null)
                throw new IOException(L10n.T("Güvenlik: ") + d);
            Motw.Mark(stage);
            LocalStaging.Commit(stage, target);                                              // atomik değiştirme
            return target;
        }
        finally { LocalStaging.Discard(stage); Motw.MarkIfSafe(localDir, stage); }
    }
}
