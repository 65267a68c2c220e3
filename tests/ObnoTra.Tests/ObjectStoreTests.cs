/*
 * Abstract base for tests that the S3 and Azure Blob subclasses share. Each subclass supplies the
 * site, secret, bucket name and the log text of a part upload, and every test runs against that
 * subclass's local server through RemoteClientFactory. Tests work under Dir, a random folder per
 * test instance, so they do not collide in the bucket. Local files of random bytes are written
 * under _local.
 */
using System.Security.Cryptography;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>The jobs S3 and Azure Blob share, run against a real local server through RemoteClientFactory.</summary>
public abstract class ObjectStoreTests
{
    /// <summary>The site of the test server; bucket = false leaves the bucket (container) out.</summary>
    protected abstract Site NewSite(bool bucket = true);
    protected abstract string Secret { get; }
    protected abstract string BucketName { get; }
    /// <summary>Text of a logged command that only a part (block) upload sends.</summary>
    protected abstract string PartCommand { get; }
    /// <summary>A scope in which the server checks every signature, where it does not always.</summary>
    protected virtual IDisposable? Signed() => null;

    private readonly string _local = ServerProcess.TempDir("obnotra-objstore-");
    /// <summary>
    /// Eight hex characters of a new GUID give each test instance its own folder.
    /// </summary>
    protected readonly string Dir = "/t-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Falls back to the subclass site and secret and returns the client connected.
    /// </summary>
    protected async Task<IRemoteClient> ConnectAsync(Site? site = null, string? secret = null)
    {
        var c = RemoteClientFactory.Create(site ?? NewSite(), secret ?? Secret);
        await c.ConnectAsync(default);
        return c;
    }

    /// <summary>
    /// The bytes are also returned so a test can compare what comes back.
    /// </summary>
    protected string LocalFile(int size, out byte[] data)
    {
        data = new byte[size];
        Random.Shared.NextBytes(data);
        var p = Path.Combine(_local, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(p, data);
        return p;
    }

    [Fact]
    public async Task Uploads_lists_and_reads_back_from_an_offset()
    {
        await using var c = await ConnectAsync();
        // Created on its own so it lists as a folder with no entries.
        await c.CreateDirectoryAsync(Dir + "/empty", default);
        // Spaces and a non-ASCII letter check that key names come back intact.
        string file = Dir + "/a b ş.bin";
        await c.UploadAsync(LocalFile(100_000, out var data), file, null, default);

        var list = await c.ListAsync(Dir, default);
        Assert.Equal(new[] { "a b ş.bin", "empty" }, list.Select(e => e.Name).Order());
        var f = list.Single(e => !e.IsDirectory);
        Assert.Equal((100_000L, file), (f.Size, f.FullPath));
        Assert.True(list.Single(e => e.Name == "empty").IsDirectory);
        Assert.Empty(await c.ListAsync(Dir + "/empty", default));
        // The test folder itself shows as a folder at the bucket root.
        Assert.Contains(await c.ListAsync("/", default), e => e.IsDirectory && "/" + e.Name == Dir);

        await using (var s = await c.OpenReadAsync(file, 60_000, default))
        {
            var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            // Reading from offset 60,000 of 100,000 returns the last 40,000 bytes.
            Assert.Equal(data[60_000..], ms.ToArray());
        }
        // The checksum is the MD5 of the content in lowercase hex.
        Assert.Equal(("MD5", Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant()), await c.TryGetChecksumAsync(file, default));
        Assert.Equal(100_000, await c.GetFileSizeAsync(file, default));
        // A folder has no file size, so -1 comes back.
        Assert.Equal(-1, await c.GetFileSizeAsync(Dir + "/empty", default));
    }

    [Fact]
    public async Task A_large_file_goes_up_in_parts_and_a_resumed_download_completes_it()
    {
        using var signed = Signed();
        await using var c = await ConnectAsync();
        var log = new List<string>();
        c.Log += (_, m) => { lock (log) log.Add(m); };
        string file = Dir + "/big.bin";
        // 1000 bytes past PartSize forces a second part, so the part command must appear in the
        // log.
        await c.UploadAsync(LocalFile(ObjectStoreClient.PartSize + 1000, out var data), file, null, default);
        Assert.Contains(log, m => m.Contains(PartCommand));

        // A resumed download asks for the rest with a ranged GET.
        var back = Path.Combine(_local, "back");
        // The first 1000 bytes already stand on disk, so resume has to fetch only the remainder.
        File.WriteAllBytes(back, data[..1000]);
        await c.DownloadAsync(file, back, null, default, resume: true);
        Assert.Equal(data, File.ReadAllBytes(back));
    }

    [Fact]
    public async Task Renames_files_and_folders_by_copy_and_delete()
    {
        await using var c = await ConnectAsync();
        await c.CreateDirectoryAsync(Dir + "/x/sub", default);
        await c.UploadAsync(LocalFile(10, out _), Dir + "/x/f1", null, default);
        await c.UploadAsync(LocalFile(20, out var f2), Dir + "/x/sub/f2", null, default);

        // Renaming a folder carries every key under it, the sub folder included.
        await c.RenameAsync(Dir + "/x", Dir + "/y", default);
        Assert.Equal(new[] { "y" }, (await c.ListAsync(Dir, default)).Select(e => e.Name));
        Assert.Equal(new[] { "f1", "sub" }, (await c.ListAsync(Dir + "/y", default)).Select(e => e.Name).Order());
        Assert.Equal(20, await c.GetFileSizeAsync(Dir + "/y/sub/f2", default));

        await c.RenameAsync(Dir + "/y/f1", Dir + "/f1b", default);
        Assert.True(await c.FileExistsAsync(Dir + "/f1b", default));
        Assert.False(await c.FileExistsAsync(Dir + "/y/f1", default));
        // A missing source throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => c.RenameAsync(Dir + "/nothing", Dir + "/z", default));
    }

    [Fact]
    public async Task Deletes_a_folder_with_everything_under_it()
    {
        await using var c = await ConnectAsync();
        await c.UploadAsync(LocalFile(10, out _), Dir + "/d/e/f", null, default);
        await c.UploadAsync(LocalFile(10, out _), Dir + "/d/e/g", null, default);
        await c.CreateDirectoryAsync(Dir + "/keep", default);
        // Folder e exists only as the prefix of its keys, yet stays when its last file goes.
        await c.DeleteFileAsync(Dir + "/d/e/f", default);
        await c.DeleteFileAsync(Dir + "/d/e/g", default);
        Assert.Equal(new[] { "e" }, (await c.ListAsync(Dir + "/d", default)).Select(e => e.Name));
        await c.UploadAsync(LocalFile(10, out _), Dir + "/d/e/f", null, default);

        // d still holds e/f, so removing it as empty throws IOException; DeleteDirectoryAsync then
        // removes the whole tree.
        await Assert.ThrowsAsync<IOException>(() => c.RemoveEmptyDirectoryAsync(Dir + "/d", default));
        await c.DeleteDirectoryAsync(Dir + "/d", default);
        Assert.Equal(new[] { "keep" }, (await c.ListAsync(Dir, default)).Select(e => e.Name));
        await c.RemoveEmptyDirectoryAsync(Dir + "/keep", default);
        Assert.Empty(await c.ListAsync(Dir, default));
    }

    [Fact]
    public async Task Without_a_bucket_the_root_lists_the_buckets()
    {
        await using var c = await ConnectAsync(NewSite(bucket: false));
        Assert.Contains(await c.ListAsync("/", default), e => e.IsDirectory && e.Name == BucketName);
        await c.UploadAsync(LocalFile(5, out _), "/" + BucketName + Dir + "/f", null, default);
        Assert.Equal(new[] { "f" }, (await c.ListAsync("/" + BucketName + Dir, default)).Select(e => e.Name));
        // Deleting a bucket through the folder call is refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => c.DeleteDirectoryAsync("/" + BucketName, default));
    }

    [Fact]
    public async Task A_wrong_key_is_refused_at_connect()
    {
        using var signed = Signed();
        // Swaps the eleventh character between A and B, so the key has the right length but is
        // wrong.
        await using var c = RemoteClientFactory.Create(NewSite(), Secret[..10] + (Secret[10] == 'A' ? 'B' : 'A') + Secret[11..]);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => c.ConnectAsync(default));
        // The failed connect leaves the client not connected.
        Assert.False(c.IsConnected);
    }
}
