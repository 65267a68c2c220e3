using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace ObnoTra.Services.Remote;

/// <summary>
/// SFTP sunucu kimliği için OpenSSH konak sertifikası denetimi (<see cref="Evaluate"/>),
/// sertifika yetkilisi kapsam desenleri ve known_hosts yetki satırlarının içeri aktarımı.
/// </summary>
public static class SshHostCa
{
    /// <summary>OpenSSH sertifika algoritma adlarına eklenen sonek.</summary>
    const string CertSuffix = "-cert-v01@openssh.com";

    /// <summary>Kabul edilen CA anahtar türleri.</summary>
    public static readonly string[] AcceptedCaKeyTypes =
        { "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ssh-rsa" };
    /// <summary>Kabul edilen CA imza algoritmaları; SHA-1 (ssh-rsa) imzası listede yok.</summary>
    public static readonly string[] AcceptedCaSignatureAlgorithms =
        { "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-256", "rsa-sha2-512" };
    const int MaxPatterns = 32;
    /// <summary>Sertifika/CA dosyası boyut sınırı (bayt).</summary>
    public const int MaxCertFileBytes = 65536;
    /// <summary>Normalleştirilmiş desende izin verilen karakterler.</summary>
    static readonly System.Text.RegularExpressions.Regex PatternChars =
        new(@"^[A-Za-z0-9._\-:*?]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>İmza algoritması adına göre CA anahtarından doğrulayıcı kuran yapıcılar.</summary>
    static readonly IDictionary<string, System.Func<byte[], KeyHostAlgorithm>> VerifierAlgorithms = BuildVerifiers();

    /// <summary>Renci'nin varsayılan konak anahtarı algoritmalarından kabul edilen imza
    /// algoritmalarının yapıcılarını toplar.</summary>
    static IDictionary<string, System.Func<byte[], KeyHostAlgorithm>> BuildVerifiers()
    {
        // This connection info is only read for its default host key algorithm table; it is never
        // connected.
        var ci = new ConnectionInfo("localhost", "dogrulayici", new NoneAuthenticationMethod("dogrulayici"));
        var dict = new Dictionary<string, System.Func<byte[], KeyHostAlgorithm>>(System.StringComparer.Ordinal);
        foreach (var sigAlg in AcceptedCaSignatureAlgorithms)
        {
            // Algorithms the library does not offer get no verifier, and VerifyCaSignature then
            // returns false for them.
            if (ci.HostKeyAlgorithms.TryGetValue(sigAlg, out var f)) dict[sigAlg] = f;
        }
        return dict;
    }

    /// <summary>Genel anahtar satırını ayrıştırır (tür base64 [yorum]); yalnız kabul edilen CA anahtar türleri.</summary>
    public static bool TryParsePublicKey(string? line, out string type, out byte[] blob, out string comment, out string? error)
    {
        type = "";
        blob = System.Array.Empty<byte>();
        comment = "";
        error = null;
        // At most three fields are taken, so a comment may contain spaces.
        var fields = (line ?? "").Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 2) { error = L10n.T("Genel anahtar satırı 'tür base64 [yorum]' biçiminde olmalı."); return false; }
        type = fields[0];
        if (!AcceptedCaKeyTypes.Contains(type)) { error = L10n.T("Desteklenmeyen CA anahtar türü:") + " " + Short(type); return false; }
        // The length is capped before base64 decoding to bound the allocation.
        if (fields[1].Length > 16384) { error = L10n.T("Anahtar çok uzun."); return false; }
        try { blob = System.Convert.FromBase64String(fields[1]); }
        catch (System.FormatException) { error = L10n.T("Anahtar gövdesi base64 değil."); return false; }
        // The type inside the blob must equal the declared type, so a line cannot relabel a key.
        if (HostKeyTrust.BlobKeyType(blob) != type)
        { error = L10n.T("Anahtar gövdesindeki tür satırdaki türle uyuşmuyor."); return false; }
        comment = fields.Length > 2 ? fields[2].Trim() : "";
        return true;
    }

    /// <summary>Anahtar gövdesinin SHA256 parmak izi, base64 dolgusuz.</summary>
    public static string Fingerprint(byte[] blob)
        => System.Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(blob)).TrimEnd('=');

    /// <summary>Depolanan CA kaydının parmak izi; gövdesi ayrıştırılamıyorsa null.</summary>
    public static string? Fingerprint(SshCertAuthority ca)
    {
        try
        {
            var blob = System.Convert.FromBase64String(ca.KeyBase64);
            // A stored type that disagrees with its blob yields null, so that record is never a
            // candidate in Evaluate or AuthoritiesFor.
            return HostKeyTrust.BlobKeyType(blob) == ca.KeyType ? Fingerprint(blob) : null;
        }
        catch { return null; }
    }

    /// <summary>Sunucu adı deseni(ler)ini doğrular: karakter kataloğu, en fazla
    /// <see cref="MaxPatterns"/> desen, en az bir olumlu desen.</summary>
    public static bool ValidatePatterns(string? patterns, out string? error)
    {
        error = null;
        var pats = SplitPatterns(patterns);
        if (pats.Count == 0) { error = L10n.T("En az bir sunucu adı deseni gerekli (ör. *.ornek.com)."); return false; }
        if (pats.Count > MaxPatterns) { error = string.Format(L10n.T("En çok {0} desen."), MaxPatterns); return false; }
        bool positive = false;
        foreach (var p in pats)
        {
            bool neg = p.StartsWith('!');
            var body = neg ? p[1..] : p;
            // Bracketed host:port patterns are refused.
            if (body.Contains('[') || body.Contains(']'))
            { error = L10n.T("Kapılı desen ([ad]:kapı) desteklenmez; kapsam her kapıya uygulanırdı:") + " " + Short(p); return false; }
            var norm = NormalizePattern(body);
            // The length and character checks run on the normalized form; 253 is the DNS name
            // length limit.
            if (norm is null || norm.Length > 253 || norm.Length == 0 || !PatternChars.IsMatch(norm))
            { error = L10n.T("Geçersiz desen:") + " " + Short(p); return false; }
            if (!neg)
            {
                // A pattern made only of wildcards and dots, such as "*.*", is refused.
                if (norm.All(c => c is '*' or '.' or '?'))
                { error = L10n.T("Yalnız jokerden oluşan desen her sunucuya yetki verir; kabul edilmez:") + " " + Short(p); return false; }
                // Jokerli desen, son jokerden sonra en az iki etiketli jokersiz bir sonek taşımalı.
                if (norm.IndexOfAny(new[] { '*', '?' }) >= 0)
                {
                    // Takes the text after the last wildcard, which must begin with a dot, hold no
                    // colon and have two or more labels. For example, "*.ornek.com" gives
                    // ".ornek.com" and passes. "*.com" gives ".com" (one label), "10.0.0.*" gives
                    // "" and "a*b.ornek.com" gives "b.ornek.com" (no leading dot), and all three
                    // are rejected.
                    var lastStar = norm[(norm.LastIndexOfAny(new[] { '*', '?' }) + 1)..];
                    if (!lastStar.StartsWith('.') || lastStar.Contains(':') || lastStar.Split('.', StringSplitOptions.RemoveEmptyEntries).Length < 2)
                    { error = L10n.T("Jokerli desen sonunda jokersiz en az iki etiketli bir sonek taşımalı (ör. *.sirket.com); IP aralığı jokerle verilemez:") + " " + Short(p); return false; }
                }
                positive = true;
            }
        }
        // Negative patterns alone authorize nothing.
        if (!positive) { error = L10n.T("En az bir olumlu (! ile başlamayan) desen gerekli."); return false; }
        return true;
    }

    static List<string> SplitPatterns(string? patterns)
        => (patterns ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Alan adını küçük harfli ASCII gösterimine çevirir; geçersiz IDN girdide null.</summary>
    internal static string? IdnAscii(string? name)
    {
        // A trailing dot is dropped, so "host.ornek.com." equals "host.ornek.com".
        var ascii = (name ?? "").Trim().TrimEnd('.');
        if (ascii.All(c => c < 0x80)) return ascii.ToLowerInvariant();
        try { return new System.Globalization.IdnMapping().GetAscii(ascii).ToLowerInvariant(); }
        catch { return null; } // geçersiz etiket: çağıran "geçersiz" sayar
    }

    /// <summary>Desen gövdesini eşleme biçimine indirger: ASCII etiketler küçük harfli,
    /// Unicode etiketler IDN ASCII biçimine çevrilir; Unicode etikette joker veya geçersiz
    /// IDN varsa null.</summary>
    static string? NormalizePattern(string body)
    {
        if (body.All(c => c < 0x80)) return body.ToLowerInvariant();
        var parts = body.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].All(c => c < 0x80)) { parts[i] = parts[i].ToLowerInvariant(); continue; }
            // A Unicode label cannot be IDN-mapped with wildcards in it, so the whole pattern
            // becomes invalid.
            if (parts[i].IndexOfAny(new[] { '*', '?' }) >= 0) return null;
            var label = IdnAscii(parts[i]);
            if (label is null) return null;
            parts[i] = label;
        }
        return string.Join('.', parts);
    }

    /// <summary>Sunucu adının desen listesiyle eşleşip eşleşmediği; eşleşen olumsuz desen
    /// sonucu reddeder.</summary>
    public static bool HostMatches(string? patterns, string host)
    {
        var ho = HostKeyTrust.TrustHost(host);
        // An empty or unmappable host name becomes "", which the next check rejects.
        var target = IdnAscii(ho) ?? ""; // geçersiz ad hiçbir desenle eşleşmez
        // An invalid scope list matches nothing, so an authority with a bad scope covers no server
        // at all.
        if (target.Length == 0 || !ValidatePatterns(patterns, out _)) return false;
        bool matched = false;
        foreach (var p0 in SplitPatterns(patterns))
        {
            bool neg = p0.StartsWith('!');
            var body = neg ? p0[1..] : p0;
            var p = NormalizePattern(body);
            if (p is null) continue;
            if (Wildcard(p, target))
            {
                // A matching negative pattern rejects at once, whatever its position. With
                // "*.ornek.com,!test.ornek.com", test.ornek.com is refused although the positive
                // pattern comes first.
                if (neg) return false;
                matched = true;
            }
        }
        return matched;
    }

    /// <summary>'*' ve '?' jokerli deseni tüm metinle eşler.</summary>
    static bool Wildcard(string pattern, string text)
    {
        // Every character is escaped first, so only '*' and '?' act as wildcards and '.' stays
        // literal. '*' also spans dots: "*.ornek.com" matches "a.b.ornek.com" but not "ornek.com"
        // itself.
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // The timeout bounds matching time; exceeding it throws instead of returning false.
        return System.Text.RegularExpressions.Regex.IsMatch(text, regex, System.Text.RegularExpressions.RegexOptions.CultureInvariant, System.TimeSpan.FromMilliseconds(200));
    }

    /// <summary>Kapsam deseni geçersiz olan CA kayıtlarını nedeniyle listeler.</summary>
    public static List<(SshCertAuthority Ca, string Reason)> InvalidScopes(
        IEnumerable<SshCertAuthority> cas)
    {
        var result = new List<(SshCertAuthority, string)>();
        foreach (var c in cas ?? System.Array.Empty<SshCertAuthority>())
        {
            // Null entries are skipped rather than reported.
            if (c is null || ValidatePatterns(c.HostPatterns, out var reason)) continue;
            result.Add((c, reason ?? ""));
        }
        return result;
    }

    /// <summary>Geçersiz kapsamlı CA kayıtları için kullanıcı uyarıları.</summary>
    public static IEnumerable<string> InvalidScopeWarnings(Settings st)
        => InvalidScopes(st.SshCertAuthorities).Select(x =>
            L10n.T("Sertifika yetkilisinin kapsamı geçersiz, yeniden tanımlayın (bu yetkili hiçbir sunucuya uygulanmıyor):")
            + " " + Short(x.Ca.HostPatterns ?? "") + " — " + x.Reason);

    /// <summary>Bu sunucu için geçerli, iptal edilmemiş yetkililer ve parmak izleri.</summary>
    public static List<(SshCertAuthority Ca, string Fp)> AuthoritiesFor(Settings st, string host)
    {
        var revoked = new HashSet<string>(st.SshRevokedKeys ?? new List<string>(), System.StringComparer.Ordinal);
        var result = new List<(SshCertAuthority, string)>();
        foreach (var c in st.SshCertAuthorities ?? new List<SshCertAuthority>())
        {
            if (c is null) continue;
            var fp = Fingerprint(c);
            // Records with an unreadable key, a revoked fingerprint or a scope that does not cover
            // the host are excluded.
            if (fp is null || revoked.Contains(fp) || !HostMatches(c.HostPatterns, host)) continue;
            result.Add((c, fp));
        }
        return result;
    }

    /// <summary>Konak anahtarı algoritma listesini ayarlar: sunucu için yetkili yoksa tüm
    /// sertifika algoritmaları kaldırılır; varsa yalnız ssh-rsa sertifika algoritması kaldırılır.</summary>
    public static void ConfigureHostKeyAlgorithms(ConnectionInfo info, string host)
    {
        bool hasAuth;
        // Any failure while reading settings counts as having no authority, which strips every
        // certificate algorithm.
        try { hasAuth = AuthoritiesFor(App.Settings, host).Count > 0; }
        catch { hasAuth = false; }
        var ha = info.HostKeyAlgorithms;
        // Keys are copied first because removing entries while enumerating the dictionary would
        // throw.
        foreach (var alg in ha.Keys.ToList())
        {
            if (!alg.EndsWith(CertSuffix, StringComparison.Ordinal)) continue;
            // When an authority covers this host, certificate algorithms stay offered except the
            // SHA-1 RSA one.
            if (hasAuth && alg != "ssh-rsa-cert-v01@openssh.com") continue;
            ha.Remove(alg);
        }
    }

    /// <summary>Sunucu (konak) sertifikasını denetler. Sıra: sunucu anahtarı iptal listesinde
    /// değil → yetkili iptal edilmemiş ve listede → yetkili bu sunucu adı için yetkili →
    /// sertifika konak sertifikası → SHA-1 değil → imza algoritması kabul edilir ve CA
    /// anahtarıyla uyumlu → geçerlilik süresi → sunucu adı sertifikada → kritik seçenek yok → imza.</summary>
    /// <param name="now">Ölçüm anı (test); verilmezse şimdiki UTC saati kullanılır.</param>
    /// <returns>Karar; reddedildiyse neden (kullanıcı dostu).</returns>
    public static SshHostCa.Result Evaluate(Settings st, string host, HostKeyEventArgs e, System.DateTimeOffset? now = null)
    {
        var cert = e.Certificate;
        // A plain host key is not judged here; the caller handles NotCertificate.
        if (cert is null) return new Result(CertDecision.NotCertificate);

        var revoked = new HashSet<string>(st.SshRevokedKeys ?? new List<string>(), System.StringComparer.Ordinal);
        // The server key fingerprint is looked up in the same ordinal set as CA fingerprints, so
        // entries must be in exactly the same text form.
        if (revoked.Contains(e.FingerPrintSHA256 ?? ""))
            return new Result(CertDecision.Rejected, L10n.T("sunucu anahtarı iptal listesinde"));
        byte[] caBlob;
        // Reading the CA key can throw on a malformed certificate.
        try { caBlob = cert.CertificateAuthorityKey; }
        catch { return new Result(CertDecision.Rejected, L10n.T("sertifika okunamadı")); }
        var caFp = Fingerprint(caBlob);
        if (revoked.Contains(caFp))
            return new Result(CertDecision.Rejected, L10n.T("sertifika yetkilisi iptal listesinde"), null, caFp);

        // Several records can share one CA key with different scopes. The first record whose scope
        // covers the host is used; when none does, the first candidate is reported.
        var candidates = (st.SshCertAuthorities ?? new List<SshCertAuthority>())
            .Where(c => c is not null && Fingerprint(c) == caFp).ToList();
        if (candidates.Count == 0)
            return new Result(CertDecision.NoCa, L10n.T("sertifika yetkilisi listede yok"), null, caFp);
        var ca = candidates.FirstOrDefault(c => HostMatches(c.HostPatterns, host));
        if (ca is null)
            return new Result(CertDecision.NoCa, L10n.T("sertifika yetkilisi bu sunucu adı için yetkili değil"), candidates[0], caFp);

        string? reason = null;
        var hostKeyName = e.HostKeyName ?? "";
        // Checks run in a fixed order, and only the first failing reason is reported.
        if (cert.Type != Certificate.CertificateType.Host)
            reason = L10n.T("sertifika konak sertifikası değil (kullanıcı sertifikası)");
        else if (hostKeyName == "ssh-rsa-cert-v01@openssh.com")
            reason = L10n.T("SHA-1 (ssh-rsa) sertifika imzası kabul edilmez");
        else
        {
            // The algorithm name comes from the signature blob itself, not from the negotiated
            // host key name, so a key/algorithm mismatch is caught separately.
            var sigAlg = SignatureAlgorithm(cert.Signature);
            if (sigAlg is null || !AcceptedCaSignatureAlgorithms.Contains(sigAlg))
                reason = L10n.T("sertifika yetkilisinin imza algoritması kabul edilmez") + " (" + Short(sigAlg ?? "?") + ")";
            else if (!AlgorithmFitsKey(sigAlg, HostKeyTrust.BlobKeyType(caBlob)))
                reason = L10n.T("sertifika yetkilisi anahtarı imza algoritmasıyla uyuşmuyor");
            else
            {
                // A time before the Unix epoch is clamped to 0 before the unsigned cast. Both
                // bounds are inclusive, so a time equal to ValidAfter or ValidBefore is accepted.
                var ts = (ulong)System.Math.Max(0L, (now ?? System.DateTimeOffset.UtcNow).ToUnixTimeSeconds());
                if (ts < cert.ValidAfterUnixSeconds)
                    reason = L10n.T("sertifika henüz geçerli değil");
                else if (ts > cert.ValidBeforeUnixSeconds)
                    reason = L10n.T("sertifikanın süresi dolmuş");
                else if (cert.ValidPrincipals is null || cert.ValidPrincipals.Count == 0)
                    reason = L10n.T("sertifikada sunucu adı (principal) yok; her ada geçerli sertifika kabul edilmez");
                else
                {
                    var hostAscii = IdnAscii(HostKeyTrust.TrustHost(host));
                    // Host and principals both pass through TrustHost and IdnAscii, so letter
                    // case, a trailing dot and Unicode versus IDN forms do not affect the
                    // comparison.
                    if (hostAscii is null || !cert.ValidPrincipals.Any(p => IdnAscii(HostKeyTrust.TrustHost(p)) == hostAscii))
                        reason = L10n.T("sertifika bu sunucu adı için verilmemiş");
                    else if (cert.CriticalOptions is { Count: > 0 } opts)
                        reason = L10n.T("bilinmeyen kritik seçenek") + " " + Short(string.Join(",", opts.Keys));
                    else if (!VerifyCaSignature(cert, sigAlg, caBlob))
                        reason = L10n.T("sertifika yetkilisi imzası doğrulanamadı");
                }
            }
        }
        // Authority and fingerprint are returned for rejections too.
        return reason is null
            ? new Result(CertDecision.Trusted, null, ca, caFp)
            : new Result(CertDecision.Rejected, reason, ca, caFp);
    }

    public enum CertDecision { NotCertificate, Trusted, Rejected, NoCa }
    public sealed record Result(CertDecision Decision, string? Reason = null,
        SshCertAuthority? Authority = null, string? CaFingerprint = null);

    /// <summary>İmza alanındaki algoritma adını çıkarır. Alan: [uzunluk(4)][ad]…
    /// Boş, 64 bayttan uzun, alan dışına taşan veya yazdırılabilir ASCII dışı ad için null.</summary>
    internal static string? SignatureAlgorithm(byte[]? sig)
    {
        // The field is an SSH string: a 4-byte big-endian length, then the name. For example, 00
        // 00 00 0B followed by "ssh-ed25519" (11 bytes).
        if (sig is null || sig.Length < 4) return null;
        var len = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(sig);
        // len is at most 64 here, so 4u + len cannot overflow.
        if (len is > 64 or 0 || 4u + len > sig.Length) return null;
        var name = Encoding.ASCII.GetString(sig, 4, (int)len);
        return name.All(c => c is >= (char)33 and <= (char)126) ? name : null;
    }

    /// <summary>İmza algoritmasının CA anahtar türüne uyup uymadığı: rsa-sha2-* yalnız
    /// ssh-rsa anahtarıyla, diğerleri aynı adlı anahtarla; sertifika türündeki CA kabul edilmez.</summary>
    static bool AlgorithmFitsKey(string sigAlg, string? caType)
        => caType is not null && !caType.EndsWith(CertSuffix, StringComparison.Ordinal)
            && (sigAlg.StartsWith("rsa-sha2-", StringComparison.Ordinal) ? caType == "ssh-rsa" : caType == sigAlg);

    /// <summary>Sertifikanın imzalanan kısmını CA anahtarıyla, verilen imza algoritmasına
    /// göre doğrular.</summary>
    internal static bool VerifyCaSignature(Certificate cert, string sigAlg, byte[] caBlob)
    {
        try
        {
            // If the property cannot be read, toVerify is null and verification fails.
            var toVerify = CertBytesForSignature(cert);
            return toVerify is not null && VerifierAlgorithms.TryGetValue(sigAlg, out var factory)
                && factory(caBlob).VerifySignature(toVerify, cert.Signature);
        }
        catch { return false; }
    }

    /// <summary>Sertifikanın BytesForSignature özelliğini reflection ile okur.</summary>
    internal static byte[]? CertBytesForSignature(Certificate cert)
        => typeof(Certificate).GetProperty("BytesForSignature",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            ?.GetValue(cert) as byte[];

    /// <summary>Kullanıcı sertifikasını kimlik doğrulama öncesi denetler: tür ve geçerlilik
    /// süresi hata döner; kullanıcı adı sertifikadaki adlar arasında yoksa yalnız uyarı verilir.</summary>
    /// <param name="now">Ölçüm anı (test); verilmezse şimdiki UTC saati kullanılır.</param>
    public static string? CheckUserCertificate(PrivateKeyFile key, string username, out string? warning, System.DateTimeOffset? now = null)
    {
        warning = null;
        var cert = key.Certificate;
        // Without a certificate there is nothing to check.
        if (cert is null) return null;
        if (cert.Type != Certificate.CertificateType.User)
            return L10n.T("Seçilen sertifika bir kullanıcı sertifikası değil (konak sertifikası).");
        var now0 = now ?? System.DateTimeOffset.UtcNow;
        var ts = (ulong)System.Math.Max(0L, now0.ToUnixTimeSeconds());
        if (ts < cert.ValidAfterUnixSeconds)
            return string.Format(L10n.T("SSH kullanıcı sertifikası henüz geçerli değil (başlangıç {0:u})."), CertDate(cert.ValidAfter));
        if (ts > cert.ValidBeforeUnixSeconds)
            return string.Format(L10n.T("SSH kullanıcı sertifikasının süresi dolmuş ({0:u})."), CertDate(cert.ValidBefore));
        var principals = cert.ValidPrincipals;
        // Names are compared ordinally, so case matters. An empty principal list gives no warning.
        if (principals is { Count: > 0 } && !principals.Contains(username, StringComparer.Ordinal))
            warning = string.Format(
                L10n.T("SSH kullanıcı sertifikası '{0}' adı için verilmemiş (sertifikadaki adlar: {1}); sunucu reddedebilir."),
                username, Short(string.Join(", ", principals), 120));
        return null;
    }

    /// <summary>Sertifika tarihini yerel saatle gösterir; biçimlendirme başarısızsa UTC.</summary>
    internal static string CertDate(System.DateTimeOffset d)
    {
        try { return DateFmt.DateTime(d.LocalDateTime, false); }
        catch { return d.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "Z"; }
    }
    /// <summary>
    /// For example, a 70-character string becomes its first 60 characters plus "…".
    /// </summary>
    static string Short(string s, int max = 60) => s.Length <= max ? s : s[..max] + "…";

    // ---- known_hosts içeri aktarma -----------------------------------

    /// <summary>known_hosts içindeki @cert-authority ve @revoked satırlarını ayrıştırır;
    /// iptal edilmiş parmak izli yetkililer sonuçtan çıkarılır.</summary>
    public static KnownHostsCaResult ParseKnownHosts(string? text)
    {
        var authorities = new List<KnownHostsCa>();
        var revoked = new List<string>();
        var skipped = new List<string>();
        int lineNo = 0;
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF files.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            // Reading stops after 100,000 lines.
            if (++lineNo > 100_000) { skipped.Add(L10n.T("satır sınırı aşıldı")); break; }
            var line = raw.TrimEnd('\r').Trim();
            // Ordinary host key lines are ignored; only marker lines are read.
            if (!line.StartsWith('@')) continue;
            // The fields are marker, pattern, key type, then base64 and comment together.
            var f = line.Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
            var where = string.Format(L10n.T("known_hosts satır {0}"), lineNo);
            // Unknown markers are skipped silently, before the field count is checked.
            if (f[0] is not ("@cert-authority" or "@revoked")) continue;
            if (f.Length < 4) { skipped.Add(where + ": " + L10n.T("bozuk satır")); continue; }
            // The type and the rest are rejoined so the key line parser sees "type base64
            // [comment]".
            if (!TryParsePublicKey(f[2] + " " + f[3], out var t, out var blob, out var comm, out var err))
            { skipped.Add(where + ": " + err); continue; }
            var fp = Fingerprint(blob);
            // Revoked fingerprints are kept once each; their pattern field is not validated.
            if (f[0] == "@revoked") { if (!revoked.Contains(fp)) revoked.Add(fp); continue; }
            var pattern = f[1];
            // Hashed names ("|1|") cannot be matched as scope patterns, so they are refused.
            if (pattern.Contains("|1|", System.StringComparison.Ordinal))
            { skipped.Add(where + ": " + L10n.T("hash'lenmiş ad sertifika yetkilisi kapsamı olamaz")); continue; }
            if (!ValidatePatterns(pattern, out var perr))
            { skipped.Add(where + ": " + perr); continue; }
            authorities.Add(new KnownHostsCa(
                new SshCertAuthority { KeyType = t, KeyBase64 = System.Convert.ToBase64String(blob),
                    HostPatterns = pattern, Note = comm.Length > 0 ? Short(comm, 80) : null },
                fp, lineNo));
        }
        // Revocations are applied only after the whole file is read, so an @revoked line also
        // removes an authority listed above it.
        authorities.RemoveAll(c => revoked.Contains(c.Fingerprint));
        return new KnownHostsCaResult(authorities, revoked, skipped);
    }
    /// <param name="Authorities">Aktarılacak, iptal edilmemiş yetki satırları.</param>
    /// <param name="Revoked">Dosyadaki iptal edilmiş parmak izleri.</param>
    /// <param name="Skipped">Gerekçesiyle atlanan satırlar.</param>
    public sealed record KnownHostsCaResult(List<KnownHostsCa> Authorities, List<string> Revoked, List<string> Skipped);
    /// <param name="Fingerprint">Gövdenin SHA256 parmak izi.</param>
    /// <param name="Line">Dosyadaki satır numarası.</param>
    public sealed record KnownHostsCa(SshCertAuthority Authority, string Fingerprint, int Line);
}
