using System.Globalization;
using System.Net;
using System.Text;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Azure Blob Storage (block blobs). Username = storage account; password = the account key
/// (SharedKey signing) or a SAS token ("sv=…&amp;sig=…", which then rides on every address).
/// Host is [account].blob.core.windows.net; S3PathStyle puts the account in the path instead
/// (host/account/container/blob), as the emulator needs. The service stores the MD5 of a blob
/// sent by one Put Blob, which serves as checksum.
/// </summary>
public sealed class AzureBlobRemoteClient : ObjectStoreClient
{
    private const string ApiVersion = "2021-08-06";

    private readonly bool _pathStyle, _sas;

    public AzureBlobRemoteClient(Site site, string password) : base(site, password, site.AzureContainer)
    {
        // An IP address cannot name the account, so such a host (an emulator, a private endpoint)
        // is addressed path-style even when the URL form had no way to say so.
        _pathStyle = site.S3PathStyle || IPAddress.TryParse(site.Host.Trim(), out _);
        _sas = (password ?? "").Contains("sig=", StringComparison.Ordinal);
    }

    protected override string Service => "Azure";

    protected override Uri Url(string container, string key, string query)
    {
        string path = (_pathStyle ? "/" + Uri.EscapeDataString(_site.Username) : "")
            + (container.Length == 0 ? "" : "/" + Uri.EscapeDataString(container) + (key.Length == 0 ? "" : "/" + EncodeKey(key)));
        if (_sas)
        {
            string sas = _secret.Reveal().Trim().TrimStart('?');
            query = query.Length == 0 ? sas : query + "&" + sas;
        }
        return new Uri(Origin() + (path.Length == 0 ? "/" : path) + (query.Length > 0 ? "?" + query : ""));
    }

    protected override void Sign(HttpRequestMessage req)
    {
        req.Headers.TryAddWithoutValidation("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture));
        req.Headers.TryAddWithoutValidation("x-ms-version", ApiVersion);
        // With a SAS token the address itself is the authorization.
        if (!_sas) AzureSharedKey.Sign(req, _site.Username, _secret.Reveal());
    }

    protected override void SetRange(HttpRequestMessage req, long offset) =>
        req.Headers.TryAddWithoutValidation("x-ms-range", $"bytes={offset}-");

    private static string? NextMarker(System.Xml.Linq.XElement root) => Val(root, "NextMarker") is { Length: > 0 } m ? m : null;

    protected override async Task<List<string>> ListBucketsAsync(CancellationToken ct)
    {
        var names = new List<string>();
        string? marker = null;
        do
        {
            using var resp = await SendAsync(HttpMethod.Get, "", "", Query(("comp", "list"), ("marker", marker)), ct).ConfigureAwait(false);
            var root = await XmlAsync(resp, "List Containers", ct).ConfigureAwait(false);
            names.AddRange(Kids(root, "Containers").SelectMany(c => Kids(c, "Container")).Select(c => Val(c, "Name") ?? ""));
            RemotePath.CheckListSize(names.Count);
            marker = NextMarker(root);
        } while (marker != null);
        return names;
    }

    protected override async Task<(List<ObjectItem> Items, string? Next)> ListPageAsync(string container, string? prefix,
        bool delimited, string? marker, int max, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, container, "", Query(("restype", "container"), ("comp", "list"),
            ("prefix", prefix), ("delimiter", delimited ? "/" : null), ("marker", marker), ("maxresults", max.ToString())), ct).ConfigureAwait(false);
        var root = await XmlAsync(resp, "List Blobs", ct).ConfigureAwait(false);
        var blobs = Kids(root, "Blobs").ToList();
        var items = blobs.SelectMany(b => Kids(b, "BlobPrefix")).Select(p => new ObjectItem(Val(p, "Name") ?? "", true, 0, null))
            .Concat(blobs.SelectMany(b => Kids(b, "Blob")).Select(b =>
            {
                var props = Kids(b, "Properties").FirstOrDefault();
                return new ObjectItem(Val(b, "Name") ?? "", false,
                    long.TryParse(props == null ? null : Val(props, "Content-Length"), out var s) ? s : 0,
                    Date(props == null ? null : Val(props, "Last-Modified")));
            }))
            .ToList();
        return (items, NextMarker(root));
    }

    protected override async Task<ObjectHead?> HeadAsync(string container, string key, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Head, container, key, "", ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "Get Blob Properties", ct).ConfigureAwait(false);
        // Put Block List stores no Content-MD5, so a blob sent in blocks has no checksum.
        var md5 = resp.Content.Headers.ContentMD5;
        return new ObjectHead(resp.Content.Headers.ContentLength ?? -1,
            md5 is { Length: 16 } ? Convert.ToHexString(md5).ToLowerInvariant() : null);
    }

    protected override Task PutAsync(string container, string key, Func<HttpContent> body, CancellationToken ct) =>
        SendOkAsync(HttpMethod.Put, container, key, "", "Put Blob", ct,
            req => req.Headers.TryAddWithoutValidation("x-ms-blob-type", "BlockBlob"), body);

    /// <summary>Blocks need no session: uncommitted ones are dropped by the service on their own.</summary>
    protected override Task<string> BeginPartsAsync(string container, string key, CancellationToken ct) => Task.FromResult("");

    protected override async Task<string> PutPartAsync(string container, string key, string upload, int number,
        Func<HttpContent> body, CancellationToken ct)
    {
        // Block ids must all have the same length.
        string id = Convert.ToBase64String(Encoding.ASCII.GetBytes(number.ToString("D6", CultureInfo.InvariantCulture)));
        await SendOkAsync(HttpMethod.Put, container, key, Query(("comp", "block"), ("blockid", id)), "Put Block", ct, body: body).ConfigureAwait(false);
        return id;
    }

    protected override Task CompletePartsAsync(string container, string key, string upload, IReadOnlyList<string> parts, CancellationToken ct)
    {
        string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>"
            + string.Concat(parts.Select(id => "<Latest>" + id + "</Latest>")) + "</BlockList>";
        return SendOkAsync(HttpMethod.Put, container, key, Query(("comp", "blocklist")), "Put Block List", ct,
            body: () => new StringContent(xml, Encoding.UTF8, "application/xml"));
    }

    protected override Task AbortPartsAsync(string container, string key, string upload) => Task.CompletedTask;

    protected override async Task CopyAsync(string fromContainer, string fromKey, string toContainer, string toKey, CancellationToken ct)
    {
        string status;
        using (var resp = await SendAsync(HttpMethod.Put, toContainer, toKey, "", ct, req =>
                   req.Headers.TryAddWithoutValidation("x-ms-copy-source", Url(fromContainer, fromKey, "").AbsoluteUri)).ConfigureAwait(false))
        {
            if (!resp.IsSuccessStatusCode) throw await FailAsync(resp, "Copy Blob", ct).ConfigureAwait(false);
            status = CopyStatus(resp);
        }
        // A large copy runs on in the service; the source may only be deleted once it is done.
        while (status == "pending")
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            using var head = await SendAsync(HttpMethod.Head, toContainer, toKey, "", ct).ConfigureAwait(false);
            if (!head.IsSuccessStatusCode) throw await FailAsync(head, "Copy Blob", ct).ConfigureAwait(false);
            status = CopyStatus(head);
        }
        if (status != "success") throw new IOException("Azure Copy Blob: " + status);
    }

    private static string CopyStatus(HttpResponseMessage resp) =>
        resp.Headers.TryGetValues("x-ms-copy-status", out var v) ? v.First() : "";

    protected override Task DeleteAsync(string container, string key, CancellationToken ct) =>
        SendOkAsync(HttpMethod.Delete, container, key, "", "Delete Blob", ct);
}
