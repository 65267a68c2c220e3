using System.Diagnostics;
using System.IO;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>SSH anahtarı üretimi — Windows'un kendi OpenSSH ssh-keygen aracı üzerinden (libcrypto'ya bağımlılık yok)</summary>
public static class SshKeyGen
{
    /// <summary>ssh-keygen'ın parolayı kanala değil SSH_ASKPASS ile almasını sağlamak için ortam üzerinden geçilir (argv'da açıkta kalma)</summary>
    public const string AskpassModeVar = "OBNOTRA_ASKPASS_MODE";
    public const string AskpassValueVar = "OBNOTRA_ASKPASS_VALUE";

    /// <summary>Anahtarların saklandığı kullanıcı klasörü</summary>
    public static string KeysDir
    {
        // Each read creates the folder if it is missing.
        get { var d = Path.Combine(AppPaths.DataDir, "keys"); Directory.CreateDirectory(d); return d; }
    }

    /// <summary>ssh-keygen yolu — OpenSSH Client optional feature ile gelir (System32\OpenSSH altında)</summary>
    public static string? KeygenPath
    {
        get
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh-keygen.exe");
            if (File.Exists(p)) return p;
            // Git for Windows bundled OpenSSH (ucretsiz fallback)
            foreach (var g in new[] { @"C:\Program Files\Git\usr\bin\ssh-keygen.exe", @"C:\Program Files (x86)\Git\usr\bin\ssh-keygen.exe" })
                if (File.Exists(g)) return g;
            return null;
        }
    }

    /// <summary>Parola sorulduğunda çağrılacak program (yoksa çağrılanın kendisi obnoTra.exe → CLI askpass modu)</summary>
    public static string? AskpassExe { get; set; }

    /// <summary>
    /// This prefers the running process if it is obnoTra.exe, then a obnoTra.exe next to the app.
    /// Otherwise it falls back to the process path and throws only if that is unknown.
    /// </summary>
    private static string DefaultAskpassExe()
    {
        var me = Environment.ProcessPath;
        if (me != null && Path.GetFileName(me).Equals("obnoTra.exe", StringComparison.OrdinalIgnoreCase)) return me;
        var beside = Path.Combine(AppContext.BaseDirectory, "obnoTra.exe");
        return File.Exists(beside) ? beside : me ?? throw new InvalidOperationException(L10n.T("Uygulama yolu bulunamadı."));
    }

    /// <summary>Uygulama başlangıcında çağrılır: askpass modundaysa stdout'a tek satır yazıp true döner (programı başlatma)</summary>
    public static bool TryRunAskpass()
    {
        // Only the exact value "1" turns on askpass mode, and that happens only in the environment
        // GenerateAsync builds.
        if (Environment.GetEnvironmentVariable(AskpassModeVar) != "1") return false;
        var val = Environment.GetEnvironmentVariable(AskpassValueVar) ?? "";
        // Parolayı tek satır olarak UTF-8 biçiminde doğrudan standart çıkış akışına yaz
        var stdout = Console.OpenStandardOutput();
        var bytes = System.Text.Encoding.UTF8.GetBytes(val + "\n");
        stdout.Write(bytes, 0, bytes.Length);
        stdout.Flush();
        return true;
    }

    public static async Task<Result> GenerateAsync(string name, string type, string? passphrase, string comment, CancellationToken ct)
    {
        // The name becomes a file name in KeysDir, so separators, dots and spaces are refused. The
        // check allows Unicode letters and digits.
        if (string.IsNullOrWhiteSpace(name) || name.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
            throw new ArgumentException(L10n.T("Anahtar adı yalnız harf, rakam, - ve _ içerebilir."));
        if (type is not ("ed25519" or "rsa")) throw new ArgumentException(L10n.T("Anahtar türü ed25519 veya rsa olmalı."));
        var keygen = KeygenPath ?? throw new InvalidOperationException(L10n.T("ssh-keygen bulunamadı. Windows Ayarlar → İsteğe bağlı özellikler → 'OpenSSH İstemcisi' kurulu olmalı."));
        var priv = Path.Combine(KeysDir, name);
        // An existing private or .pub file stops generation before ssh-keygen runs.
        if (File.Exists(priv) || File.Exists(priv + ".pub")) throw new IOException(string.Format(L10n.T("Bu adda anahtar zaten var: {0}. Üzerine yazılmaz; başka ad seçin."), priv));

        // Stdin is redirected only so it can be closed at once. A prompt then reads end-of-input
        // instead of waiting.
        var psi = new ProcessStartInfo(keygen) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add("-q"); psi.ArgumentList.Add("-t"); psi.ArgumentList.Add(type);
        if (type == "rsa") { psi.ArgumentList.Add("-b"); psi.ArgumentList.Add("4096"); }
        psi.ArgumentList.Add("-f"); psi.ArgumentList.Add(priv);
        psi.ArgumentList.Add("-C"); psi.ArgumentList.Add(comment ?? "");
        // With a passphrase, -N is left out, so ssh-keygen asks for it through SSH_ASKPASS.
        if (string.IsNullOrEmpty(passphrase)) { psi.ArgumentList.Add("-N"); psi.ArgumentList.Add(""); }
        string? wrapperDir = null;
        if (!string.IsNullOrEmpty(passphrase))
        {
            var exe = AskpassExe ?? DefaultAskpassExe();
            // OpenSSH for Windows askpass yolunda argv[1]'deki türkçe/Unicode karakterleri bozuluyordu
            // → ASCII-only geçici bir dizinde sarmalayıcı: ssh-keygen bunu çalıştırır, o da gerçek askpass'ı çağırır (ortam sırayla taşınır)
            wrapperDir = MakeAsciiWrapperDir();
            var wrapper = Path.Combine(wrapperDir, "askpass.cmd");
            // The real askpass path travels in OBNOTRA_ASKPASS_EXE, so ssh-keygen only sees the
            // ASCII wrapper path. %* forwards the prompt arguments.
            File.WriteAllText(wrapper, "@\"%OBNOTRA_ASKPASS_EXE%\" %*\r\n", System.Text.Encoding.ASCII);
            psi.Environment["SSH_ASKPASS"] = wrapper;
            // force makes ssh-keygen use SSH_ASKPASS instead of a terminal prompt.
            psi.Environment["SSH_ASKPASS_REQUIRE"] = "force";
            psi.Environment["DISPLAY"] = ":0";
            psi.Environment["OBNOTRA_ASKPASS_EXE"] = exe;
            psi.Environment[AskpassModeVar] = "1";
            // The passphrase lives only in the child's environment. Askpass prints the same value
            // on every call, so the entry and confirmation prompts match.
            psi.Environment[AskpassValueVar] = passphrase;
        }

        try
        {
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(L10n.T("ssh-keygen başlatılamadı."));
        p.StandardInput.Close();
        // Stderr is drained before waiting, so a full pipe cannot block the child before exit.
        var err = await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        // A zero exit code is not enough on its own; the private key file must also exist.
        if (p.ExitCode != 0 || !File.Exists(priv)) throw new InvalidOperationException(string.Format(L10n.T("ssh-keygen başarısız ({0}): {1}"), p.ExitCode, err.Trim()));
        // Güvenlik doğrulaması: parola verildiyse anahtarın gerçekten şifrelendiği doğrulanmalı (askpass çalışmazsa ssh-keygen varsayılanı olan parolasız anahtarı sessizce bırakmasın)
        if (!string.IsNullOrEmpty(passphrase) && !IsPassphraseProtected(priv))
        {
            // Delete errors are ignored so that the error below is always thrown.
            try { File.Delete(priv); File.Delete(priv + ".pub"); } catch { }
            throw new InvalidOperationException(L10n.T("Anahtar parolayla şifrelenemedi (askpass çalışmadı); parolasız anahtar bırakılmadı. ") + err.Trim());
        }
        var lines = await File.ReadAllTextAsync(priv + ".pub", ct);
        var pubLine = lines.Trim();
        return new Result(priv, priv + ".pub", pubLine, Fingerprint(pubLine));
        }
        finally
        {
            // The wrapper folder is removed on success, failure and cancellation alike.
            if (wrapperDir != null) try { Directory.Delete(wrapperDir, true); } catch { }
        }
    }

    /// <summary>Yolunda yalnız ASCII karakter olan ve yalnız geçerli kullanıcıya açık geçici bir klasör oluşturur</summary>
    private static string MakeAsciiWrapperDir()
    {
        var bases = new[] { Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") };
        foreach (var b in bases)
        {
            // Bases whose path has any non-ASCII character are skipped.
            if (string.IsNullOrEmpty(b) || b.Any(ch => ch > 127)) continue;
            try
            {
                // 8 random bytes give 16 hex characters, for example
                // "galnozo-askpass-0123456789ABCDEF".
                var dir = Path.Combine(b, "galnozo-askpass-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)));
                if (Directory.Exists(dir)) continue;
                var sec = new System.Security.AccessControl.DirectorySecurity();
                // Inherited rules are blocked and discarded, so the current user's rule is the
                // only entry.
                sec.SetAccessRuleProtection(true, false);
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                // The ACL is applied as the folder is created, so no window exists with inherited
                // access.
                System.IO.FileSystemAclExtensions.Create(new DirectoryInfo(dir), sec);
                return dir;
            }
            catch { }
        }
        throw new InvalidOperationException(L10n.T("Parolalı anahtar için ASCII karakterli geçici klasör bulunamadı (OpenSSH askpass sınırı). TEMP'i ASCII bir yola alın."));
    }

    public static string Fingerprint(string publicKeyLine)
    {
        // A public key line is "type base64 comment", and only the second field is hashed.
        var parts = publicKeyLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return "";
        // A malformed base64 field throws here.
        var hash = System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(parts[1]));
        // Trailing "=" padding is trimmed, giving the "SHA256:..." form ssh-keygen shows.
        return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
    }

    /// <summary>Özel anahtar parola korumalı mı (OpenSSH yeni formatı: "openssh-key-v1" + şifreleme adı ASCII!=none)</summary>
    public static bool IsPassphraseProtected(string privateKeyFile)
    {
        try
        {
            // Armor lines starting with "-----" are dropped, and the rest is joined into one
            // base64 string.
            var b64 = string.Concat(File.ReadAllLines(privateKeyFile).Where(l => !l.StartsWith("-----")));
            var blob = Convert.FromBase64String(b64);
            // "openssh-key-v1\0" (15) + int cipher-string-len + string...
            int o = 15;
            string ReadStr()
            {
                // Lengths are 4-byte big-endian, so bytes 00 00 00 0A give 10.
                int n = (blob[o] << 24) | (blob[o + 1] << 16) | (blob[o + 2] << 8) | blob[o + 3];
                o += 4;
                var s = System.Text.Encoding.ASCII.GetString(blob, o, n);
                o += n;
                return s;
            }
            var cipher = ReadStr();
            var kdf = ReadStr();
            // Any parse error or non-OpenSSH format returns false, and GenerateAsync then deletes
            // the new key.
            return cipher != "none" && kdf == "bcrypt";
        }
        catch { return false; }
    }

    public sealed record Result(string PrivateKeyFile, string PublicKeyFile, string PublicKeyLine, string Fingerprint);
}
