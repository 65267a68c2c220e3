/*
 * Exercises the switches the program handles at startup: release key generation and signing, the
 * publish and self-test switches, upload-site parsing with its pipe handoff between processes, and
 * open-url and cleanup parsing. The constructor points XDG_DATA_HOME, OBNOTRA_DPAPI_KEY and the
 * app data folder at one temp folder. Dispose restores both variables and deletes that folder.
 * Because these settings are process-wide, the class sits in the AppSettings collection, so xUnit
 * never runs it in parallel with other classes in that collection.
 */
using System.Security.Cryptography;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Publish;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// The exe switches App.OnStartup hands over before any window opens, called with the argument
/// array OnStartup passes them (e.Args). They point process-wide settings (XDG_DATA_HOME, the
/// DPAPI stand-in's key file, AppPaths' data folder) at a temp folder.
/// </summary>
[Collection("AppSettings")]
public sealed class StartupSwitchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own home folder and its own
    /// key files.
    /// </summary>
    private readonly string _home = ServerProcess.TempDir("obnotra-switch-");
    /// <summary>
    /// Kept so Dispose can put back the earlier values. A null value means the variable was unset,
    /// and setting it back to null removes it again.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _dpapi = Environment.GetEnvironmentVariable("OBNOTRA_DPAPI_KEY");

    public StartupSwitchTests()
    {
        // ReleaseSigning keeps its key under LocalApplicationData, which is XDG_DATA_HOME here.
        // GetFolderPath gives "" for a folder that does not exist, so it is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_home, "local")).FullName);
        // Keeps the key file that seals the private key inside this test's folder. The second
        // release test deletes it to act as another user.
        Environment.SetEnvironmentVariable("OBNOTRA_DPAPI_KEY", Path.Combine(_home, "dpapi.key"));
        AppPaths.UseDataDir(Path.Combine(_home, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Environment.SetEnvironmentVariable("OBNOTRA_DPAPI_KEY", _dpapi);
        // Cleanup errors are swallowed so a folder that is locked or already gone cannot fail the
        // run.
        try { Directory.Delete(_home, true); } catch { }
    }

    [Fact]
    public void ReleaseKeygenThenSign_writes_a_signature_the_new_public_key_verifies()
    {
        // Exit code 0 means the key pair was written to PrivateKeyPath and PublicKeyPath under the
        // redirected folders.
        Assert.Equal(0, ReleaseSigning.RunCli(["--release-keygen"]));
        var file = Path.Combine(_home, "obnoTra-setup.exe");
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(4096));

        // A fresh key is not the one built into the program: the self-check passes, the embedded
        // key check fails, so the switch ends with 2.
        Assert.Equal(2, ReleaseSigning.RunCli(["--release-sign", file]));
        // Trimmed so that a trailing newline in the key file does not reach Verify as part of the
        // explicit key.
        var pub = File.ReadAllText(ReleaseSigning.PublicKeyPath).Trim();
        var sig = File.ReadAllText(file + ".sig");
        Assert.True(ReleaseSigning.Verify(File.ReadAllBytes(file), sig, pub));
        // With no key argument, Verify checks against the embedded key, which did not sign this
        // file.
        Assert.False(ReleaseSigning.Verify(File.ReadAllBytes(file), sig));
        // A single byte appended after signing must break the signature, even under the matching
        // key.
        File.AppendAllText(file, "x");
        Assert.False(ReleaseSigning.Verify(File.ReadAllBytes(file), sig, pub));
    }

    [Fact]
    public void Release_switches_keep_an_existing_key_and_report_usage_and_errors()
    {
        Assert.Equal(0, ReleaseSigning.RunCli(["--release-keygen"]));
        var key = File.ReadAllBytes(ReleaseSigning.PrivateKeyPath);
        // A second keygen without --overwrite ends with 3 and leaves the existing key bytes
        // untouched.
        Assert.Equal(3, ReleaseSigning.RunCli(["--release-keygen"]));
        Assert.Equal(key, File.ReadAllBytes(ReleaseSigning.PrivateKeyPath));
        Assert.Equal(0, ReleaseSigning.RunCli(["--release-keygen", "--overwrite"]));
        Assert.NotEqual(key, File.ReadAllBytes(ReleaseSigning.PrivateKeyPath));

        // A missing file argument is a usage error (1), while a file that does not exist is a
        // failure (3).
        Assert.Equal(1, ReleaseSigning.RunCli(["--release-sign"]));
        Assert.Equal(3, ReleaseSigning.RunCli(["--release-sign", Path.Combine(_home, "missing.exe")]));
        // The private key is sealed for this user: another user's key file cannot open it.
        File.Delete(Path.Combine(_home, "dpapi.key"));
        var other = Path.Combine(_home, "other.bin");
        File.WriteAllText(other, "release");
        Assert.Equal(3, ReleaseSigning.RunCli(["--release-sign", other]));
        // A failed sign must not leave a .sig file behind.
        Assert.False(File.Exists(other + ".sig"));
    }

    [Fact]
    public void Publish_switch_is_taken_anywhere_in_the_arguments_and_only_for_publish_or_rollback()
    {
        // The switch is matched at any position and regardless of case (--ROLLBACK). A --test run
        // and an empty array are not publish requests.
        Assert.True(PublishCli.Wants(["--publish", "Site"]));
        Assert.True(PublishCli.Wants(["--data-dir", "x", "--ROLLBACK", "Site"]));
        Assert.False(PublishCli.Wants(["--test", "ftp", "h", "21", "u", "p"]));
        Assert.False(PublishCli.Wants([]));
    }

    [Fact]
    public async Task SelfTest_without_its_five_values_ends_with_1_and_logs_the_usage()
    {
        // Gives four values after --test where five are needed. The run returns 1 and writes the
        // usage text to selftest.log in AppPaths.LogDir.
        Assert.Equal(1, await SelfTest.RunAsync(["--test", "ftp", "127.0.0.1", "21"]));
        Assert.Contains("kullanım: --test", File.ReadAllText(Path.Combine(AppPaths.LogDir, "selftest.log")));
        // The panel test with only a panel name behaves the same way, logging to paneltest.log.
        Assert.Equal(1, await SelfTest.RunPanelAsync(["--panel-test", "plesk"]));
        Assert.Contains("kullanım: --panel-test", File.ReadAllText(Path.Combine(AppPaths.LogDir, "paneltest.log")));
    }

    [Fact]
    public void UploadSite_takes_a_site_id_and_existing_absolute_paths_once_each()
    {
        var a = Path.Combine(_home, "a.txt");
        var dir = Directory.CreateDirectory(Path.Combine(_home, "folder")).FullName;
        File.WriteAllText(a, "a");
        var id = Guid.NewGuid();

        Assert.True(StartupArgs.IsUpload([StartupArgs.UploadFlag, id.ToString()]));
        // Path a is given twice. The duplicate is dropped and order is kept, so Paths is exactly
        // [a, dir], which shows folders are accepted as well as files.
        Assert.True(StartupArgs.TryParseUpload([StartupArgs.UploadFlag, id.ToString(), a, dir, a], out var req, out _));
        Assert.Equal(id, req!.SiteId);
        Assert.Equal(new[] { a, dir }, req.Paths);

        // Asserts that parsing fails with a null request and returns the reason, which each case
        // below requires to be non-empty.
        string Why(params string[] args) { Assert.False(StartupArgs.TryParseUpload(args, out var r, out var why)); Assert.Null(r); return why; }
        // The cases in order: no paths at all, the id in "N" form (32 digits, no hyphens),
        // Guid.Empty, a relative path, one path that does not exist, a path through "..", and too
        // many paths.
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, id.ToString()));
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, id.ToString("N"), a));
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, Guid.Empty.ToString(), a));
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, id.ToString(), "a.txt"));
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, id.ToString(), a, Path.Combine(_home, "gone.txt")));
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, id.ToString(), Path.Combine(dir, "..", "a.txt")));
        // MaxPaths + 1 copies of the same path are refused even though duplicates collapse to one,
        // so the limit counts the raw arguments.
        Assert.NotEmpty(Why([StartupArgs.UploadFlag, id.ToString(), .. Enumerable.Repeat(a, StartupArgs.MaxPaths + 1)]));
        // A path through a symbolic link is refused: the link would send the folder behind it.
        var link = Path.Combine(_home, "link");
        Directory.CreateSymbolicLink(link, dir);
        Assert.NotEmpty(Why(StartupArgs.UploadFlag, id.ToString(), link));
        // IsUpload is expected to reject this upper-case spelling, unlike PublishCli.Wants above.
        Assert.False(StartupArgs.IsUpload(["--UPLOAD-SITE", id.ToString(), a]));
    }

    [Fact]
    public async Task UploadSite_processes_started_together_hand_their_paths_to_the_first()
    {
        var a = Path.Combine(_home, "a.txt");
        var b = Path.Combine(_home, "b.txt");
        File.WriteAllText(a, "a");
        File.WriteAllText(b, "b");
        // A fresh Guid gives a pipe name that no other test or run shares.
        var pipe = SendHandoff.PipeName(Guid.NewGuid());

        // No listener exists yet, so the first Join becomes the collector instead of forwarding.
        // Its own path a does not come back from CollectAsync.
        var (forwardedFirst, collector) = SendHandoff.Join(pipe, [a]);
        Assert.False(forwardedFirst);
        Assert.NotNull(collector);
        using (collector)
        {
            // Started but not awaited, so the collector is already listening when the second Join
            // runs.
            var collecting = collector!.CollectAsync(idleMs: 2000, totalMs: 5000);
            // Run on another thread so it acts like a second process connecting while the
            // collector waits.
            var (forwarded, second) = await Task.Run(() => SendHandoff.Join(pipe, [b, Path.Combine(_home, "gone.txt")]));
            Assert.True(forwarded);
            Assert.Null(second);
            var (paths, rejected) = await collecting;
            Assert.Equal(new[] { b }, paths);
            // The missing gone.txt reaches the collector but is counted as rejected rather than
            // returned, so paths holds only b.
            Assert.Equal(1, rejected);
        }
    }

    [Fact]
    public void OpenUrl_takes_one_link_and_shell_cleanup_stands_alone()
    {
        // The parsed result keeps the port and user but lower-cases the host.
        Assert.True(StartupArgs.TryParseOpenUrl([StartupArgs.OpenUrlFlag, "sftp://deploy@Example.org:2222/var/www"], out var url, out _));
        Assert.Equal(Protocol.Sftp, url!.Protocol);
        Assert.Equal(("example.org", 2222, "deploy"), (url.Host, url.Port, url.User));
        // A trailing extra argument fails the parse, and an http link is refused with a reason.
        Assert.False(StartupArgs.TryParseOpenUrl([StartupArgs.OpenUrlFlag, "sftp://a", "extra"], out _, out _));
        Assert.False(StartupArgs.TryParseOpenUrl([StartupArgs.OpenUrlFlag, "http://example.org/"], out _, out var why));
        Assert.NotEmpty(why);

        Assert.True(StartupArgs.IsCleanup([StartupArgs.CleanupFlag]));
        // The cleanup switch counts only when it is the sole argument.
        Assert.False(StartupArgs.IsCleanup([StartupArgs.CleanupFlag, "x"]));
    }
}
