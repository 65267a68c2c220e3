/*
 * Runs the WebDAV client and the read-only HTTP client, each built by RemoteClientFactory from a
 * Site, against two local servers that the whole class shares through an xUnit class fixture. Each
 * test instance gets a random folder under both server roots and its own local scratch folder,
 * which Dispose removes, so tests never see each other's files. Tests set up and check files
 * directly on the server's disk through DavFile or the roots. The client reaches the same files by
 * remote path, and ConnectAsync picks the port and user by protocol.
 */
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// WebDavRemoteClient through RemoteClientFactory: WebDAV against rclone serve webdav, the
/// read-only HTTP mode against python3 -m http.server. Each test works in its own folder.
/// </summary>
public sealed class WebDavTests : IClassFixture<WebDavTests.Servers>, IDisposable
{
    /// <summary>
    /// xUnit builds one instance of this fixture for every test in the class and disposes it after
    /// the last test, which disposes both servers.
    /// </summary>
    public sealed class Servers : IDisposable
    {
        public WebDavServer Dav { get; } = new();
        public HttpIndexServer Http { get; } = new();
        public void Dispose() { Dav.Dispose(); Http.Dispose(); }
    }

    private readonly Servers _s;
    /// <summary>
    /// The folder name is a slash, a "t" and the first 8 hex digits of a GUID in "N" form, for
    /// example /t3f2a9c1b. The same string serves as the remote path prefix.
    /// </summary>
    private readonly string _dir = "/t" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _local = ServerProcess.TempDir("obnotra-davlocal-");

    public WebDavTests(Servers s)
    {
        _s = s;
        // The leading slash has to be trimmed first. Otherwise Path.Combine would treat "/t…" as
        // rooted and return it in place of a folder under the server root.
        Directory.CreateDirectory(Path.Combine(s.Dav.Root, _dir.TrimStart('/')));
        Directory.CreateDirectory(Path.Combine(s.Http.Root, _dir.TrimStart('/')));
    }

    /// <summary>
    /// Delete errors are swallowed, so cleanup cannot fail a test or hide its real failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_local, true); } catch { } }

    private string DavFile(string rel) => Path.Combine(_s.Dav.Root, _dir.TrimStart('/'), rel);

    /// <summary>
    /// For HTTP, the site gets the index server's port and an empty user name. For WebDAV, it gets
    /// the fixed test user. lockCycle switches on WebDavLock for the lock test.
    /// </summary>
    private async Task<IRemoteClient> ConnectAsync(Protocol p = Protocol.WebDav, string password = WebDavServer.Password,
        bool lockCycle = false)
    {
        var site = new Site
        {
            Protocol = p, Host = "127.0.0.1", UseTls = false, WebDavLock = lockCycle,
            Port = p == Protocol.Http ? _s.Http.Port : _s.Dav.Port,
            Username = p == Protocol.Http ? "" : WebDavServer.User,
        };
        var c = RemoteClientFactory.Create(site, password);
        await c.ConnectAsync(CancellationToken.None);
        return c;
    }

    /// <summary>
    /// Names a file in the local scratch folder. With text given, the file is written first, so the
    /// same helper serves as a download target or an upload source.
    /// </summary>
    private string Local(string name, string? text = null)
    {
        var p = Path.Combine(_local, name);
        if (text != null) File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public async Task List_ShowsFilesWithSizeAndFolders()
    {
        File.WriteAllText(DavFile("a b.txt"), "hello");
        Directory.CreateDirectory(DavFile("sub"));
        await using var c = await ConnectAsync();

        // This listing passes the folder with a trailing slash, while the redirect and HTTP tests
        // pass it without one.
        var list = await c.ListAsync(_dir + "/", CancellationToken.None);

        // The space in "a b.txt" has to come back as a space, not in URL-encoded form.
        Assert.Equal(new[] { "a b.txt", "sub" }, list.Select(e => e.Name).Order());
        var f = list.Single(e => e.Name == "a b.txt");
        // The size 5 is the byte count of "hello". FullPath joins folder and name with exactly one
        // slash, even though the folder was passed with a trailing slash.
        Assert.Equal((5L, false, _dir + "/a b.txt"), (f.Size, f.IsDirectory, f.FullPath));
        Assert.NotNull(f.Modified);
        Assert.True(list.Single(e => e.Name == "sub").IsDirectory);
    }

    [Fact]
    public async Task Download_WholeFile_AndFromAnOffset()
    {
        File.WriteAllText(DavFile("d.txt"), "0123456789");
        await using var c = await ConnectAsync();

        await c.DownloadAsync(_dir + "/d.txt", Local("d.txt"), null, CancellationToken.None);
        // Offset 6 skips "012345", so the stream must yield only the last four characters.
        await using var tail = await c.OpenReadAsync(_dir + "/d.txt", 6, CancellationToken.None);

        Assert.Equal("0123456789", File.ReadAllText(Local("d.txt")));
        Assert.Equal("6789", await new StreamReader(tail).ReadToEndAsync());
    }

    [Fact]
    public async Task Upload_IntoNewNestedFolder()
    {
        await using var c = await ConnectAsync();

        // Missing parents are made, and an existing folder is no error (as on FTP).
        await c.CreateDirectoryAsync(_dir + "/x/y", CancellationToken.None);
        await c.CreateDirectoryAsync(_dir + "/x/y", CancellationToken.None);
        await c.UploadAsync(Local("u.txt", "şğü up"), _dir + "/x/y/u.txt", null, CancellationToken.None);

        Assert.Equal("şğü up", File.ReadAllText(DavFile("x/y/u.txt")));
        // ş, ğ and ü take two bytes each in UTF-8, so the size is compared with the byte count
        // (9), not the string length (6).
        Assert.Equal(Encoding.UTF8.GetByteCount("şğü up"), await c.GetFileSizeAsync(_dir + "/x/y/u.txt", CancellationToken.None));
    }

    [Fact]
    public async Task Upload_WithLockCycle_ReleasesTheLock()
    {
        await using var c = await ConnectAsync(lockCycle: true);

        // The second upload must LOCK the same file again: it would get 423 if UNLOCK had not run.
        await c.UploadAsync(Local("l1.txt", "one"), _dir + "/l.txt", null, CancellationToken.None);
        await c.UploadAsync(Local("l2.txt", "two"), _dir + "/l.txt", null, CancellationToken.None);

        Assert.Equal("two", File.ReadAllText(DavFile("l.txt")));
    }

    [Fact]
    public async Task Rename_MovesButNeverOverwrites()
    {
        File.WriteAllText(DavFile("from.txt"), "from");
        File.WriteAllText(DavFile("taken.txt"), "taken");
        await using var c = await ConnectAsync();

        // The rename onto an existing file must throw before the real rename runs. The asserts
        // below show it left both files untouched.
        await Assert.ThrowsAsync<IOException>(() => c.RenameAsync(_dir + "/from.txt", _dir + "/taken.txt", CancellationToken.None));
        await c.RenameAsync(_dir + "/from.txt", _dir + "/to.txt", CancellationToken.None);

        Assert.Equal("taken", File.ReadAllText(DavFile("taken.txt")));
        Assert.Equal("from", File.ReadAllText(DavFile("to.txt")));
        Assert.False(File.Exists(DavFile("from.txt")));
    }

    [Fact]
    public async Task Delete_FileAndWholeFolder()
    {
        File.WriteAllText(DavFile("gone.txt"), "x");
        Directory.CreateDirectory(DavFile("tree/inner"));
        File.WriteAllText(DavFile("tree/inner/f.txt"), "x");
        await using var c = await ConnectAsync();

        await c.DeleteFileAsync(_dir + "/gone.txt", CancellationToken.None);
        // One call removes a folder that still holds a subfolder and a file.
        await c.DeleteDirectoryAsync(_dir + "/tree", CancellationToken.None);

        Assert.False(File.Exists(DavFile("gone.txt")));
        Assert.False(Directory.Exists(DavFile("tree")));
        Assert.False(await c.FileExistsAsync(_dir + "/tree", CancellationToken.None));
    }

    [Fact]
    public async Task WrongPassword_IsRefusedAsLoginError()
    {
        // A 401 from the server is surfaced as UnauthorizedAccessException, and its message
        // carries the status code.
        var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ConnectAsync(password: "wrong"));
        Assert.Contains("401", ex.Message);
    }

    [Fact]
    public async Task WebDav_OnAPlainWebServer_SaysTheDavPathIsElsewhere()
    {
        // The Python http.server doesn't answer WebDAV, so connecting must raise the dedicated
        // exception rather than a generic HTTP error.
        var site = new Site { Protocol = Protocol.WebDav, Host = "127.0.0.1", Port = _s.Http.Port, UseTls = false };
        await using var c = RemoteClientFactory.Create(site, "");

        await Assert.ThrowsAsync<WebDavNotAtRootException>(() => c.ConnectAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RedirectToAnotherHost_FollowedOnlyWhenTheSiteAllowsIt()
    {
        File.WriteAllText(DavFile("r.txt"), "r");
        // "localhost" is another host name than the 127.0.0.1 the site names.
        using var redirect = new RedirectServer($"http://localhost:{_s.Dav.Port}");
        // Only the cross-host option differs between the two sites. Refusal maps to null, so an
        // unset option behaves as a refusal.
        Site SiteWith(bool allow) => new()
        {
            Protocol = Protocol.WebDav, Host = "127.0.0.1", Port = redirect.Port, UseTls = false,
            Username = WebDavServer.User, Options = new SiteOptions { WebDavCrossHostRedirect = allow ? true : null },
        };

        await using var refused = RemoteClientFactory.Create(SiteWith(false), WebDavServer.Password);
        await Assert.ThrowsAsync<HttpRequestException>(() => refused.ConnectAsync(CancellationToken.None));
        await using var allowed = RemoteClientFactory.Create(SiteWith(true), WebDavServer.Password);
        await allowed.ConnectAsync(CancellationToken.None);
        // The listing proves the allowed client really reached the WebDAV server behind the
        // redirect.
        Assert.Contains(await allowed.ListAsync(_dir, CancellationToken.None), e => e.Name == "r.txt");
    }

    [Fact]
    public async Task Http_ListsIndexLinks_AndDownloads()
    {
        var root = Path.Combine(_s.Http.Root, _dir.TrimStart('/'));
        File.WriteAllText(Path.Combine(root, "page one.txt"), "indexed");
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        await using var c = await ConnectAsync(Protocol.Http);

        var list = await c.ListAsync(_dir, CancellationToken.None);
        await c.DownloadAsync(_dir + "/page one.txt", Local("p.txt"), null, CancellationToken.None);

        // Entries come from the links on the generated index page. Folders must be told apart from
        // files, and the space in "page one.txt" must come back decoded.
        Assert.Equal(new[] { ("docs", true), ("page one.txt", false) }, list.Select(e => (e.Name, e.IsDirectory)).Order());
        Assert.Equal("indexed", File.ReadAllText(Local("p.txt")));
    }

    [Fact]
    public async Task Http_RefusesWrites()
    {
        await using var c = await ConnectAsync(Protocol.Http);

        await Assert.ThrowsAsync<NotSupportedException>(() =>
            c.UploadAsync(Local("w.txt", "w"), _dir + "/w.txt", null, CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedException>(() => c.CreateDirectoryAsync(_dir + "/n", CancellationToken.None));
        // Besides the exception, nothing may have landed on the server's disk.
        Assert.False(File.Exists(Path.Combine(_s.Http.Root, _dir.TrimStart('/'), "w.txt")));
    }
}
