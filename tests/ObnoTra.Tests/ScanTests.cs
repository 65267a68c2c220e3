using System.Net;
using ObnoTra.Services.Scan;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>The read-only site scan against a local FTP server, called as src/Cli/Cli.Commands.cs calls it.</summary>
public sealed class ScanTests : IDisposable
{
    private FtpServer? _server;
    private FtpServer _ftp => _server ??= new();
    public void Dispose() => _server?.Dispose();

    private void Plant(string rel, string text)
    {
        var p = Path.Combine(_ftp.Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    [Fact]
    public async Task Planted_shell_and_exposed_config_are_found_and_checked_on_the_site_url()
    {
        Plant("site/index.php", "<?php echo 'hello';");
        Plant("site/wp-content/uploads/2024/x.php", "<?php @eval(base64_decode($_POST['z'])); ?>");
        Plant("site/plugin.php", "<?php $img = base64_decode($data);");
        Plant("site/obf.php", "<?php $a = base64_decode(str_rot13($b));");
        Plant("site/.env", "DB_PASSWORD=hunter2");
        Plant("site/config.php.bak", "<?php $db_pass = 'x';");
        var port = ServerProcess.FreePort();
        using var http = ServerProcess.Start("/usr/bin/python3",
            ["-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", _ftp.Root], port);
        await using var c = await PublishTests.ConnectAsync(_ftp);
        using var web = new HttpScanWeb();

        // The site is a subfolder of the web root, named without a trailing slash.
        var rep = await new SiteScanner(c, web).ScanAsync("/site", new ScanOptions { SiteUrl = $"http://127.0.0.1:{port}/site" }, CancellationToken.None);
        Assert.Equal(6, rep.FilesListed);
        Assert.Contains(rep.Findings, f => f.Path == "wp-content/uploads/2024/x.php" && f.Category == "konum" && f.Severity == Severity.High);
        Assert.Contains(rep.Findings, f => f.Path == "wp-content/uploads/2024/x.php" && f.Category == "içerik" && f.Severity == Severity.High);
        // One weak marker is noise; two make an obfuscation finding.
        Assert.DoesNotContain(rep.Findings, f => f.Path == "plugin.php");
        Assert.Contains(rep.Findings, f => f.Path == "obf.php" && f.Severity == Severity.Medium);
        foreach (var exposed in new[] { ".env", "config.php.bak" })
        {
            var f = Assert.Single(rep.Findings, f => f.Path == exposed && f.Category == "açıkta");
            Assert.Equal(Severity.High, f.Severity);
            Assert.EndsWith(exposed + " → 200", f.Detail);
        }
        Assert.Equal(0, rep.Count(Severity.Low));

        // --no-content: names and places only, nothing is read.
        rep = await new SiteScanner(c, null).ScanAsync("/site", new ScanOptions { Content = false }, CancellationToken.None);
        Assert.Equal(0, rep.FilesRead);
        Assert.DoesNotContain(rep.Findings, f => f.Category == "içerik");
        Assert.Contains(rep.Findings, f => f.Path == "wp-content/uploads/2024/x.php" && f.Category == "konum");
        Assert.Contains(rep.Findings, f => f.Path == ".env" && !f.Detail.Contains("200"));
    }

    [Fact]
    public async Task WordPress_check_without_network_leaves_a_note()
    {
        Plant("wp/wp-includes/version.php", "<?php\n$wp_version = '6.4.2';\n");
        Plant("wp/wp-admin/index.php", "<?php echo 1;");
        await using var c = await PublishTests.ConnectAsync(_ftp);
        // api.wordpress.org is sent to a closed loopback port: the scan runs offline.
        var proxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ServerProcess.FreePort()) { BypassProxyOnLocal = true };
        try
        {
            using var web = new HttpScanWeb();
            var rep = await new SiteScanner(c, web).ScanAsync("/wp", new ScanOptions(), CancellationToken.None);
            Assert.Equal("6.4.2", rep.WordPressVersion);
            Assert.Contains("WordPress resmî sağlama listesi alınamadı; çekirdek bütünlüğü denetlenmedi.", rep.Notes);
        }
        finally { HttpClient.DefaultProxy = proxy; }
    }

    [Fact]
    public void Php_names_and_exposed_files_follow_the_rules()
    {
        Assert.True(ScanRules.IsPhp("a.PHP5"));
        Assert.True(ScanRules.IsPhp("a.phtml"));
        Assert.False(ScanRules.IsPhp("a.php.jpg"));
        Assert.Contains("C99", ScanRules.ShellNames);
        string? Title(string rel) => ScanRules.Sensitive.FirstOrDefault(r => r.Rx.IsMatch(rel)).Title;
        Assert.Equal("Ortam dosyası (.env) açıkta", Title("a/.env.production"));
        Assert.Equal("wp-config.php yedeği açıkta", Title("wp-config.php.bak"));
        Assert.Equal("Veritabanı dökümü açıkta", Title("dump.SQL.gz"));
        Assert.Null(Title("wp-config.php"));
        Assert.Null(Title("assets/key.js"));
    }
}
