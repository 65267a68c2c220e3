/*
 * Exercises the engine calls behind the main window against the FTP server of QueueFixture:
 * navigation-cached listing and parent lookup, the folder overwrite rule, a pane folder download
 * through App.Queue, queue export and import against a SiteStore, daily log files and the panel
 * compare states. The fixture is shared by every test of the class. Each test instance points
 * AppPaths and QueueStore at the fixture's data folder, so the queue file and data folder are
 * shared too. Remote files are made by writing straight into the server's root folder through
 * FtpFile. Each test's local files go under _local, which Dispose removes.
 */
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// The engine calls the main window's handlers make (the window itself is WPF): the remote pane's
/// listing, a pane download of a folder, queue export/import and the panel compare
/// (compress-upload plans through Win32 CreateFileW and runs on Windows only). In the
/// AppSettings collection: App.Queue and the data folder are process-wide.
/// </summary>
[Collection("AppSettings")]
public class MainWindowJobsTests : IClassFixture<QueueFixture>, IDisposable
{
    /// <summary>
    /// Class fixture shared by all tests here; it supplies the FTP server, the data folder and
    /// FtpSite().
    /// </summary>
    private readonly QueueFixture fx;
    /// <summary>
    /// xUnit builds a new instance for each test, so this folder is set again per test and deleted
    /// in Dispose.
    /// </summary>
    private readonly string _local = ServerProcess.TempDir("obnotra-mw-");
    /// <summary>
    /// Each read makes a new token source that cancels after 60 seconds, so every awaited call gets
    /// its own 60-second limit rather than one shared deadline.
    /// </summary>
    private static CancellationToken Ct => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    public MainWindowJobsTests(QueueFixture fx)
    {
        this.fx = fx;
        // The paths are process-wide statics, so they are set again for each test; the AppSettings
        // collection keeps other classes that change them from running alongside.
        AppPaths.UseDataDir(fx.Data);
        QueueStore.PathOverride = Path.Combine(fx.Data, "queue.json");
    }

    public void Dispose()
    {
        // Cleanup errors are swallowed so a file still held open cannot fail the run.
        try { Directory.Delete(_local, true); } catch { }
    }

    private string FtpFile(string rel, string text)
    {
        // The server serves this file at /rel, since its root folder is fx.Ftp.Root.
        var p = Path.Combine(fx.Ftp.Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public async Task Remote_pane_lists_through_the_navigation_cache_and_goes_up()
    {
        FtpFile("pane/a.txt", "a");
        // Quick connect to a link of a saved site connects that site.
        var saved = fx.FtpSite();
        (saved.Options ??= new()).NavCache = "Always";
        Assert.True(SafeUrl.TryParse($"ftp://{FtpServer.User}@127.0.0.1:{fx.Ftp.Port}/pane", out var url, out _));
        // FindSite must hand back the very same saved instance, not a copy, which Assert.Same
        // checks.
        var site = SafeUrl.FindSite([saved], url!);
        Assert.Same(saved, site);

        await using var s = new Session(site!, FtpServer.Password);
        await s.Client.ConnectAsync(Ct);
        // Cache allowed (true), but nothing is cached yet, so no age comes back; url.Path here is
        // /pane.
        var (first, age) = await NavCacheRegistry.ListForPanelAsync(s.Client, s.NavCache, url!.Path, true, Ct);
        Assert.Null(age);
        // Added after the first listing, so only a listing that skips the cache can see it.
        FtpFile("pane/b.txt", "b");
        // Within the cache the new file shows only after a refresh (F5 skips the cache).
        var (cached, cachedAge) = await NavCacheRegistry.ListForPanelAsync(s.Client, s.NavCache, "/pane", true, Ct);
        // A non-null age shows this listing came from the cache.
        Assert.NotNull(cachedAge);
        Assert.DoesNotContain(cached, e => e.Name == "b.txt");
        // Passing false forces a server listing, which now includes b.txt.
        var (fresh, _) = await NavCacheRegistry.ListForPanelAsync(s.Client, s.NavCache, "/pane", false, Ct);
        Assert.Contains(fresh, e => e.Name == "b.txt");
        // The parent of /pane resolves to the root /.
        Assert.Equal("/", await RemoteParent.ResolveAsync(s.Client, site!, "/pane", null, Ct));
    }

    [Fact]
    public async Task A_folder_uploaded_over_one_of_its_name_is_skipped_or_renamed_by_the_folder_rule()
    {
        // The server root now holds a folder named up, so an upload of a local folder up collides
        // with it.
        FtpFile("up/old.txt", "eski");
        await using var s = new Session(fx.FtpSite(), FtpServer.Password);
        await s.Client.ConnectAsync(Ct);
        var names = (await s.Client.ListAsync("/", Ct)).Select(e => e.Name).ToHashSet();
        // Under Skip the colliding path gives null, so nothing is uploaded for it.
        Assert.Null(FolderRules.TargetRel("up/a.txt", OverwriteFolderRule.Skip, names.Contains));
        // Under Rename the top folder becomes "up (2)" because "up" is taken, and the rest of the
        // relative path is kept.
        Assert.Equal("up (2)/a.txt", FolderRules.TargetRel("up/a.txt", OverwriteFolderRule.Rename, names.Contains));
    }

    [Fact]
    public async Task Pane_download_of_a_remote_folder_arrives_with_its_tree_and_skips_unsafe_names()
    {
        FtpFile("dl/top.txt", "1");
        FtpFile("dl/alt/deep.txt", "2");
        // CON is a reserved Windows device name, so the plan must leave this file out.
        FtpFile("dl/CON.txt", "device name");
        var site = fx.FtpSite();
        await using var s = new Session(site, FtpServer.Password);
        await s.Client.ConnectAsync(Ct);
        var root = (await s.Client.ListAsync("/", Ct)).Single(e => e.Name == "dl");

        // BuildAsync walks the dl tree; names unsafe on Windows land in Skipped instead of
        // Entries.
        var plan = await DragPlan.BuildAsync(s.Client, [root], null, null, Ct);
        Assert.Contains(plan.Skipped, x => x.Contains("CON.txt"));
        // A fresh run id ties these items together, so the test can wait for, count and forget
        // just this batch in the shared queue.
        var run = Guid.NewGuid();
        var pin = LocalRootPin.Capture(_local, out _);
        // Only files are queued; the later asserts show the nested alt folder still appears
        // locally.
        var items = plan.Entries.Where(e => !e.IsDirectory).Select(e => new TransferItem
        {
            Site = site, Password = FtpServer.Password, Direction = TransferDirection.Download, RunId = run,
            // The plan joins with '\' as Explorer does; the window runs on Windows.
            LocalPath = LocalPathSafety.ValidateDownload(_local, Path.Combine(_local, e.RelativePath.Replace('\\', Path.DirectorySeparatorChar)), out _)!,
            RemotePath = e.RemotePath, Size = e.Size, Modified = e.Modified, LocalRoot = _local, LocalRootPin = pin,
        }).ToList();
        App.Queue.EnqueueRange(items);
        // Bounded by the 60-second token from Ct.
        await App.Queue.WaitForRunAsync(run, Ct);

        // Zero failures also shows the skipped CON.txt never reached the queue.
        Assert.Equal(0, App.Queue.FailedCountForRun(run));
        Assert.Equal("1", File.ReadAllText(Path.Combine(_local, "dl", "top.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(_local, "dl", "alt", "deep.txt")));
        // The queue outlives this test, so the run is forgotten once checked.
        App.Queue.ForgetRun(run);
    }

    [Fact]
    public void Queue_export_then_import_matches_sites_by_id_or_unique_name_and_keeps_the_tighter_rule()
    {
        var store = new SiteStore();
        var a = fx.FtpSite();
        a.PasswordProtected = Secrets.Protect(FtpServer.Password);
        var b1 = new Site { Name = "ikiz", Host = "127.0.0.1", PasswordProtected = a.PasswordProtected };
        // b1 and b2 share a name, which makes that name ambiguous for matching by name.
        var b2 = new Site { Name = "ikiz", Host = "127.0.0.1", PasswordProtected = a.PasswordProtected };
        store.Root.Sites.AddRange([a, b1, b2]);
        var local = Path.Combine(_local, "x.txt");
        TransferItem Item(Site s, TransferStatus st) => new()
        {
            Site = s, Password = "", Direction = TransferDirection.Download, LocalPath = local, RemotePath = "/x.txt", Status = st,
        };

        // Two items of site a, one with status Hata and one Tamamlandı, export as a single job.
        var jobs = QueueExchangeApp.ExportJobs([Item(a, TransferStatus.Hata), Item(a, TransferStatus.Tamamlandı)]);
        Assert.Single(jobs);
        // A job without an id is matched by its name, and only when that name is unique.
        jobs.Add(new QueueExchange.Job { Direction = "download", Local = local, Remote = "/y.txt", SiteName = a.Name });
        // b1's name is shared by b2, so this job is expected to come back as a warning, not an
        // item.
        jobs.Add(new QueueExchange.Job { Direction = "download", Local = local, Remote = "/z.txt", SiteName = b1.Name });
        // Written with a Skip overwrite token and parsed back, as an exported file would be read.
        var imported = QueueExchange.Parse(QueueExchange.Serialize(jobs, QueueExchange.OverwriteToken(OverwriteRule.Skip)));
        var result = QueueExchangeApp.BuildImport(imported, store);

        // /z.txt is dropped, leaving only /x.txt and /y.txt in order.
        Assert.Equal(["/x.txt", "/y.txt"], result.Items.Select(i => i.RemotePath));
        // Every imported item points at a and carries the Skip rule from the file.
        Assert.All(result.Items, i => Assert.Equal((a.Id, OverwriteRule.Skip), (i.Site.Id, i.RuleOverride)));
        Assert.Contains(result.Warnings, w => w.Contains("ikiz"));
    }

    [Fact]
    public void Log_to_file_writes_the_days_file_and_reports_an_unusable_folder_once()
    {
        var s = new Settings { LogToFile = true, LogFileDir = Path.Combine(_local, "gunluk") };
        LogFiles.Append(s, "12:00:00 [Info] satır bir");
        // Close comes before the read so the appended text is on disk.
        LogFiles.Close();
        Assert.Contains("satır bir", File.ReadAllText(LogFiles.TodayFile(s)));
        var file = Path.Combine(_local, "dosya");
        File.WriteAllText(file, "x");
        // A regular file stands where a folder is needed, so the log folder below it can never be
        // created.
        var blocked = new Settings { LogToFile = true, LogFileDir = Path.Combine(file, "alt") };
        Assert.NotNull(LogFiles.DirProblem(blocked));
        // A second check of the same folder returns null: the problem is reported once.
        Assert.Null(LogFiles.DirProblem(blocked));
    }

    [Fact]
    public void Panel_compare_marks_missing_newer_older_and_different_files()
    {
        var t = new DateTime(2026, 1, 1, 12, 0, 0);
        // Hash is not offered for the panel; ForPanel turns it into SizeAndTime.
        var mode = SyncCompare.ForPanel(CompareMode.Hash);
        Assert.Equal(CompareMode.SizeAndTime, mode);
        // With the first flag false the entry is OnlyHere.
        Assert.Equal(CompareState.OnlyHere, SyncCompare.PanelState(mode, false, true, -1, t, -1, null));
        // With the second flag true the result is None though the times are a day apart.
        Assert.Equal(CompareState.None, SyncCompare.PanelState(mode, true, true, -1, t, 5, t.AddDays(1)));
        // Same size and a 2-second time gap still give None, while the 1-minute gaps below give
        // NewerHere and OlderHere.
        Assert.Equal(CompareState.None, SyncCompare.PanelState(mode, true, false, 5, t, 5, t.AddSeconds(2)));
        Assert.Equal(CompareState.NewerHere, SyncCompare.PanelState(mode, true, false, 5, t.AddMinutes(1), 5, t));
        Assert.Equal(CompareState.OlderHere, SyncCompare.PanelState(mode, true, false, 5, t, 5, t.AddMinutes(1)));
        // Sizes 5 and 6 with equal times give Different.
        Assert.Equal(CompareState.Different, SyncCompare.PanelState(mode, true, false, 5, t, 6, t));
        // In Size mode only size counts, so a day's time gap still gives None.
        Assert.Equal(CompareState.None, SyncCompare.PanelState(CompareMode.Size, true, false, 5, t, 5, t.AddDays(1)));
    }
}
