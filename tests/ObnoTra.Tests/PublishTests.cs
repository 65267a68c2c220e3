/*
 * Runs the publish pipeline end to end against a local FTP server. PublishPlanner.BuildAsync
 * compares a temporary project tree with a remote folder and returns a plan, and SafePublisher
 * applies that plan, lists its records and rolls back. PublishPaths, GitInfo and PublishCli are
 * also called directly. LocalTree builds each project, `_ftp` starts the server only when first
 * used, and OnServer checks results by reading the server's own disk folder. Some tests set
 * process-wide App.Settings or the data folder, which is why the class is in the AppSettings
 * collection.
 */
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>Safe publish and rollback against a local FTP server, called as src/Cli/Cli.Publish.cs and Cli.Commands.cs call them.</summary>
[Collection("AppSettings")]
public sealed class PublishTests : IDisposable
{
    private FtpServer? _server;
    /// <summary>
    /// Created on first access, so tests that never touch `_ftp` (the git, id and path checks)
    /// start no server, and Dispose only stops one that exists.
    /// </summary>
    private FtpServer _ftp => _server ??= new();
    public void Dispose() => _server?.Dispose();

    /// <summary>
    /// A plain FTP site without TLS. The password is not stored here; ConnectAsync passes it
    /// separately to the factory.
    /// </summary>
    internal static Site FtpSite(FtpServer s) => new() { Name = "test", Protocol = Protocol.Ftp, Host = "127.0.0.1", Port = s.Port, Username = FtpServer.User, UseTls = false };

    internal static async Task<IRemoteClient> ConnectAsync(FtpServer s)
    {
        var c = RemoteClientFactory.Create(FtpSite(s), FtpServer.Password);
        await c.ConnectAsync(CancellationToken.None);
        return c;
    }

    private static string LocalTree(params (string Rel, string Text)[] files)
    {
        var d = ServerProcess.TempDir("obnotra-proj-");
        foreach (var (rel, text) in files) Write(d, rel, text);
        return d;
    }

    private static void Write(string root, string rel, string text)
    {
        var p = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    /// <summary>
    /// Ignore rules are loaded from the local tree itself, so a tree's own ignore file and the
    /// default rules both shape the plan.
    /// </summary>
    private static Task<PublishPlan> PlanAsync(IRemoteClient c, string local, string remote, PublishOptions opt) =>
        PublishPlanner.BuildAsync(c, local, remote, GalnozoIgnore.Load(local), opt, CancellationToken.None, null);

    /// <summary>
    /// The leading slash is trimmed because Path.Combine would throw away the server root if its
    /// second argument were rooted.
    /// </summary>
    private string OnServer(string rel) => Path.Combine(_ftp.Root, rel.TrimStart('/'));

    [Fact]
    public async Task Dry_run_publish_change_with_deletes_history_and_rollback()
    {
        // `.env` is expected to be left out of the plan (it is counted in Ignored and never
        // reaches the server), while the `.htaccess` dotfile is published.
        var local = LocalTree(("index.html", "v1"), ("css/site.css", "body{}"), (".htaccess", "Options -Indexes"), (".env", "SECRET=1"));
        await using var c = await ConnectAsync(_ftp);
        var opt = new PublishOptions { Keep = 5 };

        var plan = await PlanAsync(c, local, "/www", opt);
        Assert.True(plan.RemoteMissing);
        // Ordinal ordering puts ".htaccess" first because '.' sorts before letters.
        Assert.Equal(new[] { ".htaccess", "css/site.css", "index.html" }, plan.Items.Select(i => i.Rel).Order(StringComparer.Ordinal));
        Assert.Equal(3, plan.Adds);
        Assert.True(plan.Ignored >= 1);
        // The plan alone (--dry-run) changes nothing.
        Assert.False(Directory.Exists(OnServer("www")));

        var pub = new SafePublisher(c);
        var first = await pub.PublishAsync(plan, opt, CancellationToken.None);
        Assert.Equal("v1", File.ReadAllText(OnServer("www/index.html")));
        Assert.True(File.Exists(OnServer("www/.htaccess")));
        Assert.False(File.Exists(OnServer("www/.env")));
        Assert.True(PublishPaths.ValidId(first.Id));

        // Second publish: a change, a new file and a delete.
        File.WriteAllText(Path.Combine(local, "index.html"), "version 2");
        File.Delete(Path.Combine(local, "css/site.css"));
        Write(local, "new.txt", "n");
        opt = opt with { DeleteExtraneous = true };
        plan = await PlanAsync(c, local, "/www", opt);
        // Adds is new.txt, Changes is index.html (v1 became version 2) and Deletes is
        // css/site.css, which is planned only because DeleteExtraneous is now on. The single
        // unchanged file is .htaccess.
        Assert.Equal((1, 1, 1), (plan.Adds, plan.Changes, plan.Deletes));
        Assert.Equal(1, plan.Unchanged);
        var second = await pub.PublishAsync(plan, opt, CancellationToken.None);
        Assert.Equal("version 2", File.ReadAllText(OnServer("www/index.html")));
        Assert.False(File.Exists(OnServer("www/css/site.css")));
        Assert.True(File.Exists(OnServer("www/new.txt")));

        var history = await pub.HistoryAsync("/www", CancellationToken.None);
        // History lists the newest publish first.
        Assert.Equal(new[] { second.Id, first.Id }, history.Select(m => m.Id));

        // A null id rolls back the latest publish. It restores index.html and site.css and removes
        // new.txt, which only the second publish added.
        var back = await pub.RollbackAsync("/www", null, CancellationToken.None);
        Assert.Equal(second.Id, back.RollbackOf);
        Assert.Equal("v1", File.ReadAllText(OnServer("www/index.html")));
        Assert.Equal("body{}", File.ReadAllText(OnServer("www/css/site.css")));
        Assert.False(File.Exists(OnServer("www/new.txt")));
        // The rolled-back publish cannot be rolled back twice; the rollback record replaces it.
        history = await pub.HistoryAsync("/www", CancellationToken.None);
        Assert.Equal(new[] { back.Id, first.Id }, history.Select(m => m.Id));
    }

    [Fact]
    public void A_git_worktree_records_the_commit_its_branch_names_in_the_common_dir()
    {
        // A 40-character fake commit id. GitInfo only has to read it back unchanged.
        var sha = new string('a', 40);
        // The worktree folder holds HEAD, which points at refs/heads/main, and commondir "../..",
        // which leads from worktrees/w back to the common folder where that branch file holds the
        // sha.
        var common = LocalTree(("refs/heads/main", sha + "\n"), ("worktrees/w/HEAD", "ref: refs/heads/main\n"), ("worktrees/w/commondir", "../..\n"));
        // The project's `.git` is a file, not a folder, so GitInfo has to follow its gitdir line
        // into the worktree folder.
        var tree = LocalTree((".git", "gitdir: " + Path.Combine(common, "worktrees", "w") + "\n"));
        Assert.Equal((sha, false), GitInfo.Read(tree));
    }

    [Fact]
    public async Task Planner_ignores_blocks_links_and_skips_excluded_remote_folders()
    {
        var local = LocalTree(("a.txt", "a"), ("build/out.js", "x"), ("keep/build/k.txt", "k"), (".obnotra-cop/t.txt", "t"),
            (".ciciignore", "build/\n!keep/build/\n*.log\n"), ("debug.log", "l"));
        // A link inside the project that points at the system temp folder. The planner must block
        // it rather than follow it.
        Directory.CreateSymbolicLink(Path.Combine(local, "link"), Path.GetTempPath());
        // The remote folder that ExcludedRemotePaths names. The local `.obnotra-cop/t.txt` maps
        // into it, so that file is blocked. The null entry in the list must not stop the plan from
        // being built.
        Directory.CreateDirectory(OnServer("ign/.obnotra-cop"));
        await using var c = await ConnectAsync(_ftp);
        var plan = await PlanAsync(c, local, "/ign", new PublishOptions { ExcludedRemotePaths = ["/ign/.obnotra-cop", null] });

        Assert.False(plan.RootBlocked);
        // "build/" is ignored at the root only; "!keep/build/" brings the nested one back.
        Assert.Equal(new[] { "a.txt", "keep/build/k.txt" }, plan.Items.Select(i => i.Rel).Order(StringComparer.Ordinal));
        Assert.Equal(3, plan.Ignored);                       // build/, debug.log, .ciciignore
        Assert.Equal(2, plan.Blocked);                       // the local link and the excluded folder
        Assert.Contains(plan.BlockNotes(), n => n.StartsWith("link:"));
        Assert.Contains(plan.BlockNotes(), n => n.StartsWith(".obnotra-cop/t.txt:"));
    }

    [Fact]
    public async Task Planner_compares_by_size_time_or_hash()
    {
        // All three files are 3 bytes on both sides, so Size mode alone can never see a change.
        var local = LocalTree(("same.txt", "abc"), ("touched.txt", "abc"), ("edited.txt", "abc"));
        Write(_ftp.Root, "cmp/same.txt", "abc");
        Write(_ftp.Root, "cmp/touched.txt", "abc");
        Write(_ftp.Root, "cmp/edited.txt", "xyz");
        var t = DateTime.Now.AddDays(-2);
        foreach (var n in new[] { "same.txt", "touched.txt", "edited.txt" })
        {
            File.SetLastWriteTime(OnServer("cmp/" + n), t);
            // Only touched.txt gets a newer local time, one hour after the remote copy. Its
            // content is the same.
            File.SetLastWriteTime(Path.Combine(local, n), n == "touched.txt" ? t.AddHours(1) : t);
        }
        await using var c = await ConnectAsync(_ftp);
        string Changed(PublishPlan p) => string.Join(",", p.Items.Where(i => i.Action == PublishAction.Change).Select(i => i.Rel).Order(StringComparer.Ordinal));

        // Size finds nothing. SizeAndTime finds touched.txt by its time but misses edited.txt,
        // whose size and time match. Hash finds only edited.txt, because touched.txt has the same
        // bytes.
        Assert.Equal("", Changed(await PlanAsync(c, local, "/cmp", new PublishOptions { Compare = CompareMode.Size })));
        Assert.Equal("touched.txt", Changed(await PlanAsync(c, local, "/cmp", new PublishOptions { Compare = CompareMode.SizeAndTime })));
        Assert.Equal("edited.txt", Changed(await PlanAsync(c, local, "/cmp", new PublishOptions { Compare = CompareMode.Hash })));
    }

    [Fact]
    public async Task Deletes_need_the_option_spare_ignored_files_and_never_follow_an_empty_source()
    {
        Write(_ftp.Root, "del/old.txt", "o");
        Write(_ftp.Root, "del/.env", "SECRET=1");
        Write(_ftp.Root, "del/node_modules/m.js", "m");
        await using var c = await ConnectAsync(_ftp);
        var local = LocalTree(("index.html", "i"));

        // With the default options, old.txt is extraneous but no delete is planned.
        Assert.Equal(0, (await PlanAsync(c, local, "/del", new PublishOptions())).Deletes);
        var plan = await PlanAsync(c, local, "/del", new PublishOptions { DeleteExtraneous = true });
        // .env and node_modules/ are left out by the default ignore rules, so they stay on the site.
        Assert.Equal(new[] { "old.txt" }, plan.Items.Where(i => i.Action == PublishAction.Delete).Select(i => i.Rel));

        // A project folder with no files at all. The plan marks it SourceEmpty and holds no
        // actions, so DeleteExtraneous cannot wipe /del.
        var empty = ServerProcess.TempDir("obnotra-empty-");
        plan = await PlanAsync(c, empty, "/del", new PublishOptions { DeleteExtraneous = true });
        Assert.True(plan.SourceEmpty);
        Assert.True(plan.IsEmpty);
    }

    [Fact]
    public async Task Root_and_unverified_targets_are_blocked_and_the_publish_refuses_them()
    {
        var local = LocalTree(("index.html", "i"));
        Directory.CreateDirectory(OnServer("real"));
        await using var c = await ConnectAsync(_ftp);

        // Removing what the project lacks at the server root would remove other sites.
        var opt = new PublishOptions { DeleteExtraneous = true };
        var plan = await PlanAsync(c, local, "/", opt);
        Assert.True(plan.RootBlocked);
        // PublishAsync refuses a root-blocked plan by throwing, and SiteUnchanged confirms that
        // nothing reached the server before the refusal.
        var ex = await Assert.ThrowsAsync<PublishException>(() => new SafePublisher(c).PublishAsync(plan, opt, CancellationToken.None));
        Assert.True(ex.SiteUnchanged);
        Assert.False(File.Exists(OnServer("index.html")));

        // pyftpdlib reports no physical paths, so in strict link-guard mode no target can be
        // proven not to be a link (symlink/junction), and a target that cannot be is blocked.
        App.Settings = new Settings { LinkGuardMode = "Strict" };
        try
        {
            plan = await PlanAsync(c, local, "/real", new PublishOptions());
            Assert.True(plan.RootBlocked);
            Assert.Contains("/real", plan.RootNote);
        }
        finally { App.Settings = new Settings(); }
    }

    [Fact]
    public void Manifest_ids_and_paths_are_checked_before_a_rollback_trusts_them()
    {
        // Ids are timestamps, optionally followed by a suffix. Any text carrying ".." or a slash
        // is refused, so an id can never point outside the history folder.
        Assert.True(PublishPaths.ValidId("20240102-030405"));
        Assert.True(PublishPaths.ValidId("20240102-030405-geri-2"));
        Assert.False(PublishPaths.ValidId("../20240102-030405"));
        Assert.False(PublishPaths.ValidId("20240102-030405/x"));
        // Relative paths with "..", a leading slash or an empty segment ("a//b") are refused.
        Assert.True(PublishPaths.SafeRel("css/site.css"));
        Assert.False(PublishPaths.SafeRel("../etc/passwd"));
        Assert.False(PublishPaths.SafeRel("/abs"));
        Assert.False(PublishPaths.SafeRel("a//b"));
        // The history folder sits beside the site under "/.obnotra-yayin", keyed by the target
        // path with its trailing slash removed. The server root yields the bare folder and true.
        Assert.Equal(("/.obnotra-yayin/www", false), PublishPaths.For("/www/"));
        Assert.Equal(("/.obnotra-yayin", true), PublishPaths.For("/"));
    }

    [Fact]
    public async Task PublishCli_publishes_a_saved_site_from_its_data_folder()
    {
        var data = ServerProcess.TempDir("obnotra-data-");
        var local = LocalTree(("index.html", "cli"));
        // The site is saved the way the GUI saves it: sites.json in the data folder, password sealed.
        AppPaths.UseDataDir(data);
        var site = FtpSite(_ftp);
        site.Name = "Yayın Sitesi";
        site.PasswordProtected = Secrets.Protect(FtpServer.Password)!;
        // The CLI call passes no remote folder, so the target is taken from the saved site's
        // PublishRemote.
        site.PublishRemote = "/cli";
        var store = new SiteStore();
        store.Root.Sites.Add(site);
        store.Save();

        // The name is matched without regard to case ("Yayın Sitesi" against "yayın sitesi"). A
        // return code of 0 means the publish succeeded.
        var rc = await PublishCli.RunAsync(["--publish", "yayın sitesi", "--local", local, "--data-dir", data]);
        Assert.Equal(0, rc);
        Assert.Equal("cli", File.ReadAllText(OnServer("cli/index.html")));
        // An unknown site name makes the CLI return 1.
        Assert.Equal(1, await PublishCli.RunAsync(["--publish", "Başka", "--data-dir", data]));
    }
}
