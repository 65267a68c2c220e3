namespace ObnoTra.Services.Scripting;

/// <summary>Kaydedilmiş bir betik; ad, dosya adının uzantısız hâlidir.</summary>
public sealed record SavedScript(string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Betik Stüdyosu'nun kayıtları: veri klasöründeki "betikler" altında, betik başına bir
/// <c>&lt;ad&gt;.galnozo</c> metin dosyası. Betikler veri olarak saklanır; buradan hiçbiri çalışmaz.
/// </summary>
public static class ScriptStore
{
    public const string Extension = ".galnozo";

    private static string Dir
    {
        get
        {
            var d = Path.Combine(AppPaths.DataDir, "betikler");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>Kayıtlı betikler, ada göre sıralı.</summary>
    public static List<SavedScript> List()
        => Directory.EnumerateFiles(Dir, "*" + Extension)
            .Where(f => f.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            .Select(f => new SavedScript(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public static string Read(SavedScript s) => File.ReadAllText(PathOf(s.Name));

    /// <summary>
    /// Betiği yazar (aynı adlıysa üzerine). Ad boşluklarından arındırılır; klasör ayracı ya da
    /// dosya adında kullanılamayan karakter içeren ad reddedilir.
    /// </summary>
    public static SavedScript Save(string name, string text)
    {
        var n = (name ?? "").Trim();
        if (n.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) n = n[..^Extension.Length].TrimEnd();
        var path = PathOf(n);
        // Written beside the target and moved over it, so a failed write keeps the old script.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text ?? "");
        File.Move(tmp, path, overwrite: true);
        return new SavedScript(n);
    }

    public static void Delete(SavedScript s) => File.Delete(PathOf(s.Name));

    private static string PathOf(string name)
    {
        if (name.Length == 0 || name.Length > 120 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0 || LocalPathSafety.IsUnsafeName(name))
            throw new ArgumentException(string.Format(L10n.T("Betik adı kullanılamaz: '{0}'. Harf, rakam, boşluk, - ve _ kullanın."), name));
        return Path.Combine(Dir, name + Extension);
    }
}
