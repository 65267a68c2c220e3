using System.Text.RegularExpressions;

namespace ObnoTra.Services.Scan;

/// <summary>
/// SiteScanner's fixed rules. Titles and labels are Turkish source texts; the scanner passes them
/// through L10n.T. Every pattern runs NonBacktracking, so a hostile file cannot stall the scan.
/// </summary>
public static class ScanRules
{
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;

    private static readonly Regex PhpExt = new(@"\.(php[0-9]?|phtml|phar|pht)$", Opt);

    /// <summary>Names a web server may run as PHP.</summary>
    public static bool IsPhp(string name) => PhpExt.IsMatch(name);

    /// <summary>File names (without extension) of well-known web shells and server admin tools.</summary>
    public static readonly ISet<string> ShellNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "c99", "c100", "r57", "wso", "wso2", "b374k", "alfa", "alfashell", "shell", "webshell", "cmd",
        "adminer", "filesman", "indoxploit", "leafmailer", "priv8", "madspot", "phpspy", "weevely",
        "marijuana", "symlink", "bypass", "uploader", "sh3ll",
    };

    /// <summary>Files that must not sit in a web root, matched against the path relative to it.</summary>
    public static readonly (Regex Rx, Severity Sev, string Title)[] Sensitive =
    {
        (new(@"(^|/)\.env(\.[^/]+)?$", Opt), Severity.High, "Ortam dosyası (.env) açıkta"),
        (new(@"(^|/)wp-config\.php(\.[^/]+|~)$", Opt), Severity.High, "wp-config.php yedeği açıkta"),
        (new(@"(^|/)(config|configuration|settings|database|db)\.(php|inc)(\.[^/]+|~)$", Opt), Severity.High, "Yapılandırma dosyası yedeği açıkta"),
        (new(@"(^|/)\.git/(config|HEAD)$", Opt), Severity.High, "Git deposu açıkta (.git)"),
        (new(@"\.sql(\.(gz|zip|bz2|xz))?$", Opt), Severity.High, "Veritabanı dökümü açıkta"),
        (new(@"(^|/)(id_(rsa|dsa|ecdsa|ed25519)|[^/]+\.(pem|key|ppk))$", Opt), Severity.High, "Özel anahtar dosyası açıkta"),
        (new(@"(^|/)\.htpasswd$", Opt), Severity.Medium, "Parola dosyası (.htpasswd) açıkta"),
        (new(@"(^|/)[^/]*(backup|yedek)[^/]*\.(zip|tar|gz|tgz|rar|7z)$", Opt), Severity.Medium, "Site yedeği arşivi açıkta"),
        (new(@"(^|/)(phpinfo|info)\.php$", Opt), Severity.Medium, "phpinfo() sayfası olabilir"),
        (new(@"(^|/)(error_log|debug\.log|php_errors\.log)$", Opt), Severity.Low, "Hata günlüğü açıkta"),
    };

    /// <summary>
    /// Markers in PHP source. One High marker reports a web shell; otherwise two different
    /// markers are needed, since plugins use each of them alone.
    /// </summary>
    public static readonly (Regex Rx, bool High, string Label)[] Patterns =
    {
        (new(@"eval\s*\(\s*(base64_decode|gzinflate|gzuncompress|gzdecode|str_rot13|strrev)\s*\(", Opt), true, "eval(base64_decode(…)) türü çözülüp çalıştırılan kod"),
        (new(@"(eval|assert|create_function)\s*\(\s*(stripslashes\s*\(\s*)?\$_(GET|POST|REQUEST|COOKIE|SERVER)", Opt), true, "istekten gelen kodu çalıştırma"),
        (new(@"(system|shell_exec|passthru|exec|popen|proc_open|pcntl_exec)\s*\(\s*\$_(GET|POST|REQUEST|COOKIE)", Opt), true, "istekten gelen komutu çalıştırma"),
        (new(@"\$_(GET|POST|REQUEST|COOKIE)\s*\[[^\]]{1,64}\]\s*\(", Opt), true, "istekten gelen işlev adını çağırma"),
        (new(@"preg_replace\s*\(\s*['""][^'""]{0,200}/[a-z]*e[a-z]*['""]", Opt), true, "preg_replace /e ile kod çalıştırma"),
        (new(@"FilesMan|b374k|c99shell|r57shell|WSO\s*[0-9]|IndoXploit|Leaf\s*PHPMailer", Opt), true, "bilinen web kabuğu imzası"),
        (new(@"base64_decode\s*\(", Opt), false, "base64_decode"),
        (new(@"(gzinflate|gzuncompress|gzdecode)\s*\(", Opt), false, "sıkıştırılmış kod çözme"),
        (new(@"str_rot13\s*\(", Opt), false, "str_rot13"),
        (new(@"(\\x[0-9a-f]{2}){20}", Opt), false, "uzun onaltılık kaçış dizisi"),
        (new(@"[A-Za-z0-9+/]{400}", Opt), false, "çok uzun base64 metni"),
        (new(@"(chr\s*\(\s*[0-9]+\s*\)\s*\.\s*){5}", Opt), false, "chr() zinciri"),
        (new(@"(shell_exec|passthru|proc_open|popen)\s*\(", Opt), false, "kabuk komutu çalıştırma"),
        (new(@"move_uploaded_file\s*\(", Opt), false, "dosya yükleme"),
    };
}
