namespace ObnoTra.Services.Remote;

/// <summary>
/// Seçenekler → Güvenilen sunucu anahtarları listesinin satırları: sabitlenmiş anahtarlar
/// (KnownHostKeys) ve known_hosts'tan içe aktarılıp henüz ilk bağlantıda eşleşmemiş ön onaylar
/// (PreApprovedHostKeys). Satır anahtarı kaldırmada geri verilir; <see cref="Bare"/> onu
/// sözlük anahtarına çevirir.
/// </summary>
public static class HostKeyRow
{
    /// <summary>Ön onay satırlarının anahtarına eklenen ek; Bare bunu atar.</summary>
    private static string Pending => " " + L10n.T("(known_hosts, onay bekliyor)");

    /// <summary>Kaldırılmak üzere işaretlenenler dışındaki satırlar, anahtara göre sıralı.</summary>
    public static List<KeyValuePair<string, string>> Rows(Settings s, ISet<string> removed)
    {
        var rows = s.KnownHostKeys.Where(k => !removed.Contains(k.Key)).ToList();
        foreach (var (host, keys) in s.PreApprovedHostKeys)
        {
            // A pinned host shows once, under its pin: the pre-approval was consumed by that pin
            // or no longer decides anything.
            if (keys is not { Count: > 0 } || s.KnownHostKeys.ContainsKey(host)) continue;
            var key = host + Pending;
            if (!removed.Contains(key)) rows.Add(new(key, string.Join(", ", keys)));
        }
        return rows.OrderBy(k => k.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>Satır anahtarından ekini atıp "host:port" (ya da "hedef@atlama") anahtarını verir.</summary>
    public static string Bare(string rowKey)
        => rowKey.EndsWith(Pending, StringComparison.Ordinal) ? rowKey[..^Pending.Length] : rowKey;
}
