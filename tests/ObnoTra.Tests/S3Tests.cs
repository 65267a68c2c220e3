using ObnoTra.Models;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>S3RemoteClient against moto_server.</summary>
public sealed class S3Tests(S3Server server) : ObjectStoreTests, IClassFixture<S3Server>
{
    protected override Site NewSite(bool bucket = true) => new()
    {
        Protocol = Protocol.S3, Host = "127.0.0.1", Port = server.Port, UseTls = false, Username = server.AccessKey,
        S3PathStyle = true, S3Bucket = bucket ? S3Server.Bucket : "", S3Region = "eu-central-1",
    };
    protected override string Secret => server.SecretKey;
    protected override string BucketName => S3Server.Bucket;
    protected override string PartCommand => "partNumber=2";
    protected override IDisposable? Signed() => server.Signed();
}
