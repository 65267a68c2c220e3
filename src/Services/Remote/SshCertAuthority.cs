namespace ObnoTra.Services.Remote;

/// <summary>Güvenilen bir SSH sertifika imza anahtarı (OpenSSH cert-authority).</summary>
public sealed class SshCertAuthority
{
    /// <summary>OpenSSH anahtar türü adı: "ssh-ed25519", "ecdsa-sha2-nistp256" …</summary>
    public string KeyType { get; set; } = "";
    /// <summary>Anahtar blob'u, base64 — yalnız wire verisi, private key değil.</summary>
    public string KeyBase64 { get; set; } = "";
    /// <summary>Hostname kalıpları (virgülle bölünmüş, OpenSSH tarzı).</summary>
    public string HostPatterns { get; set; } = "";
    public string? Note { get; set; }
    /// <summary>Eklenme zamanı (UTC).</summary>
    public DateTime AddedUtc { get; set; }

    /// <summary>
    /// All properties are strings or a DateTime, so this shallow copy shares nothing that can be
    /// changed in place.
    /// </summary>
    public SshCertAuthority Clone() => (SshCertAuthority)MemberwiseClone();
}
