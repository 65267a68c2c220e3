/*
 * Exercises the Dropbox, OneDrive and Box clients that RemoteClientFactory builds, against the
 * CloudStub fixture, whose Apply runs each time a test instance is built. ConnectAsync is the
 * shared entry: it takes the refresh token a test passes, or else one granted by a stub, creates
 * the client for a site named after the protocol and connects it before returning it. The tests
 * cover folder and file round trips, chunked uploads checked against the service's own checksum,
 * token rotation and renewal, refusal of an unknown token and a full sign-in through the OAuth
 * helpers. Local files live in a per-instance temp folder that Dispose removes.
 */
using System.Security.Cryptography;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// Dropbox, OneDrive and Box through RemoteClientFactory, against the stand-in in stubs/cloud.
/// One class, so the OBNOTRA_* variables the tests point at a stand-in never change under a
/// running test.
/// </summary>
public sealed class CloudTests : IClassFixture<CloudStub>, IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly CloudStub _stub;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder for LocalFile
    /// output and download targets.
    /// </summary>
    private readonly string _tmp = ServerProcess.TempDir("obnotra-cloudlocal-");

    public CloudTests(CloudStub stub)
    {
        _stub = stub;
        // Applying on every construction means a test that applied another CloudStub, as the
        // expired-token test does, cannot carry its settings into the next test.
        stub.Apply();
    }

    public void Dispose()
    {
        // Cleanup is best effort: a failed delete is swallowed so it cannot fail a test that
        // passed.
        try { Directory.Delete(_tmp, true); } catch { }
    }

    /// <summary>
    /// For example, Protocol.OneDrive becomes "onedrive". The result serves both as the site's Host
    /// and as the service name passed to GrantAsync.
    /// </summary>
    private static string Service(Protocol p) => p.ToString().ToLowerInvariant();

    private static Site SiteFor(Protocol p) => new() { Protocol = p, Host = Service(p), Port = 443, UseTls = true };

    private async Task<IRemoteClient> ConnectAsync(Protocol p, string? token = null, Site? site = null, CloudStub? stub = null)
    {
        // An explicit token wins. Without one, a refresh token is granted from the given stub or,
        // failing that, the class fixture. Connecting here means a refused token surfaces as this
        // call's exception, which Unknown_refresh_token_is_refused relies on.
        var c = RemoteClientFactory.Create(site ?? SiteFor(p), token ?? await (stub ?? _stub).GrantAsync(Service(p)));
        await c.ConnectAsync(None);
        return c;
    }

    private string LocalFile(int size)
    {
        // The "N" format gives 32 hex digits with no dashes, so each call gets a distinct file
        // name.
        var path = Path.Combine(_tmp, Guid.NewGuid().ToString("N") + ".bin");
        // Random content means a byte-for-byte comparison cannot pass by accident on a repeating
        // pattern.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    [Theory]
    [InlineData(Protocol.Dropbox)]
    [InlineData(Protocol.OneDrive)]
    [InlineData(Protocol.Box)]
    public async Task Folders_and_files_round_trip(Protocol p)
    {
        await using var c = await ConnectAsync(p);
        // A fresh top-level folder per run, "/t" plus six hex digits, keeps runs from seeing each
        // other's files.
        var dir = "/t" + Guid.NewGuid().ToString("N")[..6];
        // The missing parent is made with the folder.
        await c.CreateDirectoryAsync(dir + "/sub", None);
        var local = LocalFile(5000);
        await c.UploadAsync(local, dir + "/sub/a.bin", null, None);
        var e = Assert.Single(await c.ListAsync(dir + "/sub", None));
        Assert.Equal(("a.bin", 5000L, false), (e.Name, e.Size, e.IsDirectory));

        // The read starts at offset 1000, so the 5000-byte upload must yield exactly its last 4000
        // bytes.
        await using (var s = await c.OpenReadAsync(dir + "/sub/a.bin", 1000, None))
        {
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            Assert.Equal(File.ReadAllBytes(local)[1000..], ms.ToArray());
        }

        // Renamed and moved up one folder in one step.
        await c.RenameAsync(dir + "/sub/a.bin", dir + "/b.bin", None);
        Assert.False(await c.FileExistsAsync(dir + "/sub/a.bin", None));
        var back = Path.Combine(_tmp, "back.bin");
        await c.DownloadAsync(dir + "/b.bin", back, null, None);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));

        // The folder goes with what is in it.
        await c.DeleteDirectoryAsync(dir, None);
        Assert.False(await c.FileExistsAsync(dir, None));
        // dir[1..] drops the leading slash, because listing entries carry bare names.
        Assert.DoesNotContain(await c.ListAsync("/", None), x => x.Name == dir[1..]);
    }

    [Theory]
    [InlineData(Protocol.Dropbox, 12 << 20)]   // over 8 MiB: an upload session of two 8 MiB-or-less appends
    [InlineData(Protocol.OneDrive, 12 << 20)]  // over 4 MiB: a session of a 10 MiB and a 2 MiB chunk
    [InlineData(Protocol.Box, 51 << 20)]       // over 50 MiB: a session of seven parts with SHA-1 digests
    public async Task Large_files_upload_in_chunks(Protocol p, int size)
    {
        await using var c = await ConnectAsync(p);
        var local = LocalFile(size);
        var remote = "/big" + Guid.NewGuid().ToString("N")[..6] + ".bin";
        var seen = new List<long>();
        // SyncProgress records each Transferred total on the calling thread, so seen is final once
        // UploadAsync returns.
        await c.UploadAsync(local, remote, new SyncProgress(t => seen.Add(t.Transferred)), None);

        // A chunked upload is expected to report more than once.
        Assert.True(seen.Count >= 2);
        Assert.Equal(size, await c.GetFileSizeAsync(remote, None));
        // The ! asserts that a checksum came back. The algorithm name it reports decides how the
        // expected value is computed locally.
        var (alg, value) = (await c.TryGetChecksumAsync(remote, None))!.Value;
        var data = File.ReadAllBytes(local);
        // SHA256 and SHA1 are compared as lower-case hex. Any other name is taken to be Dropbox's
        // content_hash.
        var expected = alg switch
        {
            "SHA256" => Convert.ToHexStringLower(SHA256.HashData(data)),
            "SHA1" => Convert.ToHexStringLower(SHA1.HashData(data)),
            _ => DropboxContentHash(data),
        };
        Assert.Equal(expected, value);
    }

    /// <summary>SHA-256 over the SHA-256 of each 4 MiB block, as Dropbox documents content_hash.</summary>
    private static string DropboxContentHash(byte[] data)
    {
        using var all = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The last block takes whatever is left, so a 5 MiB file hashes a 4 MiB block and a 1 MiB
        // block; Min keeps the span inside the array.
        for (int i = 0; i < data.Length; i += 4 << 20)
            all.AppendData(SHA256.HashData(data.AsSpan(i, Math.Min(4 << 20, data.Length - i))));
        return Convert.ToHexStringLower(all.GetHashAndReset());
    }

    [Theory]
    [InlineData(Protocol.Dropbox, false)]   // Dropbox keeps its refresh token
    [InlineData(Protocol.OneDrive, true)]
    [InlineData(Protocol.Box, true)]
    public async Task Refresh_rotates_the_token_as_the_service_does(Protocol p, bool rotates)
    {
        var site = SiteFor(p);
        var token = await _stub.GrantAsync(Service(p));
        var seen = new List<(string Old, string New)>();
        // Rotated is a static event, so only rotations for this test's site.Id are recorded.
        Action<Guid, string, string> onRotated = (id, old, fresh) => { if (id == site.Id) seen.Add((old, fresh)); };
        CloudTokenStore.Rotated += onRotated;
        try
        {
            // Connecting alone is enough to trigger the refresh. The client is disposed inside the
            // try, before the handler is removed.
            await using var c = await ConnectAsync(p, token, site);
        }
        finally { CloudTokenStore.Rotated -= onRotated; }
        if (!rotates)
        {
            Assert.Empty(seen);
            return;
        }
        // Exactly one rotation is expected, and it must report the token that was passed in as the
        // old one.
        var (old, fresh) = Assert.Single(seen);
        Assert.Equal(token, old);
        // Connecting with the fresh token proves the service accepts the rotated value.
        await using var again = await ConnectAsync(p, fresh);
    }

    [Theory]
    [InlineData(Protocol.Dropbox)]
    [InlineData(Protocol.OneDrive)]
    [InlineData(Protocol.Box)]
    public async Task Unknown_refresh_token_is_refused(Protocol p)
    {
        // An unknown token must make the connect throw IOException. Its message carries the HTTP
        // 400 status but never the token text.
        var ex = await Assert.ThrowsAsync<IOException>(() => ConnectAsync(p, "not-a-refresh-token"));
        Assert.Contains("400", ex.Message);
        Assert.DoesNotContain("not-a-refresh-token", ex.Message);
    }

    [Theory]
    [InlineData(Protocol.Dropbox)]
    [InlineData(Protocol.OneDrive)]
    [InlineData(Protocol.Box)]
    public async Task Expired_access_token_is_renewed_and_the_call_repeated(Protocol p)
    {
        // WithAccessTtl(1) builds a second stub whose access tokens last one second; Apply points
        // the process at it.
        using var shortLived = CloudStub.WithAccessTtl(1);
        shortLived.Apply();
        await using var c = await ConnectAsync(p, stub: shortLived);
        // The client keeps a token for at least a minute; the stand-in has let it lapse.
        await Task.Delay(1500);
        // The 1.5 s wait outlasts the one-second lifetime, so this listing only succeeds if the
        // client renews the token and repeats the call.
        Assert.Empty(await c.ListAsync("/", None));
    }

    [Theory]
    [InlineData(Protocol.Dropbox)]
    [InlineData(Protocol.OneDrive)]
    [InlineData(Protocol.Box)]
    public async Task Sign_in_completes_against_the_authorization_server(Protocol p)
    {
        // The 60-second limit stops the sign-in wait from hanging the run if the redirect never
        // arrives.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var http = CloudHttp.Build(SiteFor(p), () => null);
        // The browser: a plain GET of the authorize address, following its redirect to the
        // loopback listener.
        using var browser = new HttpClient();
        // The GET runs without being awaited. HttpClient follows redirects by default, so it ends
        // at the loopback listener that AuthorizeAsync is waiting on.
        Action<string, bool> open = (url, opened) => { _ = Task.Run(() => browser.GetAsync(url)); };
        string refresh;
        if (p == Protocol.Dropbox)
        {
            var r = await DropboxOAuth.AuthorizeAsync(http, cts.Token, open);
            Assert.Equal("stand-in@dropbox.test", r.AccountEmail);
            refresh = r.RefreshToken;
        }
        else
            refresh = (await CloudOAuth.AuthorizeAsync(
                p == Protocol.OneDrive ? OneDriveRemoteClient.Provider : BoxRemoteClient.Provider, http, cts.Token, open)).RefreshToken!;
        await using var c = await ConnectAsync(p, refresh);
        await using var granted = await ConnectAsync(p);
        // Equal listings from the signed-in token and a fixture-granted token show that both reach
        // the same account.
        Assert.Equal((await granted.ListAsync("/", None)).Select(e => e.Name), (await c.ListAsync("/", None)).Select(e => e.Name));
    }

    /// <summary>Reports at once on the calling thread, so the list is complete when the upload returns.</summary>
    private sealed class SyncProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => report(value);
    }
}
