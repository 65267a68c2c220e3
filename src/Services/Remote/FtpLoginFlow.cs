using System.Net;
using System.Text.RegularExpressions;

namespace ObnoTra.Services.Remote;

/// <summary>The connection command plan. Four shapes: normal <c>USER user</c>, simple FTP
/// gateway (<c>USER user@target</c>), double gateway (gateway USER/PASS then user@target), and
/// SITE/OPEN-based gateways. A CR, LF or NUL inside the login values would let one plan smuggle
/// extra commands down the control connection, so each is refused before anything is sent.</summary>
public static class FtpLoginFlow
{
    /// <summary>
    /// A null value is let through. Only CR, LF and NUL are refused, because each would end the
    /// command line early and start a second command on the control connection.
    /// </summary>
    internal static void CheckArg(string? value, string what)
    {
        if (value is null) return;
        if (value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            throw new ArgumentException(string.Format(L10n.T("{0} satır sonu ya da NUL karakteri içeremez; komut gönderilmedi."), what));
    }

    /// <summary>The target text shown in warnings: the normalized host (an IPv6 address inside
    /// brackets). The default port 21 is dropped; any other port is appended after a colon.</summary>
    public static string FormatTarget(string host, int port)
    {
        // If the host does not normalize, the trimmed raw text is shown instead, so the warning
        // still shows what was typed.
        string shownHost = NormalizeHost(host) ?? host.Trim();
        // A port of zero or below counts as the default and is dropped. ("h.example", 2121) gives
        // "h.example:2121", and port 21 gives just "h.example".
        return port <= 0 || port == 21 ? shownHost : shownHost + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The gateway target host finished for a single command token: a DNS name, a
    /// dotted IPv4 address, or an IPv6 address (returned bracketed, zone-id forms refused).
    /// Null = not a plain host name.</summary>
    public static string? NormalizeHost(string? host)
    {
        string s = (host ?? "").Trim();
        // 255 is a rough bound checked before any parsing. The name regex later limits DNS names
        // to 253.
        if (s.Length == 0 || s.Length > 255) return null;
        if (s.StartsWith('[') || s.EndsWith(']'))
        {
            // Only a fully bracketed IPv6 literal is allowed here.
            bool v6Bracketed = s.StartsWith('[') && s.EndsWith(']');
            if (!v6Bracketed) return null;
            string v6Inner = v6Bracketed ? s[1..^1] : s;
            if (v6Inner.Contains(':') && !v6Inner.Contains('%')
                && IPAddress.TryParse(v6Inner, out IPAddress? v6)
                && v6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return "[" + v6 + "]";
            return null;
        }
        if (s.Contains(':'))
        {
            // A bare IPv6 address is accepted and returned bracketed; zone-ids (%scope) are refused.
            if (s.Contains('%') || !IPAddress.TryParse(s, out IPAddress? ip)
                || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return null;
            return "[" + ip + "]";
        }
        // Trailing dots are stripped, so "h.example." and "h.example" give the same result. A text
        // of only dots becomes empty and is refused.
        s = s.TrimEnd('.');
        if (s.Length == 0) return null;
        // All-digit-and-dot text must be a strict dotted quad. IPAddress.TryParse on its own also
        // accepts short forms such as "1" or "1.2", and DottedQuad rejects them.
        if (s.All(ch => ch is >= '0' and <= '9' or '.'))
        {
            if (!DottedQuad.IsMatch(s) || !IPAddress.TryParse(s, out IPAddress? ip)
                || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
            return ip.ToString();
        }
        // IdnMapping turns a Unicode name into its ASCII "xn--" form, so the regex below only sees
        // letters, digits, hyphens and dots. A name it cannot map throws and is refused.
        try { s = new System.Globalization.IdnMapping().GetAscii(s); }
        catch (ArgumentException) { return null; }
        try { return HostName.IsMatch(s) ? s : null; }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>
    /// Each label is 1 to 63 characters and cannot start or end with a hyphen. The 250 ms timeout
    /// bounds matching, and a timeout counts as invalid.
    /// </summary>
    private static readonly Regex HostName = new(
        @"^(?=.{1,253}$)[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
    private static readonly Regex DottedQuad = new(@"^[0-9]{1,3}(?:\.[0-9]{1,3}){3}$", RegexOptions.CultureInvariant);

    // Words SITE could mistake for its own subcommands; never usable as a host name.
    private static readonly HashSet<string> SiteSubcommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "EXEC", "CHMOD", "CHOWN", "CHGRP", "UMASK", "IDLE", "HELP", "CPFR", "CPTO", "SYMLINK",
        "UTIME", "MKDIR", "RMDIR", "ZONE", "QUOTA", "WHO", "STATS", "CHECKMETHOD", "CHECKSUM",
        "MSG", "GROUP", "GPASS", "INDEX", "NEWER", "MINFO", "ALIAS", "CDPATH", "RATIO", "COPY",
        "MD5", "XCRC", "XMD5", "XSHA1", "VERS", "SWHO", "USAGE", "LS", "DIRSTYLE", "SHELL",
        "SYSTEM"
    };

    /// <summary>The target's address rules for the gateway kinds: the host must be a plain host
    /// name, the port in range, a SITE target must not be a SITE subcommand name, and for the
    /// user@target kinds the user name must carry no whitespace or control characters.</summary>
    public static string? TargetError(string? host, int port, string? user, string kind)
    {
        if (NormalizeHost(host) is null)
            return L10n.T("Ağ geçidi hedefi geçersiz: sunucu adı yalnız alan adı, IPv4 ya da [IPv6] adresi olabilir (boşluk, sekme, '@', ':' ya da komut içeremez; port ayrı alanda). Bağlantı kurulmadı.");
        if (port is < 1 or > 65535)
            return L10n.T("Ağ geçidi hedefinin portu geçersiz (1–65535). Bağlantı kurulmadı.");
        // The check runs on the normalized host and ignores case, so "exec" and "Exec" are both
        // refused as SITE targets.
        if (kind == "Site" && SiteSubcommands.Contains(NormalizeHost(host)!))
            return L10n.T("Ağ geçidi hedefi bir SITE alt komutu adı olamaz. Bağlantı kurulmadı.");
        // Only these kinds put the user name in front of "@target". A space there would split the
        // USER argument.
        if (kind is "UserAtHost" or "Double")
        {
            if ((user ?? "").Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
                return L10n.T("Ağ geçidi 'kullanıcı@hedef' biçiminde kullanıcı adı boşluk ya da sekme içeremez. Bağlantı kurulmadı.");
        }
        return null;
    }

    /// <summary>The host RFC 7151 HOST sends for the virtual site (only real names),
    /// canonical-bracketed for an IPv6 literal.</summary>
    public static string? HostArgument(string? host) => NormalizeHost(host);

    /// <summary>
    /// Sends one command line and returns the server's reply. Every login command goes through it.
    /// </summary>
    public delegate Task<FluentFTP.FtpReply> Exec(string command, System.Threading.CancellationToken ct);

    public static async Task HostAsync(FtpLoginPlan p, Exec exec, System.Threading.CancellationToken ct)
    {
        if (p.HostArg is null) return;
        // The same send-time guard as the other login values: refused before any send.
        CheckArg(p.HostArg, "HOST");
        var r = await exec("HOST " + p.HostArg, ct).ConfigureAwait(false);
        if (r.Success) return;
        // 500 and 502 mean the command is unrecognized or not implemented, so the login continues.
        // Any other failure code throws.
        if (r.Code is "500" or "502")
        {
            // Not an error: the server does not support it.
            p.Log?.Invoke(LogLevel.Warn, L10n.T("Sunucu HOST komutunu desteklemiyor; varsayılan sanal konakla devam ediliyor."));
            return;
        }
        // An explicit refusal: continuing would land on the wrong virtual site — close the connection instead.
        throw new FluentFTP.Exceptions.FtpCommandException(p.Mask.Mask(r));
    }

    /// <summary>Runs the login in the plan's gateway shape. All secrets are registered with the
    /// log mask first and every login value is checked before the first command goes out.</summary>
    public static async Task LoginAsync(FtpLoginPlan p, Exec exec, System.Threading.CancellationToken ct)
    {
        // Secrets are registered before anything is sent, so every masked reply and exception
        // below already hides them.
        p.Mask.Add(p.Password);
        p.Mask.Add(p.GatewayPassword);
        p.Mask.Add(p.Account);
        CheckArg(p.User, L10n.T("Kullanıcı adı"));
        CheckArg(p.Password, L10n.T("Parola"));
        CheckArg(p.GatewayUser, L10n.T("Ağ geçidi kullanıcı adı"));
        CheckArg(p.GatewayPassword, L10n.T("Ağ geçidi parolası"));
        CheckArg(p.TargetHost, L10n.T("Sunucu adı"));
        CheckArg(p.Account, "ACCT");
        if (p.GatewayKind is "UserAtHost" or "Double" or "Site" or "Open")
        {
            string? error = TargetError(p.TargetHost, p.TargetPort, p.User, p.GatewayKind);
            if (error is not null) throw new ArgumentException(error);
        }
        switch (p.GatewayKind)
        {
            case "UserAtHost":
                await UserPassAsync(p, p.User + "@" + p.Target, exec, ct).ConfigureAwait(false);
                return;
            case "Double":
                // The gateway is authenticated first, then the target login is sent on the same
                // connection.
                await GatewayLoginAsync(p, exec, ct).ConfigureAwait(false);
                await UserPassAsync(p, p.User + "@" + p.Target, exec, ct).ConfigureAwait(false);
                return;
            case "Site":
            case "Open":
                await GatewayLoginAsync(p, exec, ct).ConfigureAwait(false);
                string verb = p.GatewayKind == "Site" ? "SITE " : "OPEN ";
                var r = await exec(verb + p.Target, ct).ConfigureAwait(false);
                // A 3xx reply to SITE/OPEN also counts as failure. The gateway must finish the hop
                // before USER is sent.
                if (!r.Success || r.Type == FluentFTP.FtpResponseType.PositiveIntermediate)
                    throw new FluentFTP.Exceptions.FtpCommandException(p.Mask.Mask(r));
                await UserPassAsync(p, p.User, exec, ct).ConfigureAwait(false);
                return;
            default:
                await UserPassAsync(p, p.User, exec, ct).ConfigureAwait(false);
                return;
        }
    }

    private static async Task GatewayLoginAsync(FtpLoginPlan p, Exec exec, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrEmpty(p.GatewayUser))
            throw new FluentFTP.Exceptions.FtpAuthenticationException("530", L10n.T("Ağ geçidi kullanıcı adı girilmemiş (Site Yöneticisi → Kimlik)."));
        var r = await exec("USER " + p.GatewayUser, ct).ConfigureAwait(false);
        if (!r.Success)
            throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
        if (r.Type == FluentFTP.FtpResponseType.PositiveIntermediate)
        {
            // Only null is refused here. An empty gateway password still goes out.
            if (p.GatewayPassword is null)
                throw new FluentFTP.Exceptions.FtpAuthenticationException("530", L10n.T("Ağ geçidi parola istiyor ama parola kayıtlı değil ya da çözülemedi (ana parola kilitli olabilir)."));
            r = await exec("PASS " + p.GatewayPassword, ct).ConfigureAwait(false);
            // A 3xx after the gateway PASS, for example a 332 account request, ends the login. The
            // gateway gets no ACCT round.
            if (!r.Success || r.Type == FluentFTP.FtpResponseType.PositiveIntermediate)
                throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
        }
        p.Log?.Invoke(LogLevel.Info, L10n.T("Ağ geçidi girişi tamam; hedef sunucuya geçiliyor."));
    }

    private static async Task UserPassAsync(FtpLoginPlan p, string user, Exec exec, System.Threading.CancellationToken ct)
    {
        var r = await exec("USER " + user, ct).ConfigureAwait(false);
        if (!r.Success)
            throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
        bool acctSent = false;
        // A 332 after USER asks for the account before the password. The ACCT reply then decides
        // whether PASS is still needed.
        if (r.Code == "332")
        {
            r = await AcctAsync(p, exec, ct).ConfigureAwait(false);
            acctSent = true;
        }
        // A 2xx from USER or ACCT means no password is needed, and none is sent.
        if (r.Type == FluentFTP.FtpResponseType.PositiveCompletion) return;
        string password = PasswordFor(p, r.Message + "\n" + r.InfoMessages, user);
        r = await exec("PASS " + password, ct).ConfigureAwait(false);
        if (!r.Success)
            throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
        // A 3xx after PASS is accepted only as a first 332. Any other intermediate code throws.
        if (r.Type == FluentFTP.FtpResponseType.PositiveIntermediate)
        {
            // Only one ACCT round: a second account request ends the login.
            if (r.Code != "332" || acctSent)
                throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
            r = await AcctAsync(p, exec, ct).ConfigureAwait(false);
            if (r.Type != FluentFTP.FtpResponseType.PositiveCompletion)
                throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
        }
    }

    private static async Task<FluentFTP.FtpReply> AcctAsync(FtpLoginPlan p, Exec exec, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrEmpty(p.Account))
            throw new FluentFTP.Exceptions.FtpAuthenticationException("332", L10n.T("Sunucu hesap bilgisi (ACCT) istiyor; Site Yöneticisi → Kimlik'ten ACCT girin."));
        var r = await exec("ACCT " + p.Account, ct).ConfigureAwait(false);
        if (!r.Success)
            throw new FluentFTP.Exceptions.FtpAuthenticationException(p.Mask.Mask(r));
        return r;
    }

    /// <summary>True when the server's reply to USER is nothing but a plain password prompt
    /// naming that user ("password required for user" or "user user ok, password required").</summary>
    internal static bool UserEchoOnly(string user, string serverText)
    {
        // An empty user always returns false, so an empty name never excuses an OTP-marked reply.
        if (string.IsNullOrEmpty(user)) return false;
        // Whitespace runs collapse to single spaces, so a multi-line reply compares as one line.
        // With user "bob", "331  Password required for bob." matches.
        string t = Regex.Replace(serverText ?? "", @"\s+", " ", RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(250)).Trim();
        // The name is escaped, so a user such as "a.b" matches only literally.
        string u = Regex.Escape(user);
        try
        {
            return Regex.IsMatch(t, @"^(?:\d{3}[ -])?(?:password required for " + u + @"|user " + u + @" ok\.? ?password required)\.?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>For OTP challenges the secret never leaves the device: only the one-time answer
    /// is computed and sent, and the algorithm must agree with the per-site choice
    /// (<see cref="Otp.ModeAccepts"/>). A repeated or backwards sequence number for the same
    /// target is stopped before any answer. A text that carries the "otp-"/"s/key" marker
    /// without a valid challenge fails the login instead of sending the stored secret, unless
    /// the reply is only a plain password prompt for the user.</summary>
    /// <param name="sentUser">The USER argument actually transmitted; null = the profile user.</param>
    internal static string PasswordFor(FtpLoginPlan p, string serverText, string? sentUser = null)
    {
        string user = sentUser ?? p.User;
        string mode = p.OtpMode;
        // Any other value, null included, means OTP is off.
        if (mode is not ("Auto" or "Md4" or "Md5" or "Sha1"))
            return p.Password; // OTP not chosen: the challenge is ignored and the fixed password goes out
        Otp.Challenge? c;
        try { c = Otp.Parse(serverText); }
        catch (FormatException e)
        {
            // A challenge that fails to parse is excused only for a plain prompt, such as an
            // echoed user name that contains "otp-".
            if (!UserEchoOnly(user, serverText))
                throw new FluentFTP.Exceptions.FtpAuthenticationException("331", e.Message);
            c = null;
        }
        // A marker without a parsed challenge is refused, so the stored secret is never sent in
        // the clear to text that looks like OTP.
        if (c is null
            && (serverText.Contains("otp-", StringComparison.OrdinalIgnoreCase) || serverText.Contains("s/key", StringComparison.OrdinalIgnoreCase))
            && !UserEchoOnly(user, serverText))
            throw new FluentFTP.Exceptions.FtpAuthenticationException("331",
                L10n.T("Sunucu yanıtında OTP işareti var ama ne tanınan bir meydan okuma ne de normal parola istemi; parola gönderilmedi."));
        if (c is null)
        {
            // Only Auto falls back to the fixed password. An explicit algorithm never does.
            if (p.OtpMode == "Auto") return p.Password;
            throw new FluentFTP.Exceptions.FtpAuthenticationException("331",
                string.Format(L10n.T("Tek kullanımlık parola ({0}) seçili ama sunucu OTP meydan okuması göndermedi; sabit parola gönderilmedi."), p.OtpMode.ToUpperInvariant()));
        }
        if (!Otp.ModeAccepts(p.OtpMode, c.Algorithm))
            throw new FluentFTP.Exceptions.FtpAuthenticationException("331",
                string.Format(L10n.T("Sunucu {0} istedi ama sitede {1} seçili; yanıt gönderilmedi (daha zayıf özete düşürme koruması)."), Otp.Name(c.Algorithm), p.OtpMode.ToUpperInvariant()));
        // Sequence guard per routed target and seed: a repeat or backwards sequence is stopped before any answer is computed.
        string otpKey = OtpSequenceGuard.Key(p.RouteKey, p.User, p.TargetHost, p.TargetPort, c.Algorithm, c.Seed);
        if (!OtpSequenceGuard.Check(otpKey, c.Sequence, out int seen))
            throw new FluentFTP.Exceptions.FtpAuthenticationException("331",
                string.Format(L10n.T("OTP sıra sayısı arttı ({0} → {1}; aynı tohum ve algoritma): tekrar oynatma ya da araya giren sunucu belirtisi. Yanıt gönderilmedi; sunucu yöneticisiyle doğrulayın ya da zinciri yeni tohumla yeniden başlatın."), seen, c.Sequence));
        p.Log?.Invoke(LogLevel.Info, string.Format(L10n.T("OTP meydan okuması: {0} {1} {2} — tek kullanımlık yanıt gönderiliyor."), Otp.Name(c.Algorithm), c.Sequence, c.Seed));
        // A low sequence only warns, and the login continues.
        if (c.Sequence < 10)
            p.Log?.Invoke(LogLevel.Warn, string.Format(L10n.T("OTP sıra sayısı çok düşük ({0}): zincir tükenmek üzere ya da sunucu düşük sıra isteyerek sonraki yanıtları hesaplanabilir kılmaya çalışıyor olabilir. Sunucuda OTP zincirini yeni tohumla yeniden başlatın."), c.Sequence));
        try
        {
            string resp = Otp.Respond(c, p.Password);
            // The answer is masked before PASS is sent. Record runs only after Respond succeeds,
            // so a failed computation leaves the stored sequence unchanged.
            p.Mask.Add(resp);
            OtpSequenceGuard.Record(otpKey, c.Sequence);
            return resp;
        }
        catch (ArgumentException e) { throw new FluentFTP.Exceptions.FtpAuthenticationException("331", e.Message); }
        catch (FormatException e) { throw new FluentFTP.Exceptions.FtpAuthenticationException("331", e.Message); }
    }

    /// <summary>Sends the plan's POST_LOGIN lines in their canonical form; a line the gate refuses
    /// is skipped, and a failed command only produces a warning.</summary>
    public static async Task PostLoginAsync(FtpLoginPlan p, Exec exec, System.Threading.CancellationToken ct)
    {
        foreach (string line in p.PostLogin)
        {
            // Each line goes through the gate again at send time, even if settings already
            // validated it. Lines run in list order.
            if (!FtpPostLogin.TryCanonical(line, out string cmd, out _)) continue;
            var r = await exec(cmd, ct).ConfigureAwait(false);
            // A failed command only warns, and the later lines still run.
            if (!r.Success)
                p.Log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Giriş sonrası komut başarısız: {0} → {1} {2}"), cmd, r.Code, p.Mask.Mask(r.Message)));
        }
    }
}
