/*
 * Pushes uploads and downloads through the process-wide App.Queue against real FTP and SFTP
 * servers shared through QueueFixture. Each test builds TransferItems with Up or Down, tags them
 * with a run id, enqueues them and waits for that run, then checks item status, the files on each
 * side and TransferHistory. The constructor points the data folder and queue.json at the fixture's
 * folder. Dispose resets the conflict callback and the retry settings, because the queue and
 * App.Settings outlive each test.
 */
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>One FTP and one SFTP server and a private data folder (history.jsonl, queue.json).</summary>
public sealed class QueueFixture : IDisposable
{
    public FtpServer Ftp { get; } = new();
    public SshServer Ssh { get; } = new();
    public string Data { get; } = ServerProcess.TempDir("obnotra-data-");

    /// <summary>
    /// HostKeyTrust.SaveSettings is replaced by a no-op, so whatever it would save while these
    /// tests connect is not written.
    /// </summary>
    public QueueFixture() => HostKeyTrust.SaveSettings = () => { };

    public Site FtpSite() => new() { Name = "ftp", Protocol = Protocol.Ftp, Host = "127.0.0.1", Port = Ftp.Port, Username = FtpServer.User, UseTls = false };
    /// <summary>
    /// The SFTP site sets no UseTls. Its password, like the FTP one, is supplied per item.
    /// </summary>
    public Site SftpSite() => new() { Name = "sftp", Protocol = Protocol.Sftp, Host = "127.0.0.1", Port = Ssh.Port, Username = SshServer.User };

    public void Dispose()
    {
        Ftp.Dispose();
        Ssh.Dispose();
        // Failure to delete the data folder is ignored, so cleanup never fails a test run.
        try { Directory.Delete(Data, true); } catch { }
    }
}

/// <summary>In the AppSettings collection: the data folder is process-wide.</summary>
[Collection("AppSettings")]
public class QueueTests : IClassFixture<QueueFixture>, IDisposable
{
    private readonly QueueFixture fx;
    private readonly string _local = ServerProcess.TempDir("obnotra-q-");
    /// <summary>
    /// Captured when the test class is built, before any test changes them. Dispose writes them
    /// back after the retry test sets (2, 1).
    /// </summary>
    private readonly (int, int) _retry = (App.Settings.TransferRetryCount, App.Settings.RetryDelaySec);

    public QueueTests(QueueFixture fx)
    {
        this.fx = fx;
        AppPaths.UseDataDir(fx.Data);
        QueueStore.PathOverride = Path.Combine(fx.Data, "queue.json");
    }

    public void Dispose()
    {
        App.Queue.AskConflict = null;
        (App.Settings.TransferRetryCount, App.Settings.RetryDelaySec) = _retry;
        try { Directory.Delete(_local, true); } catch { }
    }

    private string LocalFile(string name, string text)
    {
        var p = Path.Combine(_local, name);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>
    /// Size is read from the local file, so the file must exist before Up is called. Downloads
    /// leave Size unset.
    /// </summary>
    private static TransferItem Up(Site site, string pw, string local, string remote, Guid? run = null, OverwriteRule? rule = null) => new()
    {
        Site = site, Password = pw, Direction = TransferDirection.Upload, LocalPath = local, RemotePath = remote,
        Size = new FileInfo(local).Length, RunId = run, RuleOverride = rule,
    };

    private static TransferItem Down(Site site, string pw, string remote, string local, Guid? run = null) => new()
    {
        Site = site, Password = pw, Direction = TransferDirection.Download, LocalPath = local, RemotePath = remote, RunId = run,
    };

    /// <summary>
    /// WaitForRunAsync waits only for items carrying this run id. The 60-second token makes a stuck
    /// run fail the test instead of hanging it.
    /// </summary>
    private static async Task RunAsync(TransferQueue q, Guid run, params TransferItem[] items)
    {
        q.EnqueueRange(items);
        await q.WaitForRunAsync(run, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
    }

    [Fact]
    public async Task Items_run_to_done_over_ftp_and_sftp_and_are_written_to_history()
    {
        var q = App.Queue;
        var run = Guid.NewGuid();
        // The SFTP test server serves its root folder under its disk path, so the download's
        // RemotePath is that disk path, and history is checked against the same string.
        var ssh = Path.Combine(fx.Ssh.Root, "dl.txt");
        File.WriteAllText(ssh, "sftp'den");
        // The local "alt" folder does not exist yet; the download has to create it.
        var got = Path.Combine(_local, "alt", "dl.txt");
        var up = Up(fx.FtpSite(), FtpServer.Password, LocalFile("a.txt", "ftp'ye"), "/q1/yeni/a.txt", run);
        var down = Down(fx.SftpSite(), SshServer.Password, ssh, got, run);

        await RunAsync(q, run, up, down);

        Assert.Equal((TransferStatus.Tamamlandı, TransferStatus.Tamamlandı), (up.Status, down.Status));
        // The missing remote folders were made; the download went into its new local folder.
        Assert.Equal("ftp'ye", File.ReadAllText(Path.Combine(fx.Ftp.Root, "q1", "yeni", "a.txt")));
        Assert.Equal("sftp'den", File.ReadAllText(got));
        var history = TransferHistory.Read();
        Assert.Contains(history, h => h.RemotePath == "/q1/yeni/a.txt" && h.Status == "Tamamlandı" && h.Site == "ftp");
        Assert.Contains(history, h => h.RemotePath == ssh && h.Status == "Tamamlandı" && h.Site == "sftp");
    }

    [Fact]
    public async Task A_failing_item_is_retried_then_ends_in_error()
    {
        (App.Settings.TransferRetryCount, App.Settings.RetryDelaySec) = (2, 1);
        var q = App.Queue;
        var run = Guid.NewGuid();
        // Nothing listens on the port: a refused connection is worth another try.
        var site = fx.FtpSite();
        // A free port that nothing listens on, so every connection attempt is refused.
        site.Port = ServerProcess.FreePort();
        (site.Options ??= new()).RetryAttempts = 0;
        var it = Up(site, FtpServer.Password, LocalFile("r.txt", "x"), "/r.txt", run);

        await RunAsync(q, run, it);

        Assert.Equal(TransferStatus.Hata, it.Status);
        // With the site's RetryAttempts at 0, Attempt ends at 3: one try plus TransferRetryCount =
        // 2 retries, one second apart.
        Assert.Equal(3, it.Attempt);
        Assert.Contains(TransferHistory.Read(), h => h.LocalPath == it.LocalPath && h.Status == "Hata");
    }

    [Fact]
    public async Task A_conflict_follows_the_items_rule_or_the_answer_given_for_all()
    {
        var dir = Directory.CreateDirectory(Path.Combine(fx.Ftp.Root, "cakisma")).FullName;
        foreach (var n in new[] { "skip.txt", "rename.txt", "ask1.txt", "ask2.txt" }) File.WriteAllText(Path.Combine(dir, n), "eski");
        var q = App.Queue;
        var asked = 0;
        // Counts the questions and answers Overwrite with the "for all" flag set. Later Ask
        // conflicts in the run then reuse that answer without calling back.
        q.AskConflict = (item, facts, why) => { asked++; return (OverwriteRule.Overwrite, true); };
        var run = Guid.NewGuid();
        var site = fx.FtpSite();
        // Limits the site to one connection. The single-question assertion relies on the first
        // answer being stored before the second Ask conflict is handled.
        site.MaxConnections = 1;
        var skip = Up(site, FtpServer.Password, LocalFile("skip.txt", "yeni"), "/cakisma/skip.txt", run, OverwriteRule.Skip);
        var rename = Up(site, FtpServer.Password, LocalFile("rename.txt", "yeni"), "/cakisma/rename.txt", run, OverwriteRule.Rename);
        var ask1 = Up(site, FtpServer.Password, LocalFile("ask1.txt", "yeni"), "/cakisma/ask1.txt", run, OverwriteRule.Ask);
        var ask2 = Up(site, FtpServer.Password, LocalFile("ask2.txt", "yeni"), "/cakisma/ask2.txt", run, OverwriteRule.Ask);

        await RunAsync(q, run, skip, rename, ask1, ask2);

        Assert.Equal(TransferStatus.Atlandı, skip.Status);
        Assert.Equal("eski", File.ReadAllText(Path.Combine(dir, "skip.txt")));
        // Rename keeps the old file and uploads to the first free name, "rename (1).txt", and it
        // updates the item's RemotePath to match.
        Assert.Equal(("/cakisma/rename (1).txt", "eski", "yeni"),
            (rename.RemotePath, File.ReadAllText(Path.Combine(dir, "rename.txt")), File.ReadAllText(Path.Combine(dir, "rename (1).txt"))));
        // One question; its "for all" answer covers the second conflict.
        Assert.Equal(1, asked);
        Assert.Equal(("yeni", "yeni"), (File.ReadAllText(Path.Combine(dir, "ask1.txt")), File.ReadAllText(Path.Combine(dir, "ask2.txt"))));

        // Without anyone to ask, the rule for an unanswered question (Skip) decides.
        var alone = App.Queue;
        alone.AskConflict = null;
        var run2 = Guid.NewGuid();
        // ask3 targets ask1.txt, which exists after the first run, so it conflicts. With
        // AskConflict null, the item is skipped.
        var ask3 = Up(site, FtpServer.Password, LocalFile("ask3.txt", "başka"), "/cakisma/ask1.txt", run2, OverwriteRule.Ask);
        await RunAsync(alone, run2, ask3);
        Assert.Equal(TransferStatus.Atlandı, ask3.Status);
    }

    [Fact]
    public async Task Overwriting_with_recycle_on_moves_the_old_file_into_the_server_trash_first()
    {
        var dir = Directory.CreateDirectory(Path.Combine(fx.Ftp.Root, "copte")).FullName;
        File.WriteAllText(Path.Combine(dir, "r.txt"), "eski");
        var site = fx.FtpSite();
        site.RemotePath = "/copte";
        // RecycleEnabled and RecycleOnOverwrite together make an overwrite first move the existing
        // file under the site's RemotePath into `.obnotra-cop`.
        site.Options = new() { RecycleEnabled = true, RecycleOnOverwrite = true };
        var run = Guid.NewGuid();
        var it = Up(site, FtpServer.Password, LocalFile("r.txt", "yeni"), "/copte/r.txt", run, OverwriteRule.Overwrite);

        await RunAsync(App.Queue, run, it);

        Assert.Equal(TransferStatus.Tamamlandı, it.Status);
        Assert.Equal("yeni", File.ReadAllText(Path.Combine(dir, "r.txt")));
        // Searched recursively, since only the file's presence somewhere under `.obnotra-cop` is
        // asserted, not its subfolder.
        var old = Directory.GetFiles(Path.Combine(dir, ".obnotra-cop"), "r.txt", SearchOption.AllDirectories);
        Assert.Equal("eski", File.ReadAllText(Assert.Single(old)));
    }

    [Fact]
    public async Task A_run_is_awaited_and_counted_until_forgotten()
    {
        File.WriteAllText(Path.Combine(fx.Ftp.Root, "var.txt"), "var");
        var q = App.Queue;
        var run = Guid.NewGuid();
        // `other` has no run id, so it is absent from every per-run count below.
        var other = Up(fx.FtpSite(), FtpServer.Password, LocalFile("o.txt", "o"), "/o.txt");
        var ok = Down(fx.FtpSite(), FtpServer.Password, "/var.txt", Path.Combine(_local, "var.txt"), run);
        var missing = Down(fx.FtpSite(), FtpServer.Password, "/yok.txt", Path.Combine(_local, "yok.txt"), run);
        // The remote /var.txt exists and the rule is Skip, so this item ends skipped without
        // uploading.
        var skipped = Up(fx.FtpSite(), FtpServer.Password, LocalFile("s.txt", "s"), "/var.txt", run, OverwriteRule.Skip);

        // Pausing keeps the items pending, so the count of 3 is taken before any of them finishes:
        // everything in the run not yet done.
        q.Pause();
        q.EnqueueRange([other, ok, missing, skipped]);
        Assert.Equal(3, q.NonSuccessCountForRun(run));
        q.Resume();
        await q.WaitForRunAsync(run, default);

        Assert.Equal((TransferStatus.Tamamlandı, TransferStatus.Hata, TransferStatus.Atlandı), (ok.Status, missing.Status, skipped.Status));
        // After the run, the failed count is missing.txt alone, while the non-success count adds
        // the skipped item: 1 and 2.
        Assert.Equal((1, 2), (q.FailedCountForRun(run), q.NonSuccessCountForRun(run)));
        // Clearing the rows keeps the run's tallies; forgetting the run drops them.
        q.ClearFinished();
        Assert.Equal(2, q.NonSuccessCountForRun(run));
        q.ForgetRun(run);
        Assert.Equal(0, q.NonSuccessCountForRun(run));
    }

    [Fact]
    public async Task A_saved_queue_comes_back_paused_and_a_tampered_upload_stays_out()
    {
        var store = new SiteStore();
        var site = fx.FtpSite();
        site.PasswordProtected = Secrets.Protect(FtpServer.Password);
        store.Root.Sites.Add(site);
        File.WriteAllText(Path.Combine(fx.Ftp.Root, "geri.txt"), "geri");
        var q = App.Queue;
        q.Pause();
        q.EnqueueRange([
            Up(site, FtpServer.Password, LocalFile("k1.txt", "k1"), "/kayit/k1.txt"),
            Up(site, FtpServer.Password, LocalFile("k2.txt", "k2"), "/kayit/k2.txt"),
            Down(site, FtpServer.Password, "/geri.txt", Path.Combine(_local, "geri.txt")),
        ]);
        // The queue writes queue.json by itself shortly after a change.
        var path = QueueStore.FilePath;
        // Polls up to 50 times at 100 ms (about 5 s) until the saved file holds the last upload.
        for (var i = 0; i < 50 && !(File.Exists(path) && File.ReadAllText(path).Contains("/kayit/k2.txt")); i++) await Task.Delay(100);

        // Someone points one sealed upload elsewhere in the file; then the program ends.
        File.WriteAllText(path, File.ReadAllText(path).Replace("/kayit/k2.txt", "/baska/k2.txt"));
        // Loaded after the edit, so `saved` carries the redirected k2 entry.
        var saved = QueueStore.Load()!;
        // Cancelling and clearing empties the live queue, so the later assertions see only
        // restored items.
        q.CancelAll();
        q.ClearFinished();
        // Restore, given the site store, returns 2: k1 and the download. The edited k2 entry is
        // left out.
        Assert.Equal(2, q.Restore(saved, store));
        Assert.True(q.Paused);
        Assert.Equal(["/geri.txt", "/kayit/k1.txt"], q.Items.Select(i => i.RemotePath).Order());

        q.Resume();
        // Polls for up to 30 s while the queue is Busy.
        for (var i = 0; i < 300 && q.Busy; i++) await Task.Delay(100);
        Assert.All(q.Items, i => Assert.Equal(TransferStatus.Tamamlandı, i.Status));
        Assert.Equal("k1", File.ReadAllText(Path.Combine(fx.Ftp.Root, "kayit", "k1.txt")));
        Assert.Equal("geri", File.ReadAllText(Path.Combine(_local, "geri.txt")));
        // The edited target folder was never created on the server.
        Assert.False(Directory.Exists(Path.Combine(fx.Ftp.Root, "baska")));
    }
}
