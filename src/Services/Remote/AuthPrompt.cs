using System.Text;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Answers SSH keyboard-interactive challenges. A plain password prompt is
/// answered with the site's password; anything else (a one-time code, a
/// combined prompt, an instruction) is handed to the interactive handler, and
/// refused when there is none.
/// </summary>
public static class AuthPrompt {
    /// <summary>
    /// The interactive handler that shows a challenge to the user and returns the
    /// answer. Null refuses the challenge; a null answer means the user cancelled.
    /// </summary>
    public static Func<Request, string?>? KeyboardInteractive;

    /// <summary>
    /// Clean cuts at this length and appends one ellipsis, so its text is at most MaxText + 1
    /// characters before bidi marks.
    /// </summary>
    public const int MaxText = 300;

    /// <summary>
    /// Keyboard-interactive prompt text is attacker-controlled and reaches the
    /// user verbatim through the verification dialog, so it gets the same
    /// treatment as any other untrusted label: control and invisible separator
    /// characters turned into normal spaces, repeated and surrounding whitespace
    /// removed (a leading space would defeat the strict password match below),
    /// bounded, and bidi-marked (<see cref="Display.MarkBidi"/>).
    /// </summary>
    public static string Clean(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        // Capacity is 308 to leave room for the ellipsis.
        var b = new StringBuilder(Math.Min(s.Length, MaxText + 8));
        bool pendingSpace = false;
        foreach (char raw in s) {
            // A line separator is a control character however spec files classify it.
            char c = char.IsControl(raw) || raw is '\u2028' or '\u2029' or '\u200B' or '\uFEFF' ? ' ' : raw;
            // Spaces are dropped at the start and after another space, so runs collapse to one.
            // For example "\n\tCode:\t " becomes "Code: ", and the Trim below leaves "Code:".
            if (c == ' ') { if (pendingSpace || b.Length == 0) continue; pendingSpace = true; }
            else pendingSpace = false;
            b.Append(c);
            if (b.Length >= MaxText) { b.Append('…'); break; }
        }
        // Trim removes the single trailing space that collapsing can leave. Marking runs last, so
        // truncation never cuts a mark.
        return Display.MarkBidi(b.ToString().Trim());
    }

    /// <summary>True when the text mentions any of the one-time-code words.</summary>
    public static bool LooksLikeCode(string request) {
        // Matching is by substring, so a word counts even inside a longer word, e.g. "pin" in
        // "spinner".
        string lower = (request ?? "").ToLowerInvariant();
        foreach (string word in CodeWords)
            if (lower.Contains(word, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Words that mark a prompt as asking for a one-time code rather than the
    /// account password.
    /// </summary>
    static readonly string[] CodeWords = {
        "code", "verification", "verify", "one-time", "one time", "otp", "token",
        "2fa", "two-factor", "two factor", "mfa", "authenticator", "totp", "passcode",
        "pin", "yubikey", "duo", "digit", "kod", "doğrulama", "dogrulama", "tek kullanımlık",
    };

    /// <summary>
    /// Answers one prompt. A key-only site refuses anything that is not a code
    /// prompt; a lone strict password prompt in the first round gets the
    /// password; everything else goes to <see cref="KeyboardInteractive"/>.
    /// </summary>
    public static string? Answer(string siteLabel, string instruction, string request, bool echo, string? password,
                                 bool strict, Action<LogLevel, string>? log, bool codeOnly = false,
                                 int round = 1, int promptCount = 1, SessionSecretMask? mask = null,
                                 string? siteUser = null) {
        // The server text may echo a secret back; mask it before it is shown.
        string shown = Clean(mask?.Mask(request) ?? request);
        string text = Clean(mask?.Mask(instruction) ?? instruction);
        // Either the prompt or the instruction can mark the challenge as a code request.
        bool code = LooksLikeCode(request) || LooksLikeCode(instruction);
        // On a key-only site a non-code prompt never reaches the stored password or the handler.
        if (codeOnly && !code)
            throw new AuthPromptUnavailableException(string.Format(L10n.T(
                "Sunucu anahtar/agent girişinde ayrıca parola istiyor (\"{0}\"); yalnız anahtar seçili olduğu için parola gönderilmedi."), shown));
        // With no explicit user, the label's part before the last '@' is used, e.g. "a@b@host"
        // gives "a@b". A label with no '@' at all, or starting with '@', is used whole.
        int at = siteUser == null ? siteLabel.LastIndexOf('@') : -1;
        string? user = siteUser ?? (at > 0 ? siteLabel[..at] : siteLabel);
        // The password goes out automatically only for a single, unechoed, non-code strict prompt
        // in the first round. Any later round goes to the handler, so a rejected password is not
        // resent unasked.
        if (!code && !echo && round == 1 && promptCount == 1
            && IsStrictPasswordPrompt(request, user) && !string.IsNullOrEmpty(password))
            return password;

        var req = new Request(siteLabel, text, shown, echo);
        log?.Invoke(LogLevel.Info, string.Format(L10n.T("Sunucu ek doğrulama istiyor: {0}"),
            req.Prompt.Length > 0 ? req.Prompt : "(istem metni yok)"));
        // With no handler an unattended run fails with an explanation instead of waiting for
        // input.
        var handler = KeyboardInteractive
            ?? throw new AuthPromptUnavailableException(string.Format(L10n.T(
                "Sunucu ek doğrulama istiyor (\"{0}\"); yanıt için etkileşimli oturum gerekir (obnoTra arayüzü ya da terminalden çalışan komut satırı). Kod saklanmadığı için gözetimsiz görevde bu site kullanılamaz."), req.Prompt));
        string code2 = handler(req)
            ?? throw new AuthPromptCanceledException(L10n.T("Ek doğrulama kodu girilmedi (iptal)."));
        // A response containing CR, LF or NUL is refused outright.
        if (code2.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            throw new AuthPromptCanceledException(L10n.T("Ek doğrulama yanıtı geçersiz karakter içeriyor."));
        // The typed code joins the mask, so later server text or errors that echo it are masked.
        mask?.Add(code2);
        return code2;
    }

    /// <summary>
    /// The prompt that a stored password is allowed to answer: the account
    /// password, on its own. Anything longer is a combined prompt
    /// ("Password and verification code") or an instruction, and must reach the
    /// dialog. A prompt naming a user matches only when that user is known and
    /// is the site's user.
    /// </summary>
    public static bool IsStrictPasswordPrompt(string request, string? siteUser = null) {
        string q = request ?? "";
        // Empty text is never a password prompt, and the length cap limits regex work on long
        // server text.
        if (q.Length == 0 || q.Length > 200)
            return false;
        try {
            Match m = StrictPassword.Match(q);
            if (!m.Success) return false;
            // Without a "(user@host)" prefix any strict prompt matches. With one, the named user
            // must equal the site user exactly, and an unknown site user never matches.
            return !m.Groups["u"].Success || siteUser != null && string.Equals(m.Groups["u"].Value, siteUser, StringComparison.Ordinal);
        } catch (RegexMatchTimeoutException) {
            // A match that runs away on hostile input gets the normal answer
            // path, which asks rather than hangs.
            return false;
        }
    }

    /// <summary>
    /// A bound keyboard-interactive method answers once per authentication
    /// round, so the round counter is kept per method.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeyboardInteractiveAuthenticationMethod, System.Runtime.CompilerServices.StrongBox<int>>
        Rounds = new();

    /// <summary>
    /// A new authentication pass starts its rounds again.
    /// </summary>
    internal static void ResetRounds(IEnumerable<AuthenticationMethod> methods) {
        // Null is treated as no methods. Only methods that already have a counter need a reset;
        // the rest start at zero anyway.
        foreach (var method in methods ?? Array.Empty<AuthenticationMethod>())
            if (method is KeyboardInteractiveAuthenticationMethod kbd
                && Rounds.TryGetValue(kbd, out var round))
                round.Value = 0;
    }

    /// <summary>Builds the keyboard-interactive method for a site, answering each
    /// prompt through <see cref="Answer"/>.</summary>
    internal static KeyboardInteractiveAuthenticationMethod Method(Models.Site site, string? password, bool strict,
            Func<Action<LogLevel, string>?> log, bool codeOnly = false, SessionSecretMask? mask = null) {
        var method = new KeyboardInteractiveAuthenticationMethod(site.Username);
        string label = site.Username + "@" + site.Host;
        // The weak table keys the counter to the method instance, so it lives as long as the
        // method and does not keep it alive.
        var round = Rounds.GetValue(method, _ => new System.Runtime.CompilerServices.StrongBox<int>(0));
        // A mask is always present, so the password and typed codes are masked even when the
        // caller supplies none.
        mask ??= new SessionSecretMask();
        mask.Add(password);
        method.AuthenticationPrompt += (_, e) => {
            // One increment per event, not per prompt, so all prompts of one event share a round
            // number.
            round.Value++;
            var prompts = e.Prompts.ToList();
            foreach (var p in prompts)
                p.Response = Answer(label, e.Instruction, p.Request, p.IsEchoed, password, strict, log(),
                    codeOnly, round.Value, prompts.Count, mask, site.Username);
        };
        return method;
    }

    /// <summary>
    /// Accepts an optional "(user@host)" prefix, one password word in one of several languages, an
    /// optional "for &lt;name&gt;" tail, and an optional ASCII or full-width colon, with nothing
    /// else. "Password for deploy:" and "(root@srv) Password:" match, but "Password and
    /// verification code:" does not.
    /// </summary>
    static readonly Regex StrictPassword = new(
        @"^\s*(?:\((?<u>[^()\s]+)@(?<h>[^()\s]+)\)\s*)?" +
        @"(?:password|passwd|passphrase|pass phrase|κωδικός πρόσβασης|كلمة المرور|parola|şifre|sifre|passwort|kennwort" +
        @"|mot de passe|contraseña|contrasena|senha|wachtwoord|hasło|haslo|пароль|lösenord|losenord|adgangskode|passord" +
        @"|salasana|heslo|jelszó|jelszo|parolă|密码|密碼|パスワード|비밀번호)" +
        @"(?:\s+(?:for|für|pour|para|voor|dla|için|для)\s+[^\s:]{1,100})?\s*[:：]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>A challenge as shown to the user.</summary>
    public sealed record Request(string Site, string Instruction, string Prompt, bool Echo);
}

/// <summary>Thrown when a server challenge cannot be answered; distinct from a
/// wrong credential so the caller can say what to do about it.</summary>
public sealed class AuthPromptUnavailableException : Exception {
    public AuthPromptUnavailableException(string message) : base(message) { }
}

/// <summary>The user refused or dismissed a keyboard-interactive challenge.</summary>
public sealed class AuthPromptCanceledException : Exception {
    public AuthPromptCanceledException(string message) : base(message) { }
}
