using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;
using CliApp = ObnoTra.Cli.Cli;

namespace ObnoTra.Tests;

/// <summary>One FTP server and one CLI home for the whole class; the secrets come from the environment, as for a user.</summary>
public sealed class CliFixture : IDisposable
{
    public FtpServer Ftp { get; } = new();
    public string Home { get; } = ServerProcess.TempDir("obnotra-clihome-");

    public CliFixture()
    {
        // Cli.HomeDir is read once, when the class is first touched: this runs before any test does.
        Environment.SetEnvironmentVariable("OBNOTRA_HOME", Home);
        Environment.SetEnvironmentVariable("OBNOTRA_PASSWORD", FtpServer.Password);
        Environment.SetEnvironmentVariable("OBNOTRA_PASSWORD2", FtpServer.Password);
        Environment.SetEnvironmentVariable("OBNOTRA_VAULT_PASSWORD", "kasa-parolasi-1234");
    }

    public void Dispose()
    {
        Ftp.Dispose();
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>Every command of `obnotra`, run through Cli.RunAsync as Program.Main runs it.</summary>
[Collection("AppSettings")]
public sealed class CliTests : IClassFixture<CliFixture>, IDisposable
{
    private readonly CliFixture fx;
    private readonly Settings _settings = App.Settings;
    public CliTests(CliFixture fx) => this.fx = fx;

    // The CLI loads its own settings and trust session; the next test class gets the old ones back.
    public void Dispose() { App.Settings = _settings; HostKeyTrust.ExplicitTrustSession = false; }

    private string Url(string path) => $"ftp://{FtpServer.User}@127.0.0.1:{fx.Ftp.Port}{path}";
    private string Srv(string rel) => Path.Combine(fx.Ftp.Root, rel.TrimStart('/'));

    private void Plant(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Srv(rel))!);
        File.WriteAllText(Srv(rel), text);
    }

    private static string Tree(params (string Rel, string Text)[] files)
    {
        var d = ServerProcess.TempDir("obnotra-clilocal-");
        foreach (var (rel, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, rel))!);
            File.WriteAllText(Path.Combine(d, rel), text);
        }
        return d;
    }

    private static async Task<(int Rc, string Out, string Err)> Run(params string[] args)
    {
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var o = new StringWriter();
        var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try { return (await CliApp.RunAsync(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    [Fact]
    public async Task Version_and_help()
    {
        var (rc, o, _) = await Run("--version");
        Assert.Equal((0, "obnotra 2.37.0-rc.1"), (rc, o.Trim()));
        (rc, o, _) = await Run("--help");
        Assert.Equal(0, rc);
        Assert.Contains("obnotra sync upload|download", o);
        // No command at all prints the same text as a mistake.
        Assert.Equal(1, (await Run()).Rc);
    }

    [Fact]
    public async Task Usage_mistakes_exit_1_with_their_message()
    {
        var (rc, _, e) = await Run("frobnicate");
        Assert.Equal(1, rc);
        Assert.Contains("Bilinmeyen komut: frobnicate", e);
        (rc, _, e) = await Run("get", Url("/x.txt"));
        Assert.Equal(1, rc);
        Assert.Contains("Eksik argüman: YEREL_DOSYA", e);
        // The test host's output is redirected, as a script's is.
        (rc, _, e) = await Run("ls", $"ftp://{FtpServer.User}:{FtpServer.Password}@127.0.0.1:{fx.Ftp.Port}/");
        Assert.Equal(1, rc);
        Assert.Contains("Parola adreste yazılı; gözetimsiz çalışmada kabul edilmez", e);
    }

    [Fact]
    public async Task Put_ls_and_get_one_file()
    {
        // A text name in the default (Auto) mode: its LF line ends come back as they went.
        var local = Tree(("up.txt", "pay\nload\n"));
        var (rc, o, _) = await Run("put", Path.Combine(local, "up.txt"), Url("/io/"));
        Assert.Equal((0, "/io/up.txt"), (rc, o.Trim()));
        (rc, o, _) = await Run("ls", Url("/io"));
        Assert.Equal(0, rc);
        Assert.Contains(" up.txt", o);
        var back = Path.Combine(local, "back.txt");
        Assert.Equal(0, (await Run("get", Url("/io/up.txt"), back)).Rc);
        Assert.Equal("pay\nload\n", File.ReadAllText(back));
    }

    [Fact]
    public async Task Tree_put_and_get_with_filters_and_dry_run()
    {
        var local = Tree(("a.txt", "a"), ("b.log", "b"), ("s/c.txt", "c"));
        Assert.Equal(0, (await Run("put", "-r", local, Url("/tree"), "--exclude", "*.log", "--dry-run")).Rc);
        Assert.False(Directory.Exists(Srv("tree")));
        Assert.Equal(0, (await Run("put", "-r", local, Url("/tree"), "--exclude", "*.log")).Rc);
        Assert.True(File.Exists(Srv("tree/s/c.txt")));
        Assert.False(File.Exists(Srv("tree/b.log")));

        var down = Path.Combine(ServerProcess.TempDir("obnotra-clidown-"), "t");
        Assert.Equal(0, (await Run("get", "-r", Url("/tree"), down, "--include", "a.txt")).Rc);
        Assert.Equal("a", File.ReadAllText(Path.Combine(down, "a.txt")));
        Assert.False(File.Exists(Path.Combine(down, "s", "c.txt")));
    }

    [Fact]
    public async Task Mkdir_needs_p_for_missing_parents()
    {
        var (rc, _, e) = await Run("mkdir", Url("/mk/a/b"));
        Assert.Equal(2, rc);
        Assert.Contains("Üst klasör yok", e);
        Assert.Equal(0, (await Run("mkdir", "-p", Url("/mk/a/b"))).Rc);
        Assert.True(Directory.Exists(Srv("mk/a/b")));
    }

    [Fact]
    public async Task Rm_asks_for_yes_and_recycle_moves_a_tree_to_the_trash()
    {
        Plant("rm/f.txt", "f");
        Plant("rm/d/x.txt", "x");
        Assert.Equal(1, (await Run("rm", Url("/rm/f.txt"))).Rc);
        Assert.True(File.Exists(Srv("rm/f.txt")));
        Assert.Equal(0, (await Run("rm", Url("/rm/f.txt"), "--yes")).Rc);
        Assert.False(File.Exists(Srv("rm/f.txt")));

        Assert.Equal(0, (await Run("rm", "-r", Url("/rm/d"), "--recycle", "--yes")).Rc);
        Assert.False(Directory.Exists(Srv("rm/d")));
        Assert.Contains(Directory.GetFiles(Srv(".obnotra-cop"), "x.txt", SearchOption.AllDirectories), f => f.EndsWith("/rm/d/x.txt"));
    }

    [Fact]
    public async Task Mv_skips_or_replaces_an_existing_target()
    {
        Plant("mv/new.txt", "new");
        Plant("mv/a.txt", "old");
        Assert.Equal(0, (await Run("mv", Url("/mv/new.txt"), "/mv/a.txt", "--overwrite", "skip")).Rc);
        Assert.Equal("old", File.ReadAllText(Srv("mv/a.txt")));
        Assert.Equal(0, (await Run("mv", Url("/mv/new.txt"), "/mv/a.txt", "--overwrite", "replace", "--yes")).Rc);
        Assert.Equal("new", File.ReadAllText(Srv("mv/a.txt")));
        Assert.False(File.Exists(Srv("mv/new.txt")));
    }

    [Fact]
    public async Task Chmod_r_sets_file_and_folder_modes()
    {
        Plant("ch/f.txt", "f");
        Plant("ch/d/g.txt", "g");
        Assert.Equal(0, (await Run("chmod", "-r", Url("/ch"), "--files", "600", "--dirs", "700")).Rc);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Srv("ch/d/g.txt")));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Srv("ch/d")));
    }

    [Fact]
    public async Task Sync_upload_mirror_and_download_timestamps()
    {
        var local = Tree(("a.txt", "a"), ("b.txt", "b"));
        Plant("sy/a.txt", "a");
        Plant("sy/extra.txt", "x");
        // Deleting extras needs an explicit yes.
        Assert.Equal(1, (await Run("sync", "upload", local, Url("/sy"), "--mirror")).Rc);
        Assert.Equal(0, (await Run("sync", "upload", local, Url("/sy"), "--mirror", "--yes")).Rc);
        Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(Srv("sy")).Select(Path.GetFileName).Order());

        var when = new DateTime(2021, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Srv("sy/b.txt"), when);
        Assert.Equal(0, (await Run("sync", "download", local, Url("/sy"), "--timestamps", "--yes")).Rc);
        Assert.Equal(when, File.GetLastWriteTimeUtc(Path.Combine(local, "b.txt")));
    }

    [Fact]
    public async Task Watch_uploads_a_change_until_its_duration_ends()
    {
        var local = Tree();
        var watch = Run("watch", local, Url("/wt"), "--duration", "5");
        // The remote root is made before the watcher starts.
        for (var i = 0; i < 100 && !Directory.Exists(Srv("wt")); i++) await Task.Delay(50);
        await Task.Delay(1000);
        File.WriteAllText(Path.Combine(local, "w.txt"), "w");
        var (rc, o, _) = await watch;
        Assert.Equal(0, rc);
        Assert.Contains("İzleme bitti: 1 dosya yüklendi", o);
        Assert.Equal("w", File.ReadAllText(Srv("wt/w.txt")));
    }

    [Fact]
    public async Task Trust_cert_saves_the_pin_for_later_runs()
    {
        using var ftps = new FtpServer(FtpMode.Explicit);
        var url = $"ftps://{FtpServer.User}@127.0.0.1:{ftps.Port}/";
        // A self-signed certificate is refused until it is trusted.
        Assert.Equal(2, (await Run("ls", url)).Rc);
        var (rc, o, _) = await Run("trust", url, "--cert", ftps.CertSha256);
        Assert.Equal(0, rc);
        Assert.Contains("Kaydedildi:", o);
        Assert.Contains(ftps.CertSha256, File.ReadAllText(Path.Combine(fx.Home, "guvenilen.json")));
        Assert.Equal(0, (await Run("ls", url)).Rc);
    }

    [Fact]
    public async Task Queue_export_import_and_run()
    {
        var local = Tree(("q1.bin", "q1"));
        Plant("qsrc/q2.bin", "q2");
        var gui = Path.Combine(local, "gui-queue.json");
        var id = Guid.NewGuid();
        File.WriteAllText(gui, $$"""
            {"Items":[{"SiteId":"{{id}}","SiteName":"srv","Direction":1,"LocalPath":"{{local}}/q1.bin","RemotePath":"/qdst/q1.bin","Size":2},
                      {"SiteId":"{{id}}","SiteName":"srv","Direction":0,"LocalPath":"{{local}}/q2.bin","RemotePath":"/qsrc/q2.bin","Size":2}]}
            """);
        var jobs = Path.Combine(local, "jobs.json");
        Assert.Equal(0, (await Run("queue", "export", jobs, "--from", gui)).Rc);

        // Upload jobs are sealed for the queue file they go into (DPAPI, the stand-in on Linux).
        var to = Path.Combine(local, "queue.json");
        Assert.Equal(0, (await Run("queue", "import", jobs, "--to", to)).Rc);
        var items = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(to))!["Items"]!.AsArray();
        Assert.Equal(2, items.Count);
        Assert.NotNull((string?)items[0]!["Seal"]);

        Assert.Equal(0, (await Run("queue", "run", jobs, "--map", "srv=" + Url("/"), "--dry-run")).Rc);
        Assert.False(File.Exists(Srv("qdst/q1.bin")));
        Assert.Equal(0, (await Run("queue", "run", jobs, "--map", "srv=" + Url("/"))).Rc);
        Assert.Equal("q1", File.ReadAllText(Srv("qdst/q1.bin")));
        Assert.Equal("q2", File.ReadAllText(Path.Combine(local, "q2.bin")));
    }

    [Fact]
    public async Task Migrate_copies_text_byte_for_byte_between_two_ftp_addresses()
    {
        // A line end would change size in FTP's ASCII mode; a migration copies bytes.
        Plant("mig/a.txt", "line\n");
        Plant("mig/s/b.log", "x\ny\n");
        var (rc, o, _) = await Run("migrate", Url("/mig"), Url("/migcopy"), "--verify");
        Assert.Equal(0, rc);
        Assert.Contains("2 dosya (9 B) taşındı", o);
        Assert.Equal("x\ny\n", File.ReadAllText(Srv("migcopy/s/b.log")));
    }

    [Fact]
    public async Task Publish_dry_run_real_and_delete_then_rollback_list_and_id()
    {
        var local = Tree(("index.html", "v1"), ("css/s.css", "body{}"));
        Assert.Equal(0, (await Run("publish", local, Url("/www"), "--dry-run")).Rc);
        Assert.False(Directory.Exists(Srv("www")));
        Assert.Equal(0, (await Run("publish", local, Url("/www"))).Rc);
        Assert.Equal("v1", File.ReadAllText(Srv("www/index.html")));

        File.WriteAllText(Path.Combine(local, "index.html"), "v2 is longer");
        File.Delete(Path.Combine(local, "css", "s.css"));
        Assert.Equal(0, (await Run("publish", local, Url("/www"), "--delete")).Rc);
        Assert.Equal("v2 is longer", File.ReadAllText(Srv("www/index.html")));
        Assert.False(File.Exists(Srv("www/css/s.css")));

        var (rc, o, _) = await Run("rollback", Url("/www"), "--list");
        Assert.Equal(0, rc);
        var ids = o.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]).ToList();
        Assert.Equal(2, ids.Count);
        Assert.Equal(0, (await Run("rollback", Url("/www"), "--id", ids[0])).Rc);
        Assert.Equal("v1", File.ReadAllText(Srv("www/index.html")));
        Assert.Equal("body{}", File.ReadAllText(Srv("www/css/s.css")));
    }

    [Fact]
    public async Task Scan_finds_a_planted_shell_and_checks_the_site_url()
    {
        Plant("scan/index.html", "hi");
        Plant("scan/shell.php", "<?php eval(base64_decode($_POST['x'])); ?>");
        Plant("scan/backup.sql", "CREATE TABLE t;");
        var port = ServerProcess.FreePort();
        using var http = ServerProcess.Start("/usr/bin/python3",
            ["-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", Srv("scan")], port);
        var (rc, o, _) = await Run("scan", Url("/scan"), "--site-url", $"http://127.0.0.1:{port}/");
        Assert.Equal(3, rc);
        Assert.Contains("[High] Web kabuğu / arka kapı kalıbı — shell.php", o);
        Assert.Contains($"http://127.0.0.1:{port}/backup.sql → 200", o);
    }

    [Fact]
    public async Task Vault_init_backup_twice_restore_check_and_forget()
    {
        var src = Tree(("one.txt", "1"), ("d/r.bin", "rrr"));
        var vault = Url("/kasa");
        var (rc, o, _) = await Run("vault", "init", vault);
        Assert.Equal(0, rc);
        Assert.Contains("Kurtarma anahtarı", o);
        (rc, _, var e) = await Run("vault", "backup", vault, src);
        Assert.True(rc == 0, e);
        File.WriteAllText(Path.Combine(src, "two.txt"), "2");
        (rc, _, e) = await Run("vault", "backup", vault, src);
        Assert.True(rc == 0, e);

        (rc, o, _) = await Run("vault", "snapshots", vault);
        var ids = o.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]).ToList();
        Assert.Equal(2, ids.Count);
        var back = Path.Combine(ServerProcess.TempDir("obnotra-clirestore-"), "r");
        (rc, _, e) = await Run("vault", "restore", vault, back, "--snapshot", ids[1]);
        Assert.True(rc == 0, e);
        Assert.Equal("rrr", File.ReadAllText(Path.Combine(back, "d", "r.bin")));
        Assert.False(File.Exists(Path.Combine(back, "two.txt")));
        (rc, _, e) = await Run("vault", "check", vault, "--full");
        Assert.True(rc == 0, e);
        (rc, _, e) = await Run("vault", "forget", vault, "--keep-last", "1");
        Assert.True(rc == 0, e);
        (_, o, _) = await Run("vault", "snapshots", vault);
        Assert.Equal(ids[0], o.Trim().Split(' ')[0]);
    }

    [Fact]
    public async Task A_webdav_target_that_does_not_exist_yet_starts_in_its_nearest_collection()
    {
        using var dav = new WebDavServer();
        Environment.SetEnvironmentVariable("OBNOTRA_DAV_PW", WebDavServer.Password);
        var (rc, _, e) = await Run("mkdir", "-p", $"dav://{WebDavServer.User}@127.0.0.1:{dav.Port}/new/a", "--password-env", "OBNOTRA_DAV_PW");
        Assert.True(rc == 0, e);
        Assert.True(Directory.Exists(Path.Combine(dav.Root, "new", "a")));
    }
}
