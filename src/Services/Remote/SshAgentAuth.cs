/*
 * Sets up SSH authentication through a running agent. The transport is chosen from the platform
 * and the site's agent source, and the agent's public keys are listed. Load picks either the key
 * configured for the site or the supported keys in agent order within the MaxKeys limits. It then
 * fills a fixed array of slots so that each key's algorithms sign through the same agent client.
 * The static timeouts are copied into each client as it is created.
 */
using System.Runtime.InteropServices;

namespace ObnoTra.Services.Remote;

/// <summary>Agent ile kimlik doğrulamasında kullanılacak anahtar setini kurar.
/// ssh-agent ya da Pageant'a bağlanıp public key'leri listeler (private key asla okunmaz),
/// seçime göre slot'lara dağıtır ve her slot'a o anahtarla agent üzerinden imzalayan
/// host algoritmalarını bağlar.</summary>
public static class SshAgentAuth
{
    /// <summary>
    /// These are read only when NewClient builds a client, so changing them affects later clients,
    /// not ones already created.
    /// </summary>
    internal static TimeSpan ListTimeout = TimeSpan.FromSeconds(10);
    internal static TimeSpan SignTimeout = TimeSpan.FromSeconds(60);

    public const int MaxKeys = 5;
    public const int MaxAttempts = 5;

    /// <summary>
    /// Example: " sha256:AbC= " is trimmed, loses its prefix case-insensitively and its trailing
    /// '=' padding, and becomes "SHA256:AbC". Load compares the result with == against the listed
    /// fingerprints.
    /// </summary>
    public static string NormalizeFingerprint(string s)
    {
        s = s.Trim();
        if (s.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        return "SHA256:" + s.TrimEnd('=');
    }

    private static SshAgentClient NewClient(SshAgentSource source) => new(Resolve(source)) { ListTimeout = ListTimeout, SignTimeout = SignTimeout };

    /// <summary>Agent endpoint'i: Windows → seçimdeki soket (Otomatik ise açık ssh-agent), yoksa Pageant;
    /// Linux/macOS → SSH_AUTH_SOCK.</summary>
    public static ISshAgentTransport Resolve(SshAgentSource source)
    {
        // Off Windows, OpenSsh and the automatic choice both use the SSH_AUTH_SOCK socket, and
        // Pageant is rejected.
        if (!OperatingSystem.IsWindows())
        {
            if (source == SshAgentSource.Pageant)
                throw new SshAgentException(L10n.T("Pageant yalnız Windows'ta vardır."));
            var sock = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
            if (string.IsNullOrWhiteSpace(sock))
                throw new SshAgentException(L10n.T("SSH agent bulunamadı: SSH_AUTH_SOCK tanımlı değil (eval $(ssh-agent) ve ssh-add)."));
            return new UnixSocketAgentTransport(sock);
        }
        // The pipe transport is built before the switch, even when Pageant is chosen. The
        // automatic choice tries the pipe first, then Pageant, and throws if neither exists.
        var openssh = new PipeAgentTransport(PipeAgentTransport.PipeFromEnvironment());
        return source switch
        {
            SshAgentSource.OpenSsh => openssh,
            SshAgentSource.Pageant => new PageantTransport(),
            // Otomatik: açık ssh-agent → Pageant
            _ => openssh.Exists() ? openssh
                : PageantTransport.Exists() ? new PageantTransport()
                : throw new SshAgentException(L10n.T("SSH agent bulunamadı: Windows 'OpenSSH Authentication Agent' hizmeti ya da Pageant çalışmıyor.")),
        };
    }

    /// <summary>Agent'taki anahtarlar (uygunluk etiketli) — seçim UI'ı için.</summary>
    public static IReadOnlyList<SshAgentKey> ListKeys(SshAgentSource source)
        => NewClient(source).ListKeys();

    /// <summary>Her biri bir anahtar denemesi için <see cref="MaxKeys"/> adet boş slot.</summary>
    internal static AgentKeySlot[] NewSlots() =>
        Enumerable.Range(0, MaxKeys).Select(_ => new AgentKeySlot()).ToArray();

    internal static void Load(Models.Site site, AgentKeySlot[] slots, Action<LogLevel, string>? log = null)
    {
        var client = NewClient(site.SshAgentSource);
        var keys = client.ListKeys();
        if (keys.Count == 0)
            throw new SshAgentException(string.Format(L10n.T("{0} içinde anahtar yok (ya da agent kilitli). Anahtarı agent'a ekleyin (ssh-add / Pageant → Add Key)."), client.Label));

        List<SshAgentKey> use;
        // A configured fingerprint yields exactly one key. An unknown or unsupported key throws
        // instead of falling back to the other keys.
        if (!string.IsNullOrWhiteSpace(site.SshAgentKey))
        {
            var want = NormalizeFingerprint(site.SshAgentKey);
            var sel = keys.FirstOrDefault(k => k.Fingerprint == want)
                ?? throw new SshAgentException(string.Format(L10n.T("Seçilen anahtar ({0}) {1} içinde yok. Agent'taki anahtarlar: {2}"), site.SshAgentKey, client.Label, string.Join(", ", keys.Select(k => k.Fingerprint))));
            if (!sel.Supported)
                throw new SshAgentException(string.Format(L10n.T("Seçilen anahtar türü ({0}) bu sürümde agent ile desteklenmiyor."), sel.Type));
            use = [sel];
        }
        else
        {
            foreach (var k in keys.Where(k => !k.Supported))
                log?.Invoke(LogLevel.Warn, L10n.T("Agent anahtarı atlandı (tür desteklenmiyor): ") + k);
            var supported = keys.Where(k => k.Supported).ToList();
            if (supported.Count == 0)
                throw new SshAgentException(string.Format(L10n.T("{0} içindeki anahtarların hiçbiri desteklenen türde değil (ed25519, ecdsa, rsa)."), client.Label));
            // Anahtar sırasını koru; hem anahtar sayısı hem toplam algoritma sayısı MaxKeys'i aşmasın.
            use = [];
            var algCount = 0;
            foreach (var k in supported)
            {
                if (use.Count >= MaxKeys) break;
                // Example with MaxKeys 5: keys with 2, 2 and 3 algorithms give algCount 4 after
                // two keys. The third would make 7, so the loop stops. It breaks rather than
                // skips, so a later smaller key is never tried and the order is kept.
                if (algCount + k.Algorithms.Count > MaxKeys) break;
                use.Add(k);
                algCount += k.Algorithms.Count;
            }
            // The warning fires whenever some supported key was left out, whether the key count or
            // the algorithm count limited it.
            if (use.Count < supported.Count)
                log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Agent'ta {0} anahtar var; ilk {1} tanesi denenecek (sunucular çok denemede bağlantıyı keser). Site ayarında anahtar seçin."), supported.Count, use.Count));
        }

        // Slot i gets key i's algorithms. Slots past use.Count are set to empty arrays, which
        // clears algorithms from an earlier Load. If slots is shorter than use, the extra keys get
        // no slot.
        for (var i = 0; i < slots.Length; i++)
            slots[i].HostKeyAlgorithms = i < use.Count
                ? use[i].Algorithms.Select(a => (Renci.SshNet.Security.HostAlgorithm)new AgentHostAlgorithm(a.alg, a.flags, use[i], client)).ToArray()
                : [];
        log?.Invoke(LogLevel.Info, string.Format(L10n.T("{0} ile kimlik doğrulanacak: {1}"), client.Label, string.Join("; ", use.Select(k => k.ToString()))));
    }
}
