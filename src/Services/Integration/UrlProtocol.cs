using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ObnoTra.Services.Integration;

/// <summary>
/// ftp://, ftps:// ve sftp:// bağlantılarını obnoTra ile açtırır.
/// </summary>
public static class UrlProtocol
{
    public const string BackupRoot = @"Software\obnoTra\UrlBackup";

    /// <summary>
    /// Şemanın sahibi: kendi kaydımız (Ours), başka bir uygulamanın kullanıcı kaydı (OtherUser)
    /// ya da yalnız HKLM'deki makine kaydı (OtherMachine).
    /// </summary>
    public enum Owner { None, Ours, OtherUser, OtherMachine }

    public sealed record State(string Scheme, Owner Owner, string? Command, bool HasBackup, bool UserChoice);

    // Sadece bunlar — üç şema.
    public static readonly string[] Schemes = { "ftp", "ftps", "sftp" };

    // Şemanın sınıf anahtarı: Software\Classes\<şema>.
    private static string Key(string scheme) => $@"Software\Classes\{Check(scheme)}";

    private static string Check(string scheme)
    {
        // The array lookup is ordinal and case-sensitive, so "FTP" is rejected.
        if (!Schemes.Contains(scheme)) throw new ArgumentException("Desteklenmeyen şema: " + scheme);
        return scheme;
    }

    // ── Incele ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Şemanın kimde olduğunu, komutunu, yedek bulunup bulunmadığını ve kullanıcı seçimini okur;
    /// hiçbir şey değiştirmez.
    /// </summary>
    public static State Inspect(ShellRegistry hive, string scheme)
    {
        var key = Key(scheme);

        var command = hive.GetString(key + @"\shell\open\command", null);

        Owner owner;
        // The marker is checked first, so our own key, which also has a command and URL Protocol,
        // counts as Ours rather than OtherUser.
        if (hive.GetString(key, "obnoTra.Owner") == "obnoTra") owner = Owner.Ours;
        else if (hive.Exists(key) && (command != null || hive.GetString(key, "URL Protocol") != null))
            owner = Owner.OtherUser;
        else
        {
            var machine = MachineCommand(scheme);
            // An empty machine command counts as no owner.
            owner = machine is { Length: > 0 } ? Owner.OtherMachine : Owner.None;
        }

        // The HKLM command is reported only when the user key does not own the scheme.
        if (owner == Owner.OtherMachine) command = MachineCommand(scheme);

        var hasBackup = hive.Exists(BackupRoot + @"\" + scheme);
        // The UserChoice state is only reported; Register never changes it.
        var userChoice = HasUserChoice(scheme);
        return new(scheme, owner, command, hasBackup, userChoice);
    }

    // ── Uygula ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Şemayı bize kaydeder:
    /// <code>
    /// @ = "URL:SFTP Protocol"
    /// URL Protocol = ""
    /// obnoTra.Owner = "obnoTra"
    /// DefaultIcon\@ = "\"...\obnoTra.exe\",0"
    /// shell\open\command\@ = "\"...\obnoTra.exe\" --open-url \"%1\""
    /// </code>
    /// Başka bir uygulamanın kullanıcı kaydı önce (yedek yoksa) <see cref="BackupRoot"/> altına
    /// kopyalanır, sonra silinir. HKLM'deki makine kaydına dokunulmaz.
    /// </summary>
    public static void Register(ShellRegistry hive, string scheme, string exePath)
    {
        var exe = ShellSendMenu.ValidateExe(exePath);
        var key = Key(scheme);
        var state = Inspect(hive, scheme);

        switch (state.Owner)
        {
            case Owner.OtherUser:
            {
                // Only the first displaced handler is backed up; if a backup already exists it is
                // kept, so registering again never overwrites the original with a later one.
                if (!state.HasBackup) hive.CopyTree(key, BackupRoot + @"\" + scheme);
                hive.DeleteTree(key);
                break;
            }
            case Owner.Ours:
            {
                // Kendi kaydımız: eskisini silip yeniden yazarız.
                hive.DeleteTree(key);
                break;
            }
        }

        using var k = hive.Create(key);
        // For "sftp" this writes "URL:SFTP Protocol".
        k.SetValue("", $"URL:{scheme.ToUpperInvariant()} Protocol");
        k.SetValue("URL Protocol", "");
        k.SetValue("obnoTra.Owner", "obnoTra");

        using (var icon = k.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{exe}\",0");
        using var cmd = k.CreateSubKey(@"shell\open\command")!;
        cmd.SetValue("", Command(exe));
    }

    /// <summary>
    /// Açma komutu: URL, <c>--open-url</c> ardından tırnak içinde ayrı bir argüman olarak geçer.
    /// </summary>
    public static string Command(string exe) => $"\"{ShellSendMenu.ValidateExe(exe)}\" --open-url \"%1\"";

    /// <summary>
    /// Kendi kaydımızı siler; yedek varsa ve <paramref name="restore"/> açıksa eski kaydı geri yazar,
    /// ardından yedeği ve boş kalan yedek kökünü temizler.
    /// </summary>
    public static void Unregister(ShellRegistry hive, string scheme, bool restore = true)
    {
        var key = Key(scheme);
        // Only our marked key is deleted; another application's key under the same scheme is left
        // alone.
        if (Inspect(hive, scheme).Owner == Owner.Ours) hive.DeleteTree(key);

        var backup = BackupRoot + @"\" + scheme;
        if (hive.Exists(backup))
        {
            // Restores only into an empty key, so a handler another app wrote after ours stays.
            // The backup is deleted even when not restored.
            if (restore && !hive.Exists(key)) hive.CopyTree(backup, key);
            hive.DeleteTree(backup);
        }

        try
        {
            using var roots = hive.Open(BackupRoot);
            // The root is removed only when no other scheme's backup or value remains; a missing
            // root leaves roots null and skips deletion.
            if (roots is { SubKeyCount: 0, ValueCount: 0 }) hive.DeleteTree(BackupRoot);
        }
        catch { /* temizlik başarısız — işlerin akışını bozmuyor */ }
    }

    /// <summary>
    /// Açılışta yalnız kendi kayıtlarımıza bakar: komut bir exe'ye işaret etmiyorsa ya da başka bir
    /// exe'ye işaret edip o dosya artık yoksa şemayı bu exe ile yeniden kaydeder.
    /// </summary>
    public static bool StartupCheck(ShellRegistry hive, string exePath)
    {
        var repaired = false;
        foreach (var scheme in Schemes)
        {
            var s = Inspect(hive, scheme);
            if (s.Owner != Owner.Ours) continue;
            var target = ShellSendMenu.ExeOf(s.Command);
            // Repairs only when the command yields no exe, or names a different exe that no longer
            // exists. A command pointing at another existing install is left unchanged.
            if (target is null || (!string.Equals(target, exePath, StringComparison.OrdinalIgnoreCase) && !File.Exists(target)))
            {
                Register(hive, scheme, exePath);
                repaired = true;
            }
        }
        return repaired;
    }

    public static bool AnyOurs(ShellRegistry hive) => Schemes.Any(s => Inspect(hive, s).Owner == Owner.Ours);

    // ── UserChoice ──────────────────────────────────────────────────────────────

    // Windows'ta bu şema için kullanıcının seçtiği bir ProgId var mı; yalnız okunur.
    public static Func<string, bool> HasUserChoice { get; set; } = scheme =>
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\{scheme}\UserChoice", false);
            var progId = k?.GetValue("ProgId") as string;
            // An empty ProgId counts as no user choice.
            return progId is { Length: > 0 };
        }
        catch { return false; }
    };

    /// <summary>
    /// Makine kaydının komutu: HKLM\Software\Classes\&lt;şema&gt;\shell\open\command değeri.
    /// </summary>
    public static Func<string, string?> MachineCommand { get; set; } = scheme =>
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                $@"Software\Classes\{scheme}\shell\open\command", false);
            return k?.GetValue("") as string;
        }
        catch { return null; }
    };
}
