/*
 * Runs the engine jobs behind the app's windows, start-up and scheduler against a real FTP server
 * and sshd shared through the EngineServers fixture. The self-test theory also starts its own
 * WebDAV, S3 and Azurite servers. The constructor points the data folder at a per-instance temp
 * folder, installs fresh Settings with retries off and replaces HostKeyTrust.SaveSettings with a
 * no-op; Dispose puts default Settings back and deletes the folder. Tests seed remote content by
 * writing straight into the servers' root folders, then check results both through the jobs and on
 * disk. Sharing the AppSettings collection keeps xUnit from running these tests in parallel with
 * others that change App.Settings.
 */
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Vault;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>One real FTP server and one real sshd for the engine jobs the windows and switches start.</summary>
public sealed class EngineServers : IDisposable
{
    public FtpServer Ftp { get; } = new();
    public SshServer Ssh { get; } = new();
    public void Dispose() { Ftp.Dispose(); Ssh.Dispose(); }
}

/// <summary>
/// The engine jobs that a window, App's start or the scheduler starts, each called the way its
/// caller calls it. In the AppSettings collection: they read App.Settings and the data folder.
/// </summary>
[Collection("AppSettings")]
public sealed class EngineJobsTests : IClassFixture<EngineServers>, IDisposable
{
    private readonly EngineServers _s;
    /// <summary>
    /// Holds the data folder and all local files of one test instance.
    /// </summary>
    private readonly string _local = ServerProcess.TempDir("obnotra-jobs-");

    public EngineJobsTests(EngineServers s)
    {
        _s = s;
        // Whatever the jobs write under the data folder stays inside this test's temp folder.
        AppPaths.UseDataDir(Path.Combine(_local, "data"));
        // With zero retries, a failing operation shows up at once instead of after repeated
        // attempts.
        App.Settings = new Settings { RetryAttempts = 0 };
        // A no-op here keeps host-key trust changes made during tests from being saved.
        HostKeyTrust.SaveSettings = () => { };
    }

    public void Dispose()
    {
        // Tests change AccelerateDownloads, keep-alive values and UseExcludeFilters on
        // App.Settings, so the next test must start from defaults.
        App.Settings = new Settings();
        try { Directory.Delete(_local, true); } catch { }
    }

    private Site FtpSite() => new() { Name = "ftp", Protocol = Protocol.Ftp, Host = "127.0.0.1", Port = _s.Ftp.Port, Username = FtpServer.User };

    private Site SftpSite() => new() { Name = "sftp", Protocol = Protocol.Sftp, Host = "127.0.0.1", Port = _s.Ssh.Port, Username = SshServer.User };

    /// <summary>A folder of this test's own on the FTP server, filled with name → content.</summary>
    private string FtpDir(string name, params (string Rel, string Text)[] files)
    {
        foreach (var (rel, text) in files)
        {
            var p = Path.Combine(_s.Ftp.Root, name, rel);
            // Parent folders are made first, so nested names such as "a/x.bin" work.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, text);
        }
        // This also covers a call with no files, as FtpDir("seg") is. The returned server path is
        // "/" plus the folder name.
        Directory.CreateDirectory(Path.Combine(_s.Ftp.Root, name));
        return "/" + name;
    }

    /// <summary>The windows work on a session's client (Session builds it as the main window does).</summary>
    private async Task<Session> OpenAsync(Site site, string password)
    {
        var session = new Session(site, password);
        await session.Client.ConnectAsync(default);
        return session;
    }

    [Fact]
    public async Task Recycle_bin_lists_and_restores_a_removed_file()
    {
        var dir = FtpDir("recycle", ("a.txt", "keep me"));
        var site = FtpSite();
        site.RemotePath = dir;
        await using var session = await OpenAsync(site, FtpServer.Password);
        var rec = RemoteRecycler.For(session.Client, session.Site);

        // Moved is asserted with Error as the failure message, so a refusal shows the reason.
        var moved = await rec.RecycleAsync([dir + "/a.txt"], default);
        Assert.True(moved.Single().Moved, moved.Single().Error);
        Assert.False(File.Exists(Path.Combine(_s.Ftp.Root, "recycle", "a.txt")));

        // RecycleBinWindow: list, then restore the selected entry.
        var entry = Assert.Single(await rec.ListAsync(default));
        Assert.Equal(dir + "/a.txt", entry.OriginalPath);
        // The original file is gone, so Skip meets no conflict and exactly one item is restored.
        var res = await rec.RestoreAsync(entry.TrashPath, RestoreConflict.Skip, default);
        Assert.Equal(1, res.Restored);
        Assert.Equal("keep me", File.ReadAllText(Path.Combine(_s.Ftp.Root, "recycle", "a.txt")));
        // A restored entry leaves the bin, so the bin lists nothing.
        Assert.Empty(await rec.ListAsync(default));
    }

    [Fact]
    public async Task Duplicates_are_found_by_content_not_by_size_alone()
    {
        // x.bin and y.bin share 12 bytes of content. z.bin is also 12 bytes but different, so a
        // match on size alone would wrongly group all three.
        var dir = FtpDir("dups", ("a/x.bin", "same content"), ("b/y.bin", "same content"), ("z.bin", "other conten"));
        await using var session = await OpenAsync(FtpSite(), FtpServer.Password);
        var r = await DuplicateFinder.FindAsync(session.Client, dir, TransferFilter.For(session.Site), 1, null, default);
        var g = Assert.Single(r.Groups);
        Assert.Equal([dir + "/a/x.bin", dir + "/b/y.bin"], g.Paths);
        // Wasted is 12: the one redundant 12-byte copy.
        Assert.Equal(12, g.Wasted);
        Assert.True(r.Complete);
    }

    [Fact]
    public async Task Disk_usage_sums_the_tree_largest_folder_first()
    {
        // Sizes: small is 5, big is 100 + 10 = 110, top.txt is 1, for a total of 116. Three
        // folders (small, big, big/deep) and four files.
        var dir = FtpDir("usage", ("small/a.txt", "12345"), ("big/b.dat", new string('x', 100)), ("big/deep/c.dat", "1234567890"), ("top.txt", "1"));
        await using var session = await OpenAsync(FtpSite(), FtpServer.Password);
        var r = await DiskUsage.ScanAsync(session.Client, dir, TransferFilter.For(session.Site), null, default);
        Assert.Equal(116, r.Root!.Bytes);
        Assert.Equal((4, 3), (r.Root.Files, r.Root.Dirs));
        // Only folders are children, ordered by size, so top.txt is absent and big comes first.
        Assert.Equal(["big", "small"], r.Root.Children.Select(c => c.Name));
        // big's share is 110 × 100 / 116 ≈ 94.83 percent, checked to six decimals.
        Assert.Equal(110 * 100.0 / 116, r.Root.Children[0].Percent, 6);
        // The two .dat files add up to 110 bytes.
        Assert.Equal((".dat", 110L, 2), r.ByExtension[0]);
        Assert.Equal(dir + "/big/b.dat", r.LargestFiles[0].Path);
    }

    [Fact]
    public async Task Fleet_verify_reports_a_missing_and_a_different_file()
    {
        var dir = FtpDir("fleet/site", ("a.txt", "same"), ("b.txt", "remote!"), ("extra.txt", "x"));
        var local = Path.Combine(_local, "site");
        Directory.CreateDirectory(local);
        File.WriteAllText(Path.Combine(local, "a.txt"), "same");
        // "local!" is 6 bytes against the remote "remote!" at 7, so Size mode can tell them apart.
        File.WriteAllText(Path.Combine(local, "b.txt"), "local!");
        File.WriteAllText(Path.Combine(local, "missing.txt"), "m");
        var site = FtpSite();
        // FleetVerifyWindow: the remote root is the chosen remote folder plus the local folder's name.
        var r = await FleetVerify.VerifyTreeAsync(site, FtpServer.Password, local, RemotePath.Combine("/fleet", "site"),
            CompareMode.Size, true, TransferFilter.For(site), default);
        Assert.Null(r.Error);
        // extra.txt exists only remotely and has an empty LocalPath, so its key comes from
        // RemotePath instead.
        var states = r.Files.ToDictionary(f => Path.GetFileName(f.LocalPath.Length > 0 ? f.LocalPath : f.RemotePath), f => f.State);
        Assert.Equal(FleetVerify.FileState.Same, states["a.txt"]);
        Assert.Equal(FleetVerify.FileState.Different, states["b.txt"]);
        Assert.Equal(FleetVerify.FileState.Missing, states["missing.txt"]);
        Assert.Equal(FleetVerify.FileState.Extra, states["extra.txt"]);
        Assert.False(r.AllOk);
        // A missing file is reported at the remote path it should have.
        Assert.Equal(dir + "/missing.txt", r.Files.Single(f => f.State == FleetVerify.FileState.Missing).RemotePath);
    }

    [Fact]
    public void Site_share_round_trips_with_its_key_only()
    {
        var site = new Site { Name = "paylaşılan", Protocol = Protocol.Ftp, Host = "ftp.example.test", Port = 2121, Username = "u" };
        site.PasswordProtected = Secrets.Protect("pa55");
        var cloud = new Site { Name = "bulut", Protocol = Protocol.Dropbox };

        // ShareWindow: export with secrets and a 7-day expiry, then import what was pasted.
        var r = SiteShare.Export([site, cloud], DateTime.UtcNow.AddDays(7), true);
        Assert.Equal(["bulut"], r.Skipped);
        var back = Assert.Single(SiteShare.Import(r.Text, r.Key, DateTime.UtcNow, []));
        Assert.Equal((site.Host, site.Port, site.Username), (back.Host, back.Port, back.Username));
        // An import gets a new Id, so it cannot collide with the exported site.
        Assert.NotEqual(site.Id, back.Id);
        Assert.Equal("pa55", Secrets.Unprotect(back.PasswordProtected));

        // A different key fails authentication.
        Assert.Throws<VaultAuthException>(() => SiteShare.Import(r.Text, RecoveryKey.New(), DateTime.UtcNow, []));
        // Importing eight days on, past the seven-day expiry, is refused even with the right key.
        Assert.Throws<InvalidOperationException>(() => SiteShare.Import(r.Text, r.Key, DateTime.UtcNow.AddDays(8), []));
    }

    [Fact]
    public void History_entry_is_read_back_newest_first()
    {
        TransferHistory.Add(new HistoryEntry { When = DateTime.Now.AddMinutes(-1), Site = "s", Direction = "↓", RemotePath = "/a.txt", Size = 10, Status = "Tamamlandı" });
        // The entry with no RemotePath still yields a FileName, taken from LocalPath.
        TransferHistory.Add(new HistoryEntry { When = DateTime.Now, Site = "s", Direction = "↑", LocalPath = "/tmp/b.txt", Size = 5, Status = "Hata", Message = "x" });
        // HistoryWindow reads up to 5000 rows.
        var rows = TransferHistory.Read(5000);
        // The second entry is one minute newer, so it is read first.
        Assert.Equal(["b.txt", "a.txt"], rows.Select(r => r.FileName));
        // The summary counts the two rows and tallies them by their two statuses.
        Assert.StartsWith("2 kayıt · 1 tamam, 1 hata", TransferHistory.Summarize(rows));
        TransferHistory.Clear();
        Assert.Empty(TransferHistory.Read(5000));
    }

    [Fact]
    public async Task Backup_copies_files_then_takes_a_server_tar_and_prunes_the_older_copy()
    {
        var remote = Path.Combine(_s.Ssh.Root, "backup-src");
        Directory.CreateDirectory(Path.Combine(remote, "sub"));
        File.WriteAllText(Path.Combine(remote, "index.php"), "<?php echo 1;");
        File.WriteAllText(Path.Combine(remote, "sub", "a.txt"), "a");
        // The files were written by the test process, so ownership is handed to the sshd user that
        // the backup logs in as.
        SshServer.Run("chown", "-R", SshServer.User + ":", remote);
        var site = SftpSite();
        site.AllowServerCommands = true;
        // Server commands run only against a host key that is already pinned.
        App.Settings.KnownHostKeys[HostKeyTrust.IdFor(site, null).Key] = _s.Ssh.HostKeySha256;
        var pool = Path.Combine(_local, "yedek");
        var log = new List<string>();

        // TaskRunner.RunBackup: the task's pin, then BackupService.RunAsync per site.
        Directory.CreateDirectory(pool);
        // The pool folder's pin is taken once, and both runs are checked against it through
        // expectedPin.
        var pin = LocalRootPin.Capture(pool, out _);
        var first = await BackupService.RunAsync(site, SshServer.Password, remote, pool, 1, false,
            TransferFilter.For(site), (l, m) => log.Add(m), default, expectedPin: pin);
        Assert.True(first.Ok, string.Join("\n", log));
        // Exclude filters are on by default, so the first run copies the two files one by one.
        Assert.Equal(2, first.Files);
        Assert.Equal("a", File.ReadAllText(Path.Combine(first.ArchivePath!, "sub", "a.txt")));
        // The default exclude masks are a filter the server's tar cannot apply: file by file.
        Assert.Contains(log, m => m.Contains("süzgeci tanımlı"));

        // With filters off, the second run takes the server tar path.
        App.Settings.UseExcludeFilters = false;
        var second = await BackupService.RunAsync(site, SshServer.Password, remote, pool, 1, false,
            TransferFilter.For(site), (l, m) => log.Add(m), default, expectedPin: pin);
        Assert.True(second.Ok, string.Join("\n", log));
        // That run produces a single file: the tar.gz archive.
        Assert.Equal(1, second.Files);
        var tar = Assert.Single(Directory.GetFiles(second.ArchivePath!, "*.tar.gz"));
        using (var gz = new System.IO.Compression.GZipStream(File.OpenRead(tar), System.IO.Compression.CompressionMode.Decompress))
        using (var rd = new System.Formats.Tar.TarReader(gz))
        {
            var names = new List<string>();
            while (rd.GetNextEntry() is { } e) names.Add(e.Name);
            // Entries are stored relative to the source folder, with a "./" prefix.
            Assert.Contains("./sub/a.txt", names);
        }
        // The second run prunes the first copy and removes its folder.
        Assert.Equal(1, second.Pruned);
        Assert.False(Directory.Exists(first.ArchivePath));
        // No obnotra-*.tar.gz owned by the user is left in the server's /tmp, so the server-side
        // temporary archive was removed.
        Assert.Empty(SshServer.Run("find", "/tmp", "-maxdepth", "1", "-name", "obnotra-*.tar.gz", "-user", SshServer.User).Trim());
    }

    [Fact]
    public async Task Accelerated_download_fetches_segments_over_parallel_connections()
    {
        // 9 MiB plus 123 bytes, well above the 1 MB threshold set below, so the download qualifies
        // for acceleration.
        var data = new byte[9 * 1024 * 1024 + 123];
        Random.Shared.NextBytes(data);
        FtpDir("seg");
        File.WriteAllBytes(Path.Combine(_s.Ftp.Root, "seg", "big.bin"), data);
        App.Settings.AccelerateDownloads = true;
        App.Settings.AccelerateMinMB = 1;
        var site = FtpSite();
        site.MaxConnections = 4;
        var local = Path.Combine(_local, "big.bin");

        // With up to four connections, Eligible picks three segments for this size.
        Assert.True(SegmentedDownload.Eligible(site, "/seg/big.bin", data.Length, out var n));
        Assert.Equal(3, n);
        var seen = 0L;
        Assert.True(await SegmentedDownload.TryRunAsync(site, FtpServer.Password, "/seg/big.bin", local, data.Length, n,
            new SyncProgress(p => seen = Math.Max(seen, p.Transferred)), null, default));
        Assert.Equal(data, File.ReadAllBytes(local));
        Assert.Equal(data.Length, seen);
        // A successful run leaves no staging file behind.
        Assert.False(File.Exists(LocalStaging.PathFor(local)));
    }

    [Fact]
    public async Task Keep_alive_sends_only_a_safe_command_on_an_idle_session()
    {
        // Setting min and max to the same value fixes the keep-alive interval at 5.
        App.Settings.KeepAliveRandomMin = App.Settings.KeepAliveRandomMax = 5;
        App.Settings.KeepAliveCommands = "DELE x; PWD";
        App.Settings.KeepAliveLog = true;
        var sent = new List<string>();
        Task run;
        await using (var session = await OpenAsync(FtpSite(), FtpServer.Password))
        {
            // Last activity is reported as five minutes ago, so the session counts as idle from
            // the start.
            run = KeepAlive.RunAsync(session, () => DateTime.Now.AddMinutes(-5), (l, m) => { lock (sent) sent.Add(m); });
            // Polls for up to 100 × 100 ms = 10 s, stopping at the first logged message.
            for (var i = 0; i < 100 && sent.Count == 0; i++) await Task.Delay(100);
        }
        // Leaving the using block disposes the session. RunAsync is then awaited so it has
        // finished before sent is checked.
        await run;
        // "DELE x" is not on the safe list, so NOOP goes in its place.
        Assert.StartsWith("Canlı tutma: NOOP → 200", Assert.Single(sent));
    }

    /// <summary>App's start hands "--test …" to SelfTest.RunAsync; 0 means every step passed.</summary>
    [Theory]
    [InlineData("ftp")]
    [InlineData("sftp")]
    [InlineData("webdav")]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task Self_test_round_trip_passes(string proto)
    {
        IDisposable? own = null;
        string[] args;
        switch (proto)
        {
            case "ftp":
                FtpDir("selftest", ("hello.txt", "merhaba"));
                args = ["ftp", _s.Ftp.Port.ToString(), FtpServer.User, FtpServer.Password, "/selftest"];
                break;
            case "sftp":
                var d = Path.Combine(_s.Ssh.Root, "selftest");
                Directory.CreateDirectory(d);
                File.WriteAllText(Path.Combine(d, "hello.txt"), "merhaba");
                SshServer.Run("chown", "-R", SshServer.User + ":", d);
                args = ["sftp", _s.Ssh.Port.ToString(), SshServer.User, SshServer.Password, d];
                break;
            case "webdav":
                var dav = new WebDavServer();
                own = dav;
                File.WriteAllText(Path.Combine(dav.Root, "hello.txt"), "merhaba");
                args = ["webdav", dav.Port.ToString(), WebDavServer.User, WebDavServer.Password, "/"];
                break;
            case "s3":
                var s3 = new S3Server();
                own = s3;
                args = ["s3", s3.Port.ToString(), s3.AccessKey, s3.SecretKey, "/", "--bucket", S3Server.Bucket, "--path-style"];
                break;
            default:
                var az = new AzuriteServer();
                own = az;
                args = ["azure", az.Port.ToString(), AzuriteServer.Account, AzuriteServer.Key, "/", "--container", AzuriteServer.Container];
                break;
        }
        // Only the WebDAV, S3 and Azurite servers are owned by this test; using(null) is allowed
        // for FTP and SFTP.
        using (own)
        {
            var rc = await SelfTest.RunAsync(["--test", args[0], "127.0.0.1", .. args[1..], "--write"]);
            // The self-test writes its steps to selftest.log in the log folder, and the assertions
            // read that file.
            var log = File.ReadAllText(Path.Combine(AppPaths.LogDir, "selftest.log"));
            Assert.True(rc == 0, log);
            Assert.Contains("round-trip içerik AYNI", log);
            Assert.Contains("RENAME ok exists(new)=True", log);
            Assert.Contains("dir exists=False", log);
            // A GET line is required only for FTP, SFTP and WebDAV.
            if (proto is "ftp" or "sftp" or "webdav") Assert.Contains("GET ", log);
            // The log never holds the password.
            Assert.DoesNotContain(args[3], log);
        }
    }

    /// <summary>
    /// Reports on the calling thread, so the last value is already recorded when the download
    /// returns.
    /// </summary>
    private sealed class SyncProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => report(value);
    }
}
