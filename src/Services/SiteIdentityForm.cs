using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Views;

namespace ObnoTra.Services;

/// <summary>
/// Sitenin bağlanma kimliğini oluşturan alanlar: ağ geçidi, vekil, OTP, hesap (ACCT),
/// HOST komutu ve girişten sonraki komutlar.
/// </summary>
public static class SiteIdentityForm
{
    /// <summary>Seçenek değişikliğini <see cref="SiteConnForm.Update"/>'e iletir.</summary>
    private static void Update(Site s, Action<SiteOptions> change) => SiteConnForm.Update(s, change);

    /// <summary>Ağ geçidi türü; tanımsızsa "None".</summary>
    public static string GatewayKind(Site s) => OptionValues.Normalize(s.Options?.GatewayLogin?.Kind, OptionValues.GatewayKind) ?? "None";

    /// <summary>Bu ağ geçidi türü (Double/Site/Open) bir geçit girişi ister mi.</summary>
    public static bool GatewayNeedsLogin(string kind) => kind is "Double" or "Site" or "Open";

    /// <summary>Ağ geçidi alanlarını baştan yazar; hiçbir alan kalmadıysa blok silinir. Parola ayrı (<see cref="SetGatewayPassword"/>).</summary>
    public static void SetGateway(Site s, string kind, string host, int? port, string user)
    {
        var k = OptionValues.Normalize(kind, OptionValues.GatewayKind);
        Update(s, o =>
        {
            var g = o.GatewayLogin ?? new SiteGateway();
            // "None" is stored as null, so an unset kind and an explicit None are the same on
            // disk; GatewayKind reads either back as "None".
            g.Kind = k is null or "None" ? null : k;
            g.Host = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
            // Ports outside 1–65535 and port 21 are stored as null, so 21 and an empty field both
            // read back as unset.
            g.Port = port is > 0 and <= 65535 && port != 21 ? port : null;
            g.User = string.IsNullOrWhiteSpace(user) ? null : user.Trim();
            // Once every field, the password included, is null, the whole block is removed rather
            // than kept as an empty object.
            o.GatewayLogin = IsEmpty(g) ? null : g;
        });
    }

    /// <summary>Ağ geçidi parolası — düz metni korumalı biçimde yazar.</summary>
    public static void SetGatewayPassword(Site s, string plain) => Update(s, o =>
    {
        var g = o.GatewayLogin ?? new SiteGateway();
        // A stored password alone keeps the block alive, so clearing the other fields in
        // SetGateway does not drop it.
        g.PasswordProtected = Secrets.Protect(plain);
        o.GatewayLogin = IsEmpty(g) ? null : g;
    });

    /// <summary>Ağ geçidi kaydı tamamen boş mu (hiçbir alan yok).</summary>
    private static bool IsEmpty(SiteGateway g) => g.Kind == null && g.Host == null && g.Port == null && g.User == null && g.PasswordProtected == null;

    /// <summary>Bağlantı vekili seçimi: Global/None/Custom.</summary>
    public static string ProxyMode(Site s) => ProxyResolver.ModeOf(s);

    /// <summary>Bağlantı vekili seçimini uygular; None <see cref="Site.NoProxy"/>'i true yapar, tanınmayan değer Global sayılır.</summary>
    public static void SetProxyMode(Site s, string mode)
    {
        mode = mode is "Global" or "None" or "Custom" ? mode : "Global";
        // NoProxy lives on the site itself and is set on every call, before the options update.
        s.NoProxy = mode == "None";
        Update(s, o =>
        {
            var p = o.ProxyOverride ?? new SiteProxy();
            // Only Custom is stored in Mode; Global and None both leave it null and differ only by
            // NoProxy.
            p.Mode = mode == "Custom" ? "Custom" : null;
            // Switching to Custom keeps an existing type and falls back to Socks5 only when none
            // was set.
            if (mode == "Custom")
                p.Type ??= "Socks5";
            o.ProxyOverride = IsEmpty(p) ? null : p;
        });
    }

    /// <summary>Site vekilinin sunucu alanları (Mode'dan bağımsız yazılır).</summary>
    public static void SetProxy(Site s, string type, string host, int? port, string user)
    {
        var t = OptionValues.Normalize(type, OptionValues.ProxyType);
        Update(s, o =>
        {
            var p = o.ProxyOverride ?? new SiteProxy();
            p.Type = t;
            p.Host = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
            p.Port = port is > 0 and <= 65535 ? port : null;
            p.User = string.IsNullOrWhiteSpace(user) ? null : user.Trim();
            // With Custom mode set, the type is kept even with no server fields; without it, a
            // lone type is cleared so the block can be removed below.
            if (p.Mode == null && p.Host == null && p.Port == null && p.User == null && p.PasswordProtected == null)
                p.Type = null; // başka hiçbir alan yoksa tür de kalmaz
            o.ProxyOverride = IsEmpty(p) ? null : p;
        });
    }

    /// <summary>Site vekil parolasını korumalı biçimde yazar.</summary>
    public static void SetProxyPassword(Site s, string plain) => Update(s, o =>
    {
        var p = o.ProxyOverride ?? new SiteProxy();
        p.PasswordProtected = Secrets.Protect(plain);
        o.ProxyOverride = IsEmpty(p) ? null : p;
    });

    private static bool IsEmpty(SiteProxy p) => p.Mode == null && p.Type == null && p.Host == null && p.Port == null && p.User == null && p.PasswordProtected == null;

    /// <summary>Vekil türü bu protokolde çalışır mı — FtpUserAtHost/FtpBlueCoat yalnız FTP ailesinde geçerlidir.</summary>
    public static bool ProxyTypeApplies(string type, Protocol p)
        => type is not ("FtpUserAtHost" or "FtpBlueCoat") || SiteConnForm.IsFtp(p);

    /// <summary>Tek kullanımlık giriş (OTP) modu; tanımsızsa "None".</summary>
    public static string OtpMode(Site s) => OptionValues.Normalize(s.Options?.OtpMode, OptionValues.OtpMode) ?? "None";

    /// <summary>OTP modunu yazar — None geldiğinde alan silinir.</summary>
    public static void SetOtpMode(Site s, string mode)
    {
        var m = OptionValues.Normalize(mode, OptionValues.OtpMode);
        Update(s, o => o.OtpMode = m is null or "None" ? null : m);
    }

    /// <summary>FTP/FTPS site hesabı (ACCT) — korumalı biçimde yazılır.</summary>
    public static void SetAcct(Site s, string plain) => Update(s, o => o.AcctProtected = Secrets.Protect(plain));

    /// <summary>HOST komutu — yalnız true ya da silinmiş.</summary>
    public static void SetHostCommand(Site s, bool on) => Update(s, o => o.HostCommand = on ? true : null);

    /// <summary>Girişten sonraki FTP komutları (satır satır). Geçerli olanlar kaydolur, geçersizler geri döner. Geçerli komut yoksa alan silinir.</summary>
    public static List<string> SetPostLogin(Site s, string text)
    {
        // Null text counts as empty; CRLF is folded to LF before splitting so commands don't keep
        // a trailing carriage return.
        var (valid, invalid) = FtpPostLogin.Validate((text ?? "").Replace("\r\n", "\n").Split('\n'));
        // Invalid lines are never stored; they only go back to the caller.
        Update(s, o => o.PostLoginCommands = valid.Count == 0 ? null : valid);
        return invalid;
    }

    /// <summary>Girişten sonraki komutların kutucuk metni.</summary>
    public static string PostLoginText(Site s) => string.Join(Environment.NewLine, s.Options?.PostLoginCommands ?? []);

    /// <summary>FTP'de ağ geçidi kullanılırken hedef host/port/kullanıcı geçersizse hata metni; aksi halde null.</summary>
    public static string? GatewayTargetError(Site s) => SiteConnForm.IsFtp(s.Protocol)
        && GatewayKind(s) is not "None" and { } gk ? FtpLoginFlow.TargetError(s.Host, s.Port, s.Username, gk) : null;

    /// <summary>Şifresiz FTP'de giriş isteyen bir ağ geçidi türü seçiliyse uyarı gerekir.</summary>
    public static bool PlainGatewayWarning(Site s) => s.Protocol == Protocol.Ftp && GatewayNeedsLogin(GatewayKind(s));
}
