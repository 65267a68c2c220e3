using ObnoTra.Models;
using Microsoft.Win32;
using ObnoTra.Services.Importers;

namespace ObnoTra.Services.Integration;

/// <summary>
/// Kabuk menüsünün kayıt defterine nasıl yazıldığı ve nasıl kaldırıldığı.
/// </summary>
public static class ShellSendMenu
{
    public const string VerbName = "obnoTra.Send";

    // Dosyalar ve klasörler için kök menü anahtarları.
    public static readonly string[] VerbKeys =
    {
        @"Software\Classes\*\shell\obnoTra.Send",
        @"Software\Classes\Directory\shell\obnoTra.Send",
    };
    public const string MenuKey = @"Software\Classes\obnoTra.SendMenu";
    public const string OwnerValue = "obnoTra.Owner";
    public const int MaxEntries = 64;

    /// <summary>
    /// Menüye girecek siteler: kimliği boş olanlar ve kabuk menüsü kapalı olanlar dışarıda kalır.
    /// Ada, sonra kimliğe göre sıralanır; en çok 64 site alınır.
    /// </summary>
    public static List<Site> Wanted(IEnumerable<Site> sites, Settings settings) =>
        sites.Where(s => s.Id != Guid.Empty && SiteOptions.Effective(s, settings).ShellUploadMenu)
             .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.Id)
             .Take(MaxEntries).ToList();

    /// <summary>
    /// Kaydı istenen duruma getirir. Önce sil + yeniden kur — yarım kalmış ya da farklı yola
    /// yazılmış kabuk menüsü kalmasın diye.
    /// </summary>
    public static int Sync(ShellRegistry hive, IEnumerable<Site> sites, Settings settings, string exePath)
    {
        var wanted = Wanted(sites, settings);
        // Removal does not validate the exe, so it still works when exePath is bad.
        if (wanted.Count == 0) { Remove(hive); return 0; }
        // Validation comes before any delete. A bad path throws and leaves the current menu in
        // place.
        string exe = ValidateExe(exePath);

        // Deleting first drops entries for sites that are no longer wanted.
        hive.DeleteTree(MenuKey);
        using (var owner = hive.Create(MenuKey)) owner.SetValue(OwnerValue, "obnoTra");

        for (int i = 0; i < wanted.Count; i++)
        {
            var s = wanted[i];
            // The three-digit index makes ordinal key order match menu order, e.g. s007_ before
            // s010_. RegisteredIds reads the GUID after the '_'.
            using (var k = hive.Create($@"{MenuKey}\shell\s{i:000}_{s.Id:N}"))
            {
                k.SetValue("MUIVerb", MenuLabel(s.Name));
                k.SetValue("MultiSelectModel", "Player");
                k.SetValue("Icon", $"\"{exe}\",0");
                using var cmd = k.CreateSubKey("command")!;
                cmd.SetValue("", Command(exe, s.Id));
            }
        }

        foreach (var key in VerbKeys)
        using (var k = hive.Create(key))
        {
            k.SetValue("MUIVerb", L10n.T("obnoTra ile gönder"));
            k.SetValue("Icon", $"\"{exe}\",0");
            // This must equal MenuKey without "Software\Classes\", because the shell resolves the
            // name relative to the classes root.
            k.SetValue("ExtendedSubCommandsKey", "obnoTra.SendMenu");
            k.SetValue("MultiSelectModel", "Player");
            k.SetValue(OwnerValue, "obnoTra");
        }
        return wanted.Count;
    }

    /// <summary>Kabuk menüsü anahtarlarını siler; silinemeyen atlanır.</summary>
    public static void Remove(ShellRegistry hive)
    {
        foreach (var key in VerbKeys)
        {
            // Each key is tried on its own, so one failure does not keep the others.
            try { hive.DeleteTree(key); } catch { }
        }
        try { hive.DeleteTree(MenuKey); } catch { }
    }

    /// <summary>
    /// Any remaining piece counts, so a half-written menu is still seen as registered.
    /// </summary>
    public static bool IsRegistered(ShellRegistry hive) => VerbKeys.Any(hive.Exists) || hive.Exists(MenuKey);

    /// <summary>Şu an kayıtlı site kimlikleri, menüdeki sırasıyla.</summary>
    public static List<Guid> RegisteredIds(ShellRegistry hive)
    {
        var ids = new List<Guid>();
        using var k = hive.Open($@"{MenuKey}\shell");
        if (k == null) return ids;
        foreach (var n in k.GetSubKeyNames().OrderBy(x => x, StringComparer.Ordinal))
        {
            int i = n.IndexOf('_');
            // Names without a text before '_' or without an N-format GUID are ignored.
            if (i > 0 && Guid.TryParseExact(n[(i + 1)..], "N", out var g)) ids.Add(g);
        }
        return ids;
    }

    /// <summary>Kayıtlı komutun hangi dosya yolunu gösterdiği — eski kurulumdan kalanı bulmak için.</summary>
    public static string? RegisteredExe(ShellRegistry hive)
    {
        using var k = hive.Open($@"{MenuKey}\shell");
        // Only the first entry is read. Sync writes the same exe into every entry.
        var first = k?.GetSubKeyNames().OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault();
        if (first == null) return null;
        return ExeOf(hive.GetString($@"{MenuKey}\shell\{first}\command"));
    }

    /// <summary>
    /// Açılışta: kayıt başka, hâlâ var olan bir kuruluma aitse dokunulmaz; değilse kayıt eşitlenir.
    /// </summary>
    public static string? StartupCheck(ShellRegistry hive, IEnumerable<Site> sites, Settings settings, string exePath)
    {
        var all = sites.ToList();
        bool registered = IsRegistered(hive);
        bool want = Wanted(all, settings).Count > 0;
        if (!registered && !want) return null;

        var old = RegisteredExe(hive);
        // Another install that still exists keeps the menu. If its exe is gone, this install takes
        // over.
        if (registered && old != null && !string.Equals(old, exePath, StringComparison.OrdinalIgnoreCase)
            && File.Exists(old))
            return null;

        return Sync(hive, all, settings, exePath) == 0 ? "removed" : "synced";
    }

    // Yol kabukta tırnak içinde geçiyor; çift tırnak ve yüzde işareti komutu kırar.
    public static string Command(string exe, Guid siteId) =>
        $"\"{ValidateExe(exe)}\" --upload-site {siteId:D} \"%1\"";

    /// <summary>Komutun tırnak içindeki ilk kısmını, yani program yolunu döndürür.</summary>
    public static string? ExeOf(string? command)
    {
        // Example: "\"C:\\x.exe\" --upload-site …" gives C:\x.exe. A leading "\"\"" gives null.
        if (string.IsNullOrEmpty(command) || command[0] != '"') return null;
        int end = command.IndexOf('"', 1);
        return end > 1 ? command[1..end] : null;
    }

    public static string ValidateExe(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe) || !Path.IsPathFullyQualified(exe)
            || exe.Any(c => c == '"' || c < ' ' || c == '%'))
            throw new InvalidOperationException(L10n.T("Uygulama yolu bulunamadı."));
        return exe;
    }

    /// <summary>
    /// Kabuk menüsünde görünen satır. Site adları dosyadan geliyor; denetim, BiDi ve görünmez
    /// karakter ayıklanır, ampersand çift yazılır.
    /// </summary>
    public static string MenuLabel(string? name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in (name ?? "").Normalize(System.Text.NormalizationForm.FormC))
        {
            // A run of removed characters becomes a single space.
            if (char.IsControl(c) || IsBidiOrInvisible(c)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); continue; }
            sb.Append(c);
        }
        var s = sb.ToString().Trim();
        // Labels longer than 60 characters keep 59 characters plus "…".
        if (s.Length > 60) s = s[..59].TrimEnd() + "…";
        // This must come before s[0] below, which would throw on an empty string.
        if (s.Length == 0) s = L10n.T("(adsız site)");
        // Baştaki '@' tam genişlikli karşılığıyla değiştirilir.
        if (s[0] == '@') s = "＠" + s[1..];
        // '&' marks a menu accelerator; doubling it shows a literal '&'. This happens after
        // truncation, so the result can exceed 60 characters.
        return s.Replace("&", "&&");
    }

    internal static bool IsBidiOrInvisible(char c) => ImportText.IsBadChar(c);
}
