/*
 * Runs scheduled tasks end to end through TaskRunner against the QueueFixture's FTP and SFTP
 * servers, then reads the servers' folders on disk to check what arrived. It also checks the
 * timing rules of Scheduler.IsDue. The constructor points the data folder and queue file at the
 * fixture, stores both sites with protected passwords, and adds them to App.Sites so tasks can
 * name them by Id. Dispose removes the sites again. The RunAsync helper waits for every transfer
 * queued under a run id before any test inspects files.
 */
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// Scheduled tasks end to end: TaskRunner.RunAsync queues into App.Queue or backs up by itself,
/// against the local FTP and SFTP servers of <see cref="QueueFixture"/>.
/// </summary>
[Collection("AppSettings")]
public class TaskRunnerTests : IClassFixture<QueueFixture>, IDisposable
{
    private readonly QueueFixture fx;
    private readonly string _local = ServerProcess.TempDir("obnotra-task-");
    /// <summary>
    /// Log locks this list because the callback may be called concurrently during a run.
    /// </summary>
    private readonly List<string> _log = new();
    private readonly Site _ftp, _sftp;

    public TaskRunnerTests(QueueFixture fx)
    {
        this.fx = fx;
        AppPaths.UseDataDir(fx.Data);
        QueueStore.PathOverride = Path.Combine(fx.Data, "queue.json");
        _ftp = fx.FtpSite();
        // The password is stored protected, like a saved site, and not handed to the runner
        // directly.
        _ftp.PasswordProtected = Secrets.Protect(FtpServer.Password);
        _sftp = fx.SftpSite();
        _sftp.PasswordProtected = Secrets.Protect(SshServer.Password);
        App.Sites.Root.Sites.AddRange([_ftp, _sftp]);
    }

    public void Dispose()
    {
        App.Sites.Root.Sites.Remove(_ftp);
        App.Sites.Root.Sites.Remove(_sftp);
        try { Directory.Delete(_local, true); } catch { }
    }

    private void Log(LogLevel l, string m) { lock (_log) _log.Add(l + " " + m); }

    /// <summary>
    /// Writes each (relative path, text) pair under _local/name, making subfolders as needed. For
    /// example, ("alt/b.txt", "iki") lands in _local/esitle/alt/b.txt.
    /// </summary>
    private string Folder(string name, params (string Rel, string Text)[] files)
    {
        var d = Path.Combine(_local, name);
        foreach (var (rel, text) in files)
        {
            var p = Path.Combine(d, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, text);
        }
        return d;
    }

    /// <summary>Runs the task, then waits for the transfers it queued under its run id.</summary>
    private async Task<bool> RunAsync(ScheduledTask t)
    {
        var run = Guid.NewGuid();
        var ok = await TaskRunner.RunAsync(t, Log, run);
        // The token cancels after 60 seconds, so a stalled queue ends the wait instead of hanging
        // the test.
        await App.Queue.WaitForRunAsync(run, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        // Any failed or unfinished transfer in this run fails the test, and the collected log
        // becomes the message.
        Assert.True(App.Queue.NonSuccessCountForRun(run) == 0, string.Join("\n", _log));
        App.Queue.ForgetRun(run);
        return ok;
    }

    [Fact]
    public async Task A_sync_upload_task_sends_the_tree_over_sftp()
    {
        // The SFTP server's root is a local folder, so results are read straight from disk.
        var remote = fx.Ssh.Root + "/esitle";
        var t = new ScheduledTask
        {
            Kind = TaskKind.SyncUpload, SiteId = _sftp.Id, RemotePath = remote,
            LocalPath = Folder("esitle", ("a.txt", "bir"), ("alt/b.txt", "iki")),
        };

        Assert.True(await RunAsync(t), string.Join("\n", _log));

        Assert.Equal("bir", File.ReadAllText(Path.Combine(remote, "a.txt")));
        Assert.Equal("iki", File.ReadAllText(Path.Combine(remote, "alt", "b.txt")));
        // The first run pinned the task's local root.
        Assert.False(string.IsNullOrEmpty(t.LocalRootPin));
    }

    [Fact]
    public async Task A_distribute_task_sends_the_files_to_every_target_site()
    {
        // One remote folder name for both sites: the SFTP user's folder, which the FTP server
        // makes under its own root.
        var remote = fx.Ssh.Root + "/dagit";
        var t = new ScheduledTask
        {
            Kind = TaskKind.Distribute, TargetSiteIds = [_ftp.Id, _sftp.Id], RemotePath = remote,
            LocalPath = Folder("dagit", ("x.txt", "x"), ("y.txt", "y")),
        };

        Assert.True(await RunAsync(t), string.Join("\n", _log));

        // The FTP server places the same remote path under its own root, hence fx.Ftp.Root +
        // remote for the second site.
        foreach (var root in new[] { remote, fx.Ftp.Root + remote })
            Assert.Equal(["x", "y"], new[] { "x.txt", "y.txt" }.Select(n => File.ReadAllText(Path.Combine(root, n))));
    }

    [Fact]
    public async Task A_backup_task_keeps_only_its_newest_archives()
    {
        var src = Directory.CreateDirectory(Path.Combine(fx.Ftp.Root, "yedek-kaynak")).FullName;
        File.WriteAllText(Path.Combine(src, "site.html"), "<p>merhaba</p>");
        var dest = Path.Combine(_local, "yedekler");
        var t = new ScheduledTask { Kind = TaskKind.Backup, SiteId = _ftp.Id, RemotePath = "/yedek-kaynak", LocalPath = dest, KeepCount = 2 };

        // Three runs with KeepCount 2 must leave two archives.
        for (var i = 0; i < 3; i++) Assert.True(await RunAsync(t), string.Join("\n", _log));

        // Matches names that begin with four digits, two, two, an underscore and four digits. The
        // search is recursive and keeps only entries with such names, so it counts archives
        // whether they are files or folders.
        var stamp = new Regex(@"^\d{4}-\d{2}-\d{2}_\d{4}");
        var kept = Directory.GetFileSystemEntries(dest, "*", SearchOption.AllDirectories).Where(p => stamp.IsMatch(Path.GetFileName(p))).ToList();
        Assert.Equal(2, kept.Count);
    }

    [Fact]
    public void A_task_is_due_once_its_time_has_come_on_its_days()
    {
        var monday = new DateTime(2025, 6, 2, 0, 0, 0);
        // Only Days[0] is set and the date is a Monday, so index 0 stands for Monday. The Tuesday
        // check below relies on this.
        var t = new ScheduledTask { Time = "03:00", Daily = false, Days = [true, false, false, false, false, false, false] };

        // 02:00 is before the 03:00 slot, so the task is not due; exactly 03:00 is due.
        Assert.False(Scheduler.IsDue(t, monday.AddHours(2)));
        Assert.True(Scheduler.IsDue(t, monday.AddHours(3)));
        // Missed while closed: caught up later that day, once.
        Assert.True(Scheduler.IsDue(t, monday.AddHours(15)));
        // A LastRun just after today's 03:00 marks today's slot as done, so 15:00 is no longer
        // due.
        t.LastRun = monday.AddHours(3).AddSeconds(5);
        Assert.False(Scheduler.IsDue(t, monday.AddHours(15)));
        // Not on a day it is not set for, nor when disabled or its time does not parse.
        Assert.False(Scheduler.IsDue(t, monday.AddDays(1).AddHours(4)));
        // LastRun is cleared so the next two checks fail only because of Enabled and Time.
        t.LastRun = null;
        t.Enabled = false;
        Assert.False(Scheduler.IsDue(t, monday.AddHours(4)));
        t.Enabled = true;
        t.Time = "sabah";
        Assert.False(Scheduler.IsDue(t, monday.AddHours(4)));
    }
}
