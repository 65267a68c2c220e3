/*
 * Runs the FTP client end to end against a local server process. Each test builds a client from a
 * Site and a password through RemoteClientFactory, connects it, and then drives uploads, listings,
 * downloads, resumes, staged uploads, folder and metadata operations and error paths. Results are
 * checked directly on the server's root folder on disk. One plain server is shared through the
 * class fixture, while each FTPS case starts its own server and pins its SHA-256 fingerprint
 * before connecting. Each test gets fresh process-wide settings with retries turned off and its
 * own data folder, and both are reset or removed on dispose.
 */
using System.Text;
using FluentFTP.Exceptions;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// FtpRemoteClient against pyftpdlib on 127.0.0.1, built by RemoteClientFactory.Create as the
/// program builds it. FTPS certificates are trusted only through a pinned fingerprint in
/// Settings.TrustedCertificates, the way the CLI's --cert and the trust prompt store it.
/// </summary>
[Collection("AppSettings")]
public sealed class FtpRemoteClientTests : IClassFixture<FtpRemoteClientTests.PlainFtp>, IDisposable
{
    /// <summary>One plain server for the class; the FTPS tests start their own.</summary>
    public sealed class PlainFtp : IDisposable
    {
        /// <summary>
        /// Built once when the fixture is created. Tests write and read its Root folder directly to
        /// set up files and check what the client did.
        /// </summary>
        public FtpServer Server { get; } = new(FtpMode.Plain);
        public void Dispose() => Server.Dispose();
    }

    private readonly FtpServer _ftp;
    /// <summary>
    /// A fresh temp folder for each test instance. It holds local source files, download targets
    /// and the redirected app data folder.
    /// </summary>
    private readonly string _local = ServerProcess.TempDir("obnotra-ftplocal-");

    /// <summary>
    /// Sets RetryAttempts to 0 so that a failing command surfaces at once instead of being retried.
    /// The data folder and settings are replaced before any client is created, because the tests
    /// below set values on App.Settings and rely on them.
    /// </summary>
    public FtpRemoteClientTests(PlainFtp ftp)
    {
        _ftp = ftp.Server;
        AppPaths.UseDataDir(Path.Combine(_local, "data"));
        App.Settings = new Settings { RetryAttempts = 0 };
    }

    public void Dispose()
    {
        // Restores default settings so that pins and flags set by one test do not leak into later
        // tests in the same collection. Errors while deleting the folder are swallowed.
        App.Settings = new Settings();
        try { Directory.Delete(_local, true); } catch { }
    }

    /// <summary>
    /// The login method follows the user name: "anonymous" gives LoginMethod.Anonymous and any
    /// other name gives Normal. The host is always loopback and the port is the given server's.
    /// </summary>
    private static Site SiteFor(FtpServer s, Protocol p = Protocol.Ftp, string user = FtpServer.User) => new()
    {
        Name = "test", Protocol = p, Host = "127.0.0.1", Port = s.Port, Username = user,
        Login = user == "anonymous" ? LoginMethod.Anonymous : LoginMethod.Normal,
    };

    /// <summary>
    /// Returns a client that is already connected. The caller owns it and disposes it with await
    /// using.
    /// </summary>
    private static async Task<IRemoteClient> ConnectAsync(FtpServer s, Protocol p = Protocol.Ftp, string user = FtpServer.User, string pw = FtpServer.Password)
    {
        var c = RemoteClientFactory.Create(SiteFor(s, p, user), pw);
        await c.ConnectAsync(CancellationToken.None);
        return c;
    }

    /// <summary>
    /// Writes the file only when text is given. A later call such as Local("a.txt") just rebuilds
    /// the same path for reading, without rewriting the file.
    /// </summary>
    private string Local(string name, string? text = null)
    {
        var p = Path.Combine(_local, name);
        if (text != null) File.WriteAllText(p, text);
        return p;
    }

    /// <summary>
    /// Keeps the largest Transferred value reported, so the final byte count is kept even if
    /// reports repeat or arrive out of order.
    /// </summary>
    private sealed class Seen : IProgress<TransferProgress>
    {
        public long Last;
        public void Report(TransferProgress v) => Last = Math.Max(Last, v.Transferred);
    }

    [Theory]
    [InlineData(FtpMode.Plain, Protocol.Ftp)]
    [InlineData(FtpMode.Explicit, Protocol.FtpsExplicit)]
    [InlineData(FtpMode.Implicit, Protocol.FtpsImplicit)]
    public async Task Connects_lists_and_transfers_with_progress(FtpMode mode, Protocol protocol)
    {
        // For Plain, server is null and the shared fixture server is used, so this using never
        // disposes the fixture.
        using var server = mode == FtpMode.Plain ? null : new FtpServer(mode);
        var s = server ?? _ftp;
        // The pin key is the host and port joined by a colon, and the value is the server's
        // SHA-256 fingerprint.
        if (server != null) App.Settings.TrustedCertificates[$"127.0.0.1:{s.Port}"] = s.CertSha256;
        await using var c = await ConnectAsync(s, protocol);
        Assert.True(c.IsConnected);

        var up = new Seen();
        await c.UploadAsync(Local("a.txt", "merhaba dünya"), "/in/a.txt", up, CancellationToken.None);
        // Upload progress must reach the full byte length. "merhaba dünya" is 13 characters, but ü
        // takes two bytes in UTF-8, so the file and the final report are both 14 bytes.
        Assert.Equal(new FileInfo(Local("a.txt")).Length, up.Last);
        // MLSD first, then LIST forced by the setting, which the client reads live.
        foreach (var forceList in new[] { false, true })
        {
            App.Settings.ListForceList = forceList;
            // Assert.Single needs exactly one entry under both listing commands, so neither may
            // return extra entries for the folder itself.
            var e = Assert.Single(await c.ListAsync("/in", CancellationToken.None));
            Assert.Equal(("a.txt", false, new FileInfo(Local("a.txt")).Length), (e.Name, e.IsDirectory, e.Size));
        }

        var down = new Seen();
        await c.DownloadAsync("/in/a.txt", Local("b.txt"), down, CancellationToken.None);
        Assert.Equal("merhaba dünya", File.ReadAllText(Local("b.txt")));
        // Only some download progress is required here, not an exact total.
        Assert.True(down.Last > 0);
    }

    [Fact]
    public async Task Anonymous_login_works_and_bad_logins_and_unpinned_certificates_are_refused()
    {
        // The file is written straight into the server root, bypassing FTP, so the anonymous login
        // must see it at "/".
        File.WriteAllText(Path.Combine(_ftp.Root, "anon.txt"), "x");
        await using (var anon = await ConnectAsync(_ftp, user: "anonymous", pw: App.Settings.AnonymousEmail))
            Assert.Contains(await anon.ListAsync("/", CancellationToken.None), e => e.Name == "anon.txt");

        await using var bad = RemoteClientFactory.Create(SiteFor(_ftp), "wrong");
        // A wrong password fails during connect with FtpAuthenticationException, not at the first
        // command.
        await Assert.ThrowsAsync<FtpAuthenticationException>(() => bad.ConnectAsync(CancellationToken.None));

        // A pin for another certificate: the TLS handshake is refused, not waved through.
        using var tls = new FtpServer(FtpMode.Explicit);
        // Keyed by host and port, in the same form as the pins in the theory above.
        App.Settings.TrustedCertificates[$"127.0.0.1:{tls.Port}"] = new string('0', 64);
        await using var unpinned = RemoteClientFactory.Create(SiteFor(tls, Protocol.FtpsExplicit), FtpServer.Password);
        // ThrowsAnyAsync also accepts subclasses of AuthenticationException.
        await Assert.ThrowsAnyAsync<System.Security.Authentication.AuthenticationException>(() => unpinned.ConnectAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Resumed_transfers_continue_after_the_bytes_already_there()
    {
        await using var c = await ConnectAsync(_ftp);
        // Binary names: in ASCII mode the client refuses to resume. The prefixes differ from the
        // source on purpose, as only a resume keeps them.
        File.WriteAllText(Path.Combine(_ftp.Root, "r.bin"), "0123456789");
        File.WriteAllText(Local("r.bin"), "ABCD");
        // The local file already has 4 bytes, so the download continues from offset 4 of
        // "0123456789" and appends "456789". The result is "ABCD456789", whereas a full download
        // would give "0123456789".
        await c.DownloadAsync("/r.bin", Local("r.bin"), null, CancellationToken.None, resume: true);
        Assert.Equal("ABCD456789", File.ReadAllText(Local("r.bin")));

        File.WriteAllText(Path.Combine(_ftp.Root, "u.bin"), "abcdef");
        // The remote file holds 6 bytes, so only "6789" from offset 6 of the source is sent,
        // giving "abcdef6789".
        await c.UploadAsync(Local("u.src", "0123456789"), "/u.bin", null, CancellationToken.None, resume: true);
        Assert.Equal("abcdef6789", File.ReadAllText(Path.Combine(_ftp.Root, "u.bin")));
    }

    [Fact]
    public async Task Safe_upload_goes_through_a_temp_name_and_swaps_keeping_the_old_version()
    {
        // Set before connecting, so the client is created with staged uploads turned on.
        App.Settings.SafeUploadFtp = true;
        await using var c = await ConnectAsync(_ftp);
        // The cast fails unless the object returned by Unwrap implements ISafeUploadControl, which
        // reports the route the last upload took.
        var safe = (ISafeUploadControl)RemoteClientChain.Unwrap(c);
        var dir = Path.Combine(_ftp.Root, "safe");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "t.txt"), "v1");

        await c.UploadAsync(Local("v2", "v2"), "/safe/t.txt", null, CancellationToken.None);
        Assert.Equal("staged", safe.LastUploadRoute);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(dir, "t.txt")));
        // Only t.txt is left in the folder, so the staged temporary file did not remain after the
        // swap.
        Assert.Equal(["t.txt"], Directory.GetFiles(dir).Select(Path.GetFileName));

        // With a swap backup requested, the old version is moved aside by name, not overwritten.
        var req = new SwapBackupRequest();
        // The request is filled only for uploads made inside this using block. Afterwards,
        // BackupPath holds the remote path the old version was moved to.
        using (SwapBackup.Begin(req))
            await c.UploadAsync(Local("v3", "v3"), "/safe/t.txt", null, CancellationToken.None);
        Assert.Equal("staged-swap", safe.LastUploadRoute);
        Assert.Equal("v3", File.ReadAllText(Path.Combine(dir, "t.txt")));
        Assert.StartsWith("/safe/" + RemoteStaging.OldPrefix, req.BackupPath);
        // BackupPath is a remote path starting with "/", so the slash is trimmed before combining
        // it with the server root.
        Assert.Equal("v2", File.ReadAllText(Path.Combine(_ftp.Root, req.BackupPath!.TrimStart('/'))));
    }

    [Fact]
    public async Task Manages_folders_names_modes_times_and_existence()
    {
        await using var c = await ConnectAsync(_ftp);
        var root = _ftp.Root;
        // One call creates all three levels, including the missing parents.
        await c.CreateDirectoryAsync("/m/sub/deep", CancellationToken.None);
        Assert.True(Directory.Exists(Path.Combine(root, "m/sub/deep")));
        await c.UploadAsync(Local("f", "12345"), "/m/f.txt", null, CancellationToken.None);

        await c.RenameAsync("/m/f.txt", "/m/g.txt", CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(root, "m/g.txt")));
        // Octal 640 is 416 in decimal: 6 gives the owner read and write, 4 gives the group read,
        // and 0 gives others nothing.
        await c.ChmodAsync("/m/g.txt", Convert.ToInt32("640", 8), CancellationToken.None);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(Path.Combine(root, "m/g.txt")));
        var when = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // The time is passed as local time, but the server file must show the same UTC instant.
        // The call returns true when the time was set.
        Assert.True(await c.SetModifiedTimeAsync("/m/g.txt", when.ToLocalTime(), CancellationToken.None));
        // Exact equality is possible because the timestamp has no fraction of a second.
        Assert.Equal(when, File.GetLastWriteTimeUtc(Path.Combine(root, "m/g.txt")));

        Assert.Equal(5, await c.GetFileSizeAsync("/m/g.txt", CancellationToken.None));
        Assert.True(await c.FileExistsAsync("/m/g.txt", CancellationToken.None));
        // FileExistsAsync also returns true for a folder.
        Assert.True(await c.FileExistsAsync("/m/sub", CancellationToken.None));
        Assert.False(await c.FileExistsAsync("/m/f.txt", CancellationToken.None));

        await c.DeleteFileAsync("/m/g.txt", CancellationToken.None);
        Assert.False(File.Exists(Path.Combine(root, "m/g.txt")));
        // A tree with a hidden file and a nested folder goes as a whole.
        File.WriteAllText(Path.Combine(root, "m/sub/.hidden"), "h");
        File.WriteAllText(Path.Combine(root, "m/sub/deep/x"), "x");
        // Deletes recursively, including dot-files that a plain listing might leave out.
        await c.DeleteDirectoryAsync("/m", CancellationToken.None);
        Assert.False(Directory.Exists(Path.Combine(root, "m")));
    }

    [Fact]
    public async Task A_missing_path_gives_errors_not_empty_results()
    {
        await using var c = await ConnectAsync(_ftp);
        // The proof lists the missing folder; its 550 is a bad path, not a lost connection.
        Assert.False(await c.FileExistsAsync("/nope/x.txt", CancellationToken.None));
        // After the failed check, the client is not marked as needing a reconnect.
        Assert.False(((IReconnectHint)RemoteClientChain.Unwrap(c)).NeedsReconnect);
        await Assert.ThrowsAsync<FtpCommandException>(() => c.ListAsync("/nope", CancellationToken.None));
        // Any exception type is accepted for a failed download.
        await Assert.ThrowsAnyAsync<Exception>(() => c.DownloadAsync("/nope.txt", Local("n"), null, CancellationToken.None));
        await Assert.ThrowsAsync<FtpCommandException>(() => c.RemoveEmptyDirectoryAsync("/nope", CancellationToken.None));
        await Assert.ThrowsAsync<FtpCommandException>(() => c.RenameAsync("/nope", "/nope2", CancellationToken.None));
        // A missing file gives a size of -1 rather than an exception.
        Assert.Equal(-1, await c.GetFileSizeAsync("/nope.txt", CancellationToken.None));
    }
}
