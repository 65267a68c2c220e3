using Microsoft.Win32;

namespace ObnoTra.Services.Integration;

/// <summary>
/// Hangi kayıt defteri yuvasına yazılıyor. Normalde HKCU\Software\Classes ve HKCU\Software\obnoTra.
/// Testler bunu <see cref="ForTest"/> ile ayırır; gerçek kayda asla yazılmaz.
/// </summary>
public sealed class ShellRegistry
{
    /// <summary>
    /// Empty prefix means paths go straight under HKCU. IsTest is false, so Destroy does nothing
    /// for this instance.
    /// </summary>
    public static ShellRegistry CurrentUser { get; } = new(Registry.CurrentUser, "");

    /// <summary>Test kapsamı. Benzersiz kimlikli; aynı anda çalışan iki test birbirine değmez.</summary>
    public static ShellRegistry ForTest(Guid id) =>
        new(Registry.CurrentUser, $"Software\\obnoTra-Test\\{id:N}\\");

    private readonly RegistryKey _root;
    private readonly string _prefix;
    private ShellRegistry(RegistryKey root, string prefix) { _root = root; _prefix = prefix; }

    public bool IsTest => _prefix.Length > 0;

    // Yalnız HKCU altındaki bu yollara yazılır. Başka bir yol geçirilirse reddedilir —
    // hatalı bir çağrı sistem kayıt defterine yazamasın.
    private static readonly string[] Allowed = { @"Software\Classes\", @"Software\obnoTra\" };

    /// <summary>
    /// Checks run on the path before the prefix is added. A test scope therefore always lands under
    /// Software\obnoTra-Test, and the allow list applies to the unprefixed path.
    /// </summary>
    private string Full(string path, bool forWrite)
    {
        if (string.IsNullOrEmpty(path) || path.Contains("..") || path.StartsWith('\\') || path.Contains('\0'))
            throw new ArgumentException("Geçersiz kayıt defteri yolu: " + path);
        // The trailing backslash lets the bare root "Software\Classes" match while
        // "Software\ClassesX" does not. Reads skip this list; only writes and deletes are limited.
        if (forWrite && !Allowed.Any(a => (path + "\\").StartsWith(a, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Bu kayıt defteri yoluna yazılmaz: " + path);
        return _prefix + path;
    }

    public RegistryKey? Open(string path) => _root.OpenSubKey(Full(path, false), false);
    public RegistryKey Create(string path) => _root.CreateSubKey(Full(path, true), true)!;
    /// <summary>
    /// A missing key is not an error, so deleting twice is harmless.
    /// </summary>
    public void DeleteTree(string path) => _root.DeleteSubKeyTree(Full(path, true), false);

    public bool Exists(string path)
    {
        using var k = Open(path);
        return k != null;
    }

    public string? GetString(string path, string? name = null)
    {
        try
        {
            using var k = Open(path);
            // With no name, the key's default value is read. Any failure, or a value that is not a
            // string, gives null.
            return k?.GetValue(name ?? "") as string;
        }
        catch { return null; }
    }

    /// <summary>Test kapsamını tamamen siler. Gerçek kayda dokunmaz.</summary>
    public void Destroy()
    {
        if (!IsTest) return;
        // The prefix ends in a backslash, which is trimmed before the key name is used.
        try { _root.DeleteSubKeyTree(_prefix.TrimEnd('\\'), false); } catch { }
        // Üst klasör obnoTra-Test yalnız boşsa silinir; paralel başka kapsamlar varsa dokunma.
        try
        {
            using var k = _root.OpenSubKey("Software\\obnoTra-Test", false);
            if (k != null && k.SubKeyCount == 0 && k.ValueCount == 0)
                _root.DeleteSubKey("Software\\obnoTra-Test", false);
        }
        catch { }
    }

    /// <summary>Bir ağacı kopyalar — testler gerçek kaydı bozmadan üzerinde denesin diye.</summary>
    public void CopyTree(string from, string to)
    {
        // At most 2000 keys and 8 levels are copied. Past either limit the copy stops silently and
        // may be partial.
        int budget = 2000;
        void Copy(RegistryKey src, string dest, int depth)
        {
            if (depth > 8 || --budget < 0) return;
            using var dst = Create(dest);
            foreach (var name in src.GetValueNames())
            {
                var kind = src.GetValueKind(name);
                // Unexpanded form keeps expandable strings as they are, so the same kind is
                // written back.
                object? val = src.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (val != null) dst.SetValue(name, val, kind);
            }
            foreach (var sub in src.GetSubKeyNames())
                using (var child = src.OpenSubKey(sub, false))
                    if (child != null) Copy(child, dest + "\\" + sub, depth + 1);
        }
        using var src = Open(from);
        if (src != null) Copy(src, to, 0);
    }
}
