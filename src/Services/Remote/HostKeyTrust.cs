using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ObnoTra.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace ObnoTra.Services.Remote;

/// <summary>
/// SSH/SFTP/SCP host key trust policy (TOFU).
///
/// Identity = normalized "HOST:PORT" (TrustHost canonicalizes the host).
/// Through a jump host with a network-relative target the identity is
/// "TARGET:PORT@BASTION:PORT"; otherwise the target's own "HOST:PORT" is used.
/// The jump-host trust site's plain "host:port" is kept as the legacy identity.
/// </summary>
public static class HostKeyTrust
{
    static readonly object Lock = new();

    /// <summary>
    /// Called after a successful TOFU pinning to persist settings. Can be replaced
    /// from outside so the policy can be tested without the real settings store.
    /// </summary>
    internal static Action SaveSettings = () => App.Settings.Save();

    /// <summary>
    /// First-contact prompt: ask the user before trusting a brand-new host key
    /// (shows fingerprint). If it returns false the handshake is refused and nothing is saved.
    /// While nobody is listening (unattended run) this stays null and TOFU runs as before.
    /// </summary>
    public static Func<FirstContact, bool>? Prompt;

    /// <summary>Candidate host key seen over SSH, shown to the user (HostPort e.g. example.com:22).</summary>
    public sealed record FirstContact(string HostPort, string KeyType, string Fingerprint);

    /// <summary>
    /// Headless/unattended run: when enabled (and first-contact confirmation is on),
    /// a host key that is neither pinned nor pre-approved is rejected instead of
    /// being pinned on first contact.
    /// </summary>
    public static bool RejectUnknown;

    /// <summary>
    /// The connection runs in an explicit trust session: a configured certificate
    /// authority for the host name does not block an uncertified key, which then
    /// falls back to the ordinary first-contact handling.
    /// </summary>
    public static bool ExplicitTrustSession;

    /// <summary>Identity for a direct target or the (jump host @ target) pair.</summary>
    public sealed record TrustId(string Key, string? Legacy);

    /// <summary>
    /// The "yes" letter of a localized "(yes/no)" choice at the end of a question,
    /// e.g. "(e/h)". Empty when it cannot be read or could be confused with a
    /// built-in yes/no letter.
    /// </summary>
    public static string LocalizedYes(string question)
    {
        bool Letter(string x) => x.Length is > 0 and <= 3 && !x.Any(char.IsWhiteSpace);

        // Math.Max picks whichever of the ASCII or full-width opening parenthesis occurs later,
        // and gives -1 when neither is present.
        var open = Math.Max(question.LastIndexOf('('), question.LastIndexOf('（'));
        if (open < 0) return "";
        // The closing bracket is searched only after the chosen opening one. Either width may
        // close, so a mixed pair such as "(e/h）" is accepted.
        var close = question.IndexOfAny(new[] { ')', '）' }, open);
        if (close < 0) return "";
        var parts = question[(open + 1)..close].Split('/');
        if (parts.Length != 2) return "";
        var yes = parts[0].Trim().ToLowerInvariant();
        var no = parts[1].Trim().ToLowerInvariant();
        if (!Letter(yes) || !Letter(no) || yes == no) return "";
        // A yes letter that equals a built-in no letter, or a no letter that equals a built-in yes
        // letter, would make answers ambiguous. For example "(e/h)" gives "e", "(j/n)" gives "j",
        // and "(y/e)" gives "".
        if (yes is "h" or "n" || no is "e" or "y") return "";
        return yes;
    }

    /// <summary>The "no" letter of a localized "(yes/no)" choice; empty when it cannot be read.</summary>
    public static string LocalizedNo(string question)
    {
        var open = Math.Max(question.LastIndexOf('('), question.LastIndexOf('（'));
        if (open < 0) return "";
        var close = question.IndexOfAny(new[] { ')', '）' }, open);
        if (close < 0) return "";
        var parts = question[(open + 1)..close].Split('/');
        if (parts.Length != 2) return "";
        var no = parts[1].Trim().ToLowerInvariant();
        // Unlike LocalizedYes, there is no check against built-in letters here, so "(y/e)" yields
        // "e". AcceptsYes relies on that to suppress the "e" fallback.
        if (no.Length is <= 0 or > 3 || no.Any(char.IsWhiteSpace)) return "";
        return no;
    }

    /// <summary>
    /// Whether an answer means "yes": "evet"/"yes" always, "e"/"y" unless the
    /// question uses that letter for "no", or the question's own localized yes letter.
    /// </summary>
    public static bool AcceptsYes(string answer, string question)
    {
        var a = answer.Trim().ToLowerInvariant();
        if (a is "evet" or "yes") return true;
        var no = LocalizedNo(question);
        // The built-in "e"/"y" are dropped when the question's own no letter is the same. With
        // "(s/e)", "e" is refused, "y" is accepted, and "s" is refused because LocalizedYes
        // returns "" for that question.
        bool FallbackOk(string letter) => no.Length == 0 || letter != no;
        if (FallbackOk("e") && a == "e") return true;
        if (FallbackOk("y") && a == "y") return true;
        var yes = LocalizedYes(question);
        return yes.Length > 0 && a == yes;
    }

    /// <summary>The pinned trust identity for a site, optionally via its jump host.</summary>
    public static TrustId IdFor(Site target, Site? bastion)
    {
        var trustSite = bastion is null ? target : JumpHost.TrustSiteFor(target, bastion);
        // Legacy is the trust site's host and port as written, not passed through TrustHost.
        var legacy = $"{trustSite.Host}:{trustSite.Port}";
        // The bastion is part of the key only for a network-relative target. The same target
        // address reached through two different bastions therefore has two separate pins.
        return new TrustId(
            bastion is not null && JumpHost.IsNetworkRelative(target.Host)
                ? $"{TrustHost(target.Host)}:{target.Port}@{TrustHost(bastion.Host)}:{bastion.Port}"
                : $"{TrustHost(target.Host)}:{target.Port}",
            legacy);
    }

    /// <summary>
    /// Normalize a host for trust-identity matching: surrounding IPv6 brackets
    /// stripped, an IPv6 address written in its canonical form, and the result
    /// lowercased.
    /// </summary>
    public static string TrustHost(string host)
    {
        var v = (host ?? "").Trim();
        if (v.Length > 1 && v[0] == '[' && v[^1] == ']') v = v[1..^1];
        // The ':' test keeps IPv4 and host names out of IP parsing. An IPv6 literal is
        // re-rendered, so "2001:DB8:0:0:0:0:0:1" and "[2001:db8::1]" both become "2001:db8::1".
        if (v.Contains(':') && IPAddress.TryParse(v, out var ip)
            && ip.AddressFamily == AddressFamily.InterNetworkV6) v = ip.ToString();
        return v.ToLowerInvariant();
    }

    /// <summary>
    /// Canonical TrustId.Key form of a stored key: "host:port" or
    /// "target:port@bastion:port", each endpoint canonicalized. Returns null when
    /// an endpoint cannot be parsed.
    /// </summary>
    public static string? NormalizeKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // '@' cannot appear in the authority atoms themselves
        var at = raw.LastIndexOf('@');
        if (at < 0) return CanonicalNetEndpoint(raw);
        var target = CanonicalNetEndpoint(raw[..at]);
        var bastion = CanonicalNetEndpoint(raw[(at + 1)..]);
        return target is null || bastion is null ? null : target + "@" + bastion;
    }

    /// <summary>
    /// Parse an endpoint atom: "host:port" or "[host]:port" → "host:port"
    /// (TrustHost-normalized host, decimal port 1..65535). Null when malformed.
    /// </summary>
    internal static string? CanonicalNetEndpoint(string s)
    {
        s = s.Trim();
        string host, ports;
        if (s.StartsWith('['))
        {
            var rb = s.IndexOf(']');
            // rb < 2 rejects "[]". The port must follow "]:" directly, so "[::1]:22" parses but
            // "[::1]22" does not.
            if (rb < 2 || rb + 1 >= s.Length || s[rb + 1] != ':') return null;
            host = s[1..rb];
            ports = s[(rb + 2)..];
        }
        else
        {
            // The last colon splits host from port, so an unbracketed IPv6 key such as "::1:22"
            // (the form TrustHost produces) gives host "::1" and port 22. A leading colon leaves
            // an empty host and is refused.
            var c = s.LastIndexOf(':');
            if (c <= 0) return null;
            host = s[..c];
            ports = s[(c + 1)..];
        }
        // NumberStyles.None refuses signs and surrounding blanks, but leading zeros parse:
        // "host:022" becomes "host:22".
        if (!int.TryParse(ports, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535) return null;
        var canonicalHost = TrustHost(host);
        return canonicalHost.Length > 0 ? canonicalHost + ":" + port : null;
    }

    /// <summary>
    /// Pinned SHA256 fingerprints for an identity: its key, any legacy host:port
    /// entry and any entry that normalizes to the key.
    /// </summary>
    public static List<string> Pins(Settings st, TrustId id)
    {
        var pins = new List<string>(2);
        foreach (var (k, v) in st.KnownHostKeys)
        {
            if (string.IsNullOrEmpty(v)) continue;
            // One stored entry is added once even if it matches by several tests. Different
            // renderings of the same identity can each add a pin, so the list may hold duplicates
            // or disagreeing values.
            if (k == id.Key || (id.Legacy is not null && k == id.Legacy)
                || NormalizeKey(k) == id.Key) pins.Add(v);
        }
        return pins;
    }

    /// <summary>
    /// Non-lossy canonicalization of KnownHostKeys: entries that normalize to the
    /// same key are merged into their canonical rendering only when they all agree
    /// on one fingerprint — ambiguous groups stay untouched.
    /// Returns the number of merged groups.
    /// </summary>
    public static int MigrateKnownHostKeys(Dictionary<string, string> known)
    {
        var merged = 0;
        foreach (var group in known
            .Where(kv => !string.IsNullOrEmpty(kv.Value))
            .GroupBy(kv => NormalizeKey(kv.Key) ?? kv.Key, StringComparer.Ordinal)
            .ToList())
        {
            // A lone entry already in canonical form is skipped and not counted.
            // {"Example.com:22": fp} is rewritten to "example.com:22" and counts as one merge.
            if (group.Count() == 1 && group.First().Key == group.Key) continue;
            var fingerprints = group.Select(kv => kv.Value).Distinct(StringComparer.Ordinal).ToList();
            if (fingerprints.Count != 1) continue; // ambiguous — stays as is
            foreach (var kv in group.ToList()) known.Remove(kv.Key);
            // This is written after the removals, so a canonical key that was itself a group
            // member ends up holding the agreed fingerprint.
            known[group.Key] = fingerprints[0];
            merged++;
        }
        return merged;
    }

    /// <summary>Explicit removal of every pin answering to this identity — the
    /// current key AND any legacy plain host:port entry. Also forgets a strict marker.</summary>
    public static void Forget(Settings st, TrustId id)
    {
        foreach (var k in st.KnownHostKeys.Keys.ToList())
            if (k == id.Key || (id.Legacy is not null && k == id.Legacy)
                || NormalizeKey(k) == id.Key) st.KnownHostKeys.Remove(k);
        st.StrictHostKeys?.RemoveAll(k => k == id.Key || (id.Legacy is not null && k == id.Legacy)
            || NormalizeKey(k) == id.Key);
    }

    /// <summary>Strictly-pinned markers: the key was explicitly set (host-key prompt,
    /// --host-key, trust) and must never be silently replaced by TOFU.</summary>
    public static void MarkStrict(Settings st, TrustId id)
    {
        st.StrictHostKeys ??= new List<string>();
        // An equivalent marker under a legacy or differently written key already counts, so no
        // duplicate is added.
        if (!IsStrict(st, id)) st.StrictHostKeys.Add(id.Key);
    }

    /// <summary>
    /// True when a strict marker answers to this identity (its key, legacy entry
    /// or an equivalent rendering).
    /// </summary>
    public static bool IsStrict(Settings st, TrustId id)
        => st.StrictHostKeys?.Any(k => k == id.Key || (id.Legacy is not null && k == id.Legacy)
            || NormalizeKey(k) == id.Key) == true;

    // -------- known_hosts ingestion --------

    /// <summary>Outcome of matching a server key against imported known_hosts entries.</summary>
    public enum PreApproval { None, Match, Mismatch }

    /// <summary>
    /// Strict host confirmation vs a set of pre-approved keys for this
    /// host:port. Empty set = no pre-approval (TOFU as usual).
    /// hostKeyBlob is the raw SSH key blob; when given, key type and fingerprint
    /// must both match, otherwise the fingerprint alone decides.
    /// </summary>
    public static PreApproval CheckPreApproved(Settings settings, string hostPort, byte[]? hostKeyBlob, string fp)
    {
        if (!settings.PreApprovedHostKeys.TryGetValue(hostPort, out var allowed)
            || allowed is not { Count: > 0 })
            return PreApproval.None;
        var actual = BlobKeyType(hostKeyBlob);
        foreach (var entry in allowed)
        {
            // Entries are "TYPE FINGERPRINT", split at the first space. An entry with no type
            // before the space is skipped.
            var sp = entry.IndexOf(' ');
            if (sp <= 0) continue;
            var hash = entry[(sp + 1)..];
            var type = entry[..sp];
            if (hash != fp) continue;
            // no blob available → fingerprint match alone
            if (actual is null || type == actual) return PreApproval.Match;
        }
        // Mismatch is returned whenever a non-empty list exists but no entry matched, including
        // when every entry was skipped as malformed.
        return PreApproval.Mismatch;
    }

    /// <summary>Key type in the raw SSH key blob: length-prefixed printable ASCII string first.</summary>
    public static string? BlobKeyType(byte[]? blob)
    {
        if (blob is null || blob.Length < 11) return null;
        var nameLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(blob);
        // The name length must be 1..64 and fit inside the blob. The sum cannot overflow uint
        // because nameLen is capped first.
        if (nameLen == 0 || nameLen > 64 || 4u + nameLen > (uint)blob.Length) return null;
        var t = System.Text.Encoding.ASCII.GetString(blob, 4, (int)nameLen);
        // Only '!'..'~' are allowed, so a name containing a space or control byte is treated as
        // unreadable.
        return t.All(ch => ch is >= '!' and <= '~') ? t : null;
    }

    /// <summary>
    /// Host-key algorithms that can carry a key of the given blob type: an RSA key
    /// ("ssh-rsa") may be negotiated as rsa-sha2-512, rsa-sha2-256 or ssh-rsa.
    /// </summary>
    private static IEnumerable<string> AlgorithmsFor(string blobType)
        => blobType == "ssh-rsa" ? (IEnumerable<string>)["rsa-sha2-512", "rsa-sha2-256", "ssh-rsa"] : [blobType];

    /// <summary>
    /// When pre-approved key(s) exist for this host:port, restrict host key
    /// negotiation to their algorithms only. No-op when a certificate authority
    /// covers the host name, when the identity is already pinned, or when none of
    /// the offered algorithms would remain.
    /// </summary>
    public static void RestrictToPreApproved(ConnectionInfo info, TrustId id, string? certHost = null)
    {
        // A configured authority owns this endpoint: restricting negotiation to imported
        // plain key lines could veto the very server that the authority admits.
        try
        {
            // Any failure while looking up authorities is swallowed, and negotiation is then
            // restricted as if no authority existed.
            if (SshHostCa.AuthoritiesFor(App.Settings, certHost ?? HostOfKey(id.Key)).Count > 0) return;
        }
        catch { }
        List<string> allowed;
        lock (Lock)
        {
            // Only the exact identity key is looked up here, not legacy or equivalent renderings.
            if (!App.Settings.PreApprovedHostKeys.TryGetValue(id.Key, out var list)
                || list is not { Count: > 0 })
                return;
            allowed = list;
        }
        // A configured pin owns the endpoint: restricting the handshake to the imported
        // algorithms would turn a server key-type change into a key-exchange failure
        // instead of the clean key-mismatch rejection.
        if (Pins(App.Settings, id).Count > 0) return;
        // For example, entries "ssh-rsa …" and "ssh-ed25519 …" leave rsa-sha2-512, rsa-sha2-256,
        // ssh-rsa and ssh-ed25519 negotiable.
        var wanted = allowed
            .Select(e => { var sp = e.IndexOf(' '); return sp <= 0 ? "" : e[..sp]; })
            .Where(t => t.Length > 0)
            .ToHashSet(StringComparer.Ordinal)
            .SelectMany(AlgorithmsFor)
            .ToHashSet(StringComparer.Ordinal);
        var algos = info.HostKeyAlgorithms;
        if (!algos.Keys.Any(wanted.Contains)) return; // nothing would remain — leave negotiation as is
        foreach (var k in algos.Keys.ToList())
            if (!wanted.Contains(k)) ((IDictionary<string, Func<byte[], KeyHostAlgorithm>>)algos).Remove(k);
    }

    /// <summary>
    /// Host-key verification for a direct connection: revoked keys are refused,
    /// host certificates are evaluated against configured authorities, a pinned
    /// key must match, imported known_hosts entries are checked, and an unknown
    /// key is pinned on first contact (TOFU) unless refused.
    /// </summary>
    public static void Verify(Site site, HostKeyEventArgs e, Action<LogLevel, string>? log)
    {
        // The certificate host name is site.Host as configured, not the TrustHost form.
        Verify(IdFor(site, null), e, log, site.Host);
    }

    /// <summary>Verify against an explicit identity (target@bastion through a jump host).</summary>
    public static void Verify(TrustId id, HostKeyEventArgs e, Action<LogLevel, string>? log,
        // null → the host part of the identity key
        string? certHost = null)
    {
        var key = id.Key;
        var fp = e.FingerPrintSHA256 ?? "";
        // One lock serializes checks and changes to the shared settings stores across concurrent
        // connections.
        lock (Lock)
        {
            // a revoked key is refused on every path
            if (App.Settings.SshRevokedKeys?.Contains(fp) == true)
            {
                e.CanTrust = false; log?.Invoke(
                    LogLevel.Error,
                    string.Format(L10n.T("SUNUCU ANAHTARI İPTAL EDİLMİŞ ({0}): SHA256:{1} iptal listesinde (Seçenekler → Güvenlik → Güvenilen sunucular). Bağlantı kurulmadı."), key, fp));
                return;
            }
            // certified server: the authority decides unless a strict pin disagrees
            if (e.Certificate is not null)
            {
                var certHostName = certHost ?? HostOfKey(key);
                var v = SshHostCa.Evaluate(App.Settings, certHostName, e, null);
                if (v.Decision == SshHostCa.CertDecision.Trusted)
                {
                    // an explicit (strict) pin is the stricter binding and cannot be overridden
                    var certPins = HostKeyTrust.IsStrict(App.Settings, id) ? Pins(App.Settings, id) : [];
                    if (certPins.Count > 0 && certPins.Any(p => p != fp))
                    {
                        e.CanTrust = false;
                        log?.Invoke(
                            LogLevel.Error,
                            string.Format(L10n.T("SUNUCU ANAHTARI açık (katı) sabitle UYUŞMUYOR ({0}): beklenen SHA256:{1}, gelen SHA256:{2}. Sertifika yetkilisi kararı açık sabiti aşamaz; bağlantı kurulmadı."), key, certPins.First(p => p != fp), fp));
                        return;
                    }

                    e.CanTrust = true;
                    log?.Invoke(
                        LogLevel.Info,
                        string.Format(L10n.T("Sunucu anahtarı sertifika yetkilisiyle doğrulandı ({0}): CA SHA256:{1}{2}, sertifika no {3}, geçerlilik sonu {4:u}. Anahtar SHA256:{5}"), key, v.CaFingerprint, string.IsNullOrEmpty(v.Authority?.Note) ? "" : " (" + v.Authority.Note + ")", e.Certificate.Serial, SshHostCa.CertDate(e.Certificate.ValidBefore), fp));
                    return;
                }

                if (v.Decision == SshHostCa.CertDecision.Rejected)
                {
                    e.CanTrust = false;
                    log?.Invoke(
                        LogLevel.Error,
                        string.Format(L10n.T("SUNUCU SERTİFİKASI REDDEDİLDİ ({0}): {1}. CA SHA256:{2}; anahtar SHA256:{3}. Bağlantı kurulmadı."), key, v.Reason, v.CaFingerprint ?? "?", fp));
                    return;
                }

                // Any other certificate decision falls through to pins, pre-approval and first
                // contact.
                log?.Invoke(LogLevel.Info, string.Format(L10n.T("Sunucu sertifika sundu ama {0}; anahtar olağan yolla (bilinen anahtar / ilk temas) doğrulanıyor."), v.Reason));
            }

            var known = App.Settings.KnownHostKeys;
            // a pinned identity never changes silently: a different key is refused until the pin is reset
            var pins = Pins(App.Settings, id);
            if (pins.Count > 0)
            {
                // Every pin found must equal the key. If equivalent renderings hold different
                // fingerprints, the connection is refused.
                if (pins.All(p => p == fp))
                {
                    e.CanTrust = true;
                    return;
                }
                var existing = pins.First(p => p != fp);
                e.CanTrust = false;
                log?.Invoke(
                    LogLevel.Error,
                    string.Format(L10n.T("SUNUCU ANAHTARI DEĞİŞTİ ({0})! Olası ortadaki-adam saldırısı. Beklenen SHA256:{1} — gelen SHA256:{2}. Değişiklik kasıtlıysa bilinen anahtarı sıfırlayın (Site Yöneticisi → Gelişmiş; komut satırında: obnotra trust ADRES)."), key, existing, fp));
                return;
            }
            // imported known_hosts entries for this identity
            switch (CheckPreApproved(App.Settings, key, e.HostKey, fp))
            {
            case PreApproval.Match:
                known[key] = fp;
                // the matched pre-approval is consumed once the key is pinned
                App.Settings.PreApprovedHostKeys.Remove(key, out var rest);
                e.CanTrust = true;
                var saved = true;
                try { SaveSettings(); }
                catch { saved = false; }
                if (saved)
                {
                    log?.Invoke(LogLevel.Info, string.Format(L10n.T("Sunucu anahtarı içe aktarılan known_hosts kaydıyla eşleşti ve sabitlendi {0} SHA256:{1}"), key, fp));
                    return;
                }
                // save failed: undo the pin and restore the pre-approval so the next connection retries
                known.Remove(key);
                if (rest is not null) App.Settings.PreApprovedHostKeys[key] = rest;
                log?.Invoke(LogLevel.Error, string.Format(L10n.T("Sunucu anahtarı içe aktarılan known_hosts kaydıyla eşleşti ama KAYDEDİLEMEDİ (disk hatası?) {0} SHA256:{1}. Bu oturumda güveniliyor; sabitleme sonraki bağlantıda yeniden denenecek."), key, fp));
                return;
            case PreApproval.Mismatch:
                e.CanTrust = false;
                log?.Invoke(LogLevel.Error, string.Format(L10n.T("SUNUCU ANAHTARI içe aktarılan known_hosts kaydıyla UYUŞMUYOR ({0})! Olası ortadaki-adam saldırısı. Gelen SHA256:{1}. Anahtar gerçekten değiştiyse Seçenekler → Güvenlik'ten bu kaydı silin."), key, fp));
                return;
            }
            // a certificate authority is configured for this host name: an uncertified
            // or unrecognized key is not accepted outside an explicit trust session
            if (!ExplicitTrustSession
                && SshHostCa.AuthoritiesFor(App.Settings, certHost ?? HostOfKey(key)).Count > 0)
            {
                e.CanTrust = false;
                log?.Invoke(LogLevel.Error, string.Format(L10n.T("Bu sunucu adı için sertifika yetkilisi tanımlı ({0}); sertifikasız ya da tanınmayan yetkilinin anahtarı kabul edilmez. SHA256:{1}. Anahtar meşruysa açıkça sabitleyin (obnotra trust ADRES ya da --host-key) ya da adı yetkilinin kapsamından dışlayın (! deseni)."), key, fp));
                return;
            }
            // RejectUnknown has no effect while AskOnFirstContact is off, and the key is then
            // pinned silently below.
            if (RejectUnknown && App.Settings.AskOnFirstContact)
            {
                e.CanTrust = false;
                log?.Invoke(LogLevel.Error, string.Format(L10n.T("Bilinmeyen sunucu anahtarı ({0}) — gözetimsiz çalışmada ilk bağlantı kabul edilmez. Parmak izini bir kez onaylayın: obnoTra penceresinden bağlanarak ya da komut satırında obnotra trust ADRES veya --host-key SHA256:{1} ile. SHA256:{1}"), key, fp));
                return;
            }
            // ask the user on first contact; if refused the connection is not opened and nothing is saved
            if (Prompt is { } prompt && App.Settings.AskOnFirstContact)
            {
                bool accepted;
                // An exception from the prompt counts as a refusal.
                try { accepted = prompt(new FirstContact(key, e.HostKeyName ?? "", fp)); }
                catch { accepted = false; }
                if (!accepted)
                {
                    e.CanTrust = false;
                    log?.Invoke(LogLevel.Error, string.Format(L10n.T("Sunucu anahtarı kullanıcı tarafından reddedildi ({0}) SHA256:{1}"), key, fp));
                    return; // do not retain TOFU store
                }
            }
            // This is also reached when there is no prompt or first-contact asking is off, which
            // means silent TOFU.
            known[key] = fp;
            var saved2 = true;
            try { SaveSettings(); }
            catch { saved2 = false; }
            // The key is trusted for this session whether or not saving succeeded.
            e.CanTrust = true;
            // settings were loaded from a corrupt file: known keys may be lost, so warn
            if (Settings.LoadError)
            {
                log?.Invoke(LogLevel.Warn, string.Format(L10n.T("DİKKAT: Ayar dosyası bozuk yüklendiği için bilinen sunucu anahtarları kaybolmuş olabilir; {0} ilk-kullanım gibi kabul edildi (parmak izini doğrulayın). SHA256:{1}"), key, fp));
                return;
            }
            if (saved2)
            {
                log?.Invoke(LogLevel.Info, string.Format(L10n.T("Sunucu anahtarı ilk kez kaydedildi (TOFU) {0} SHA256:{1}"), key, fp));
                return;
            }
            log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Sunucu anahtarı KAYDEDİLEMEDİ (disk hatası?) {0}. Bu oturumda güveniliyor ama sabitlenemedi; sonraki bağlantı yeniden ilk-kullanım sayılır."), key));
        }
    }

    internal static string HostOfKey(string key)
    {
        var at = key.LastIndexOf('@'); // "target@bastion" — the target part
        if (at >= 0) key = key[..at];
        if (key.StartsWith('[')) // "[host]:port" / "[host]"
        {
            var rb = key.IndexOf(']');
            if (rb > 0) return key[1..rb];
        }
        var c = key.LastIndexOf(':');
        return c > 0 ? key[..c] : key; // plain host:port / host
    }
}
