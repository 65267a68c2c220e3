using System.Security.Cryptography;
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>AzureBlobRemoteClient against azurite, which checks every SharedKey and SAS signature.</summary>
public sealed class AzureBlobTests(AzuriteServer server) : ObjectStoreTests, IClassFixture<AzuriteServer>
{
    // No S3PathStyle: an IP host is addressed path-style on its own, as the azure:// URL needs.
    protected override Site NewSite(bool bucket = true) => new()
    {
        Protocol = Protocol.AzureBlob, Host = "127.0.0.1", Port = server.Port, UseTls = false,
        Username = AzuriteServer.Account, AzureContainer = bucket ? AzuriteServer.Container : "",
    };
    protected override string Secret => AzuriteServer.Key;
    protected override string BucketName => AzuriteServer.Container;
    protected override string PartCommand => "comp=blocklist";

    /// <summary>An account SAS (version 2019-02-02) signed with the account key.</summary>
    private static string Sas(string permissions, byte[]? key = null)
    {
        const string se = "2099-01-01T00:00:00Z", sv = "2019-02-02";
        string sts = $"{AzuriteServer.Account}\n{permissions}\nb\nsco\n\n{se}\n\nhttps,http\n{sv}\n";
        var sig = HMACSHA256.HashData(key ?? Convert.FromBase64String(AzuriteServer.Key), Encoding.UTF8.GetBytes(sts));
        return $"sv={sv}&ss=b&srt=sco&sp={permissions}&se={se}&spr=https,http&sig={Uri.EscapeDataString(Convert.ToBase64String(sig))}";
    }

    [Fact]
    public async Task A_SAS_token_stands_for_the_key()
    {
        await using (var c = await ConnectAsync(secret: Sas("rwdlac")))
        {
            await c.UploadAsync(LocalFile(10, out _), Dir + "/f", null, default);
            await c.RenameAsync(Dir + "/f", Dir + "/g", default);
            Assert.Equal(new[] { "g" }, (await c.ListAsync(Dir, default)).Select(e => e.Name));
        }
        await using var bad = RemoteClientFactory.Create(NewSite(), Sas("rwdlac", new byte[32]));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => bad.ConnectAsync(default));
    }
}
