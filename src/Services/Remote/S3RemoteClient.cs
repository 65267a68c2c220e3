using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Amazon S3 and compatible stores (MinIO, R2, B2, Wasabi…), signed with AWS Signature V4
/// (S3Signer). Username = access key, password = secret key; S3Region signs the requests.
/// S3PathStyle addresses host/bucket/key; otherwise bucket.host/key (virtual-hosted style).
/// ETags of single-PUT objects are the content's MD5 and serve as checksum.
/// </summary>
public sealed class S3RemoteClient : ObjectStoreClient
{
    private readonly string _region;

    public S3RemoteClient(Site site, string password) : base(site, password, site.S3Bucket)
    {
        _region = string.IsNullOrWhiteSpace(site.S3Region) ? "us-east-1" : site.S3Region.Trim();
    }

    protected override string Service => "S3";

    protected override Uri Url(string bucket, string key, string query)
    {
        string q = query.Length > 0 ? "?" + query : "";
        if (bucket.Length == 0) return new Uri(Origin() + "/" + q);
        return _site.S3PathStyle
            ? new Uri(Origin() + "/" + Uri.EscapeDataString(bucket) + "/" + EncodeKey(key) + q)
            : new Uri(Origin(bucket + ".") + "/" + EncodeKey(key) + q);
    }

    protected override void Sign(HttpRequestMessage req) =>
        new S3Signer(_site.Username, _secret.Reveal(), _region).Sign(req,
            req.Content is null || req.Content.Headers.ContentLength == 0 ? S3Signer.EmptyPayloadHash : S3Signer.UnsignedPayload);

    protected override void SetRange(HttpRequestMessage req, long offset) => req.Headers.Range = new RangeHeaderValue(offset, null);

    protected override async Task<List<string>> ListBucketsAsync(CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, "", "", "", ct).ConfigureAwait(false);
        var root = await XmlAsync(resp, "ListBuckets", ct).ConfigureAwait(false);
        return Kids(root, "Buckets").SelectMany(b => Kids(b, "Bucket")).Select(b => Val(b, "Name") ?? "").ToList();
    }

    protected override async Task<(List<ObjectItem> Items, string? Next)> ListPageAsync(string bucket, string? prefix,
        bool delimited, string? marker, int max, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, bucket, "", Query(("list-type", "2"), ("prefix", prefix),
            ("delimiter", delimited ? "/" : null), ("continuation-token", marker), ("max-keys", max.ToString())), ct).ConfigureAwait(false);
        var root = await XmlAsync(resp, "ListObjectsV2", ct).ConfigureAwait(false);
        var items = Kids(root, "CommonPrefixes").Select(p => new ObjectItem(Val(p, "Prefix") ?? "", true, 0, null))
            .Concat(Kids(root, "Contents").Select(c => new ObjectItem(Val(c, "Key") ?? "", false,
                long.TryParse(Val(c, "Size"), out var s) ? s : 0, Date(Val(c, "LastModified")))))
            .ToList();
        return (items, Val(root, "IsTruncated") == "true" ? Val(root, "NextContinuationToken") : null);
    }

    protected override async Task<ObjectHead?> HeadAsync(string bucket, string key, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Head, bucket, key, "", ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "HEAD", ct).ConfigureAwait(false);
        // A multipart or KMS-encrypted object's ETag is not an MD5 ("…-3" or another length).
        string etag = resp.Headers.ETag?.Tag.Trim('"') ?? "";
        return new ObjectHead(resp.Content.Headers.ContentLength ?? -1,
            etag.Length == 32 && etag.All(Uri.IsHexDigit) ? etag.ToLowerInvariant() : null);
    }

    protected override Task PutAsync(string bucket, string key, Func<HttpContent> body, CancellationToken ct) =>
        SendOkAsync(HttpMethod.Put, bucket, key, "", "PUT", ct, body: body);

    protected override async Task<string> BeginPartsAsync(string bucket, string key, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, bucket, key, Query(("uploads", "")), ct).ConfigureAwait(false);
        var root = await XmlAsync(resp, "CreateMultipartUpload", ct).ConfigureAwait(false);
        return Val(root, "UploadId") ?? throw new IOException("S3 CreateMultipartUpload: UploadId?");
    }

    protected override async Task<string> PutPartAsync(string bucket, string key, string upload, int number,
        Func<HttpContent> body, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Put, bucket, key,
            Query(("partNumber", number.ToString()), ("uploadId", upload)), ct, body: body).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "UploadPart", ct).ConfigureAwait(false);
        return resp.Headers.ETag?.Tag ?? throw new IOException("S3 UploadPart: ETag?");
    }

    protected override async Task CompletePartsAsync(string bucket, string key, string upload, IReadOnlyList<string> parts, CancellationToken ct)
    {
        var xml = new StringBuilder("<CompleteMultipartUpload>");
        for (int i = 0; i < parts.Count; i++)
            xml.Append($"<Part><PartNumber>{i + 1}</PartNumber><ETag>{SecurityElement.Escape(parts[i])}</ETag></Part>");
        xml.Append("</CompleteMultipartUpload>");
        using var resp = await SendAsync(HttpMethod.Post, bucket, key, Query(("uploadId", upload)), ct,
            body: () => new StringContent(xml.ToString(), Encoding.UTF8, "application/xml")).ConfigureAwait(false);
        await XmlAsync(resp, "CompleteMultipartUpload", ct).ConfigureAwait(false);
    }

    protected override Task AbortPartsAsync(string bucket, string key, string upload) =>
        SendOkAsync(HttpMethod.Delete, bucket, key, Query(("uploadId", upload)), "AbortMultipartUpload", CancellationToken.None);

    protected override async Task CopyAsync(string fromBucket, string fromKey, string toBucket, string toKey, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Put, toBucket, toKey, "", ct, req =>
            req.Headers.TryAddWithoutValidation("x-amz-copy-source", "/" + Uri.EscapeDataString(fromBucket) + "/" + EncodeKey(fromKey))).ConfigureAwait(false);
        await XmlAsync(resp, "CopyObject", ct).ConfigureAwait(false);
    }

    protected override Task DeleteAsync(string bucket, string key, CancellationToken ct) =>
        SendOkAsync(HttpMethod.Delete, bucket, key, "", "DELETE", ct);
}
