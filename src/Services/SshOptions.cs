/*
 * Tunes an SSH.NET ConnectionInfo in place from Settings. It reorders and filters its cipher, MAC
 * and key-exchange dictionaries, can offer zlib compression, and can route the library's logging
 * to a callback. Defaults reads the library's built-in lists from a throwaway connection info, and
 * DefaultKeyFor supplies a fallback key file for sites that have none.
 */
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Compression;
using ObnoTra.Services.Remote;
using Microsoft.Extensions.Logging;
using LogLevel = ObnoTra.Services.Remote.LogLevel;

namespace ObnoTra.Services;

/// <summary>SSH şifreleme/MAC/anahtar değişimi seçimi + trafik izleme (PuTTY Advanced SSH ağacının gerçek denetimi)</summary>
public static class SshOptions
{
    /// <summary>Listede olup sözlükte bulunan algoritmalar verilen sırayla kalır; listede olmayanlar çıkarılır (hiçbiri bulunmazsa sözlüğe dokunulmaz)</summary>
    public static void ApplyOrder<T>(IDictionary<string, T> dict, string order)
    {
        var names = Parse(order);
        if (names.Length == 0) return;
        // Lookup uses the dictionary's own comparer, and case-insensitive Distinct keeps the first
        // spelling. Example: "aes256-ctr;foo;aes128-ctr" over {aes128-ctr, aes256-ctr, 3des-cbc}
        // leaves aes256-ctr then aes128-ctr; foo is ignored and 3des-cbc is dropped.
        var found = names.Where(dict.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (found.Count == 0) return;
        // Values are copied out before Clear, since the original entries are gone afterwards.
        var ordered = found.ToDictionary(k => k, k => dict[k]);
        dict.Clear();
        foreach (var kv in ordered)
            dict[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Semicolons, commas, newlines and spaces all separate names, so "a, b;c" gives [a, b, c] and
    /// null gives an empty array.
    /// </summary>
    public static string[] Parse(string list) => (list ?? "").Split([';', ',', '\n', ' '], StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

    /// <summary>Bu kütüphanenin yerleşik listeleri (mevcut öncelikle birebir aynı) — UI "Varsayılan" + karşılaştırma için</summary>
    public static (string Ciphers, string Macs, string Kex) Defaults()
    {
        // The host and credentials are placeholders; this object is only read for its default
        // lists and never connects.
        var probe = new PasswordConnectionInfo("localhost", "x", "x");
        return (string.Join(";", probe.Encryptions.Keys), string.Join(";", probe.HmacAlgorithms.Keys),
                string.Join(";", probe.KeyExchangeAlgorithms.Keys));
    }

    public static void Apply(Renci.SshNet.ConnectionInfo info, Settings s, Action<LogLevel, string>? log = null)
    {
        ApplyOrder(info.Encryptions, s.SshCipherOrder);
        ApplyOrder(info.HmacAlgorithms, s.SshMacOrder);
        ApplyOrder(info.KeyExchangeAlgorithms, s.SshKexOrder);
        if (s.SshCompression)
        {
            // PuTTY'nin çekirdekte olmayan 2. seçeneği: yerel zlib (openssh.com sunucular ister, standart sunucusuz kullanılamaz)
            Func<Compressor>? none = info.CompressionAlgorithms.TryGetValue("none", out var n) ? n : null;
            // Clearing drops any other compressors, so only the two zlib variants and, if it was
            // there, "none" remain, in that order of preference.
            info.CompressionAlgorithms.Clear();
            info.CompressionAlgorithms["zlib@openssh.com"] = () => new ZlibOpenSsh();
            info.CompressionAlgorithms["zlib"] = () => new Zlib();
            if (none != null) info.CompressionAlgorithms["none"] = none;
        }
        // Level 1 forwards Information and above, 2 or more adds Debug; with level 0 or no
        // callback the logger factory is left unchanged.
        if (s.SshLogLevel > 0 && log != null)
            info.LoggerFactory = new ForwardingLoggerFactory(log, s.SshLogLevel >= 2 ? Microsoft.Extensions.Logging.LogLevel.Debug : Microsoft.Extensions.Logging.LogLevel.Information);
    }

    /// <summary>Sitede özel anahtar dosyası yoksa ayarlardaki varsayılan anahtar dosyasını (mevcutsa) döner</summary>
    public static string? DefaultKeyFor(ObnoTra.Models.Site site, Settings s)
    {
        // Null means the site's own key file is used.
        if (!string.IsNullOrWhiteSpace(site.PrivateKeyFile)) return null;
        var candidate = (s.DefaultPrivateKeyFile ?? "").Trim();
        // A blank or missing default file also gives null.
        return candidate.Length > 0 && File.Exists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Bridges Microsoft.Extensions.Logging to the app's callback; AddProvider and Dispose do
    /// nothing.
    /// </summary>
    private sealed class ForwardingLoggerFactory : ILoggerFactory
    {
        private readonly Action<LogLevel, string> _log;
        private readonly Microsoft.Extensions.Logging.LogLevel _min;
        public ForwardingLoggerFactory(Action<LogLevel, string> log, Microsoft.Extensions.Logging.LogLevel min) => (_log, _min) = (log, min);
        public ILogger CreateLogger(string categoryName) => new Fwd(_log, _min, categoryName);
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        private sealed class Fwd : ILogger
        {
            private readonly Action<LogLevel, string> _log;
            private readonly Microsoft.Extensions.Logging.LogLevel _min;
            private readonly string _cat;
            /// <summary>
            /// The category keeps only its last dotted segment, so "Renci.SshNet.Session" becomes
            /// "Session".
            /// </summary>
            public Fwd(Action<LogLevel, string> log, Microsoft.Extensions.Logging.LogLevel min, string cat) { _log = log; _min = min; _cat = cat.Split('.')[^1]; }
            public IDisposable? BeginScope<TState>(TState state) => null;
            /// <summary>
            /// None is never logged, whatever the minimum level.
            /// </summary>
            public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel level) => level >= _min && level != Microsoft.Extensions.Logging.LogLevel.None;
            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> fmt)
            {
                if (!IsEnabled(level)) return;
                // Critical and Error map to Error, Warning to Warn, and everything else
                // (Information, Debug, Trace) to Info.
                var lv = level >= Microsoft.Extensions.Logging.LogLevel.Error ? LogLevel.Error
                    : level == Microsoft.Extensions.Logging.LogLevel.Warning ? LogLevel.Warn : LogLevel.Info;
                // The exception message, if any, is appended after a dash.
                _log(lv, $"SSH[{_cat}] {fmt(state, ex)}" + (ex != null ? " — " + ex.Message : ""));
            }
        }
    }
}
