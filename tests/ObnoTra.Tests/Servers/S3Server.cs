using System.Xml.Linq;

namespace ObnoTra.Tests.Servers;

/// <summary>
/// moto_server on 127.0.0.1 with an IAM user (S3 policy, access key) and a bucket. Signatures are
/// checked only inside <see cref="Signed"/>: moto's server decodes the query before it checks,
/// so it refuses a correct signature over a query holding "%2F" (every delimited listing).
/// </summary>
public sealed class S3Server : IDisposable
{
    public const string Bucket = "obnotra-test";
    public string AccessKey { get; }
    public string SecretKey { get; }
    public int Port => _server.Port;
    private readonly ServerProcess _server;

    public S3Server()
    {
        var port = ServerProcess.FreePort();
        _server = ServerProcess.Start("moto_server", ["-H", "127.0.0.1", "-p", port.ToString()], port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        // moto routes by the service named in the credential scope; the signature is not checked yet.
        HttpResponseMessage Call(HttpMethod m, string path, string service, HttpContent? body)
        {
            var req = new HttpRequestMessage(m, path) { Content = body };
            req.Headers.TryAddWithoutValidation("Authorization",
                $"AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20250101/us-east-1/{service}/aws4_request, SignedHeaders=host, Signature=0");
            var resp = http.Send(req);
            resp.EnsureSuccessStatusCode();
            return resp;
        }
        HttpResponseMessage Iam(params (string, string)[] form) => Call(HttpMethod.Post, "", "iam",
            new FormUrlEncodedContent([.. form.Select(p => new KeyValuePair<string, string>(p.Item1, p.Item2)), new("Version", "2010-05-08")]));
        Iam(("Action", "CreateUser"), ("UserName", "obnotra"));
        Iam(("Action", "PutUserPolicy"), ("UserName", "obnotra"), ("PolicyName", "s3"),
            ("PolicyDocument", """{"Version":"2012-10-17","Statement":[{"Effect":"Allow","Action":"s3:*","Resource":"*"}]}"""));
        var key = XDocument.Load(Iam(("Action", "CreateAccessKey"), ("UserName", "obnotra")).Content.ReadAsStream());
        AccessKey = key.Descendants().First(e => e.Name.LocalName == "AccessKeyId").Value;
        SecretKey = key.Descendants().First(e => e.Name.LocalName == "SecretAccessKey").Value;
        Call(HttpMethod.Put, Bucket, "s3", null);
    }

    /// <summary>Every call checks its SigV4 signature until the scope ends.</summary>
    public IDisposable Signed()
    {
        Auth("0");
        return new Scope(() => Auth("inf"));
    }

    private void Auth(string count)
    {
        using var http = new HttpClient();
        http.PostAsync($"http://127.0.0.1:{Port}/moto-api/reset-auth", new StringContent(count)).Result.EnsureSuccessStatusCode();
    }

    private sealed class Scope(Action end) : IDisposable { public void Dispose() => end(); }

    public void Dispose() => _server.Dispose();
}
