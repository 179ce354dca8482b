/*
 * Sends every request to the NClip HTTP API through one request builder and three senders.
 * BuildRequest resolves a path against the base URI, adds a bearer token when the supplier yields
 * one, and can attach a JSON body; endpoint methods that upload bytes replace that content
 * afterwards. The senders turn any non-2xx status into an ApiException carrying the status code
 * and the response text. They differ only in whether they return nothing, a deserialized JSON
 * value or raw bytes. CreateChunkedItemAsync chains the start, status, chunk and complete
 * endpoints into one upload that can resume.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using NClip.Client.Core.Models;
using System.Security.Cryptography;

namespace NClip.Client.Core.Services;

/// <summary>
/// Wraps all calls to the NClip server's HTTP API. Attaches an
/// <c>Authorization: Bearer</c> header when the token supplier returns a
/// token. Methods throw <see cref="ApiException"/> on non-2xx responses;
/// this class does not itself trigger a refresh — that is the caller's job.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Supplied by the caller and never disposed by this class, so one HttpClient can be shared
    /// across instances.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Every endpoint path starts with "/", so any path inside this base URI is dropped when the
    /// two are combined.
    /// </summary>
    private readonly Uri _baseUri;
    /// <summary>
    /// Invoked once per request rather than cached, so a token the caller refreshes is used on the
    /// very next call.
    /// </summary>
    private readonly Func<string?> _tokenSupplier;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, the default chunk length in CreateChunkedItemAsync.
    /// </summary>
    public const int DefaultUploadChunkSize = 10 * 1024 * 1024;

    /// <summary>
    /// Stores the three dependencies as given; none is checked for null here.
    /// </summary>
    public ApiClient(HttpClient http, Uri baseUri, Func<string?> tokenSupplier)
    {
        _http = http;
        _baseUri = baseUri;
        _tokenSupplier = tokenSupplier;
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, new Uri(_baseUri, path));
        // A null or empty token leaves the Authorization header off, so the request goes out
        // unauthenticated.
        var tok = _tokenSupplier();
        if (!string.IsNullOrEmpty(tok))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
        // JSON body with default JsonContent settings; binary endpoints overwrite req.Content
        // after this returns.
        if (body != null)
            req.Content = JsonContent.Create(body);
        return req;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        // The using disposes the response when the method exits, so the content must be fully read
        // before returning.
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The error body is read as text so the server's explanation travels with the
            // exception; the message looks like "HTTP 404 GET /api/v1/devices".
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw new ApiException((int)resp.StatusCode,
                $"HTTP {(int)resp.StatusCode} {req.Method} {req.RequestUri?.PathAndQuery}",
                text);
        }
        // A success body of literal JSON null deserializes to null and is turned into an error
        // below.
        var result = await resp.Content.ReadFromJsonAsync<T>(ct);
        if (result is null)
            throw new ApiException(0, "empty response body");
        return result;
    }

    /// <summary>
    /// Same error handling as the generic overload, but any success body is ignored.
    /// </summary>
    private async Task SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw new ApiException((int)resp.StatusCode,
                $"HTTP {(int)resp.StatusCode} {req.Method} {req.RequestUri?.PathAndQuery}",
                text);
        }
    }

    private async Task<byte[]> SendBytesAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw new ApiException((int)resp.StatusCode,
                $"HTTP {(int)resp.StatusCode} {req.Method} {req.RequestUri?.PathAndQuery}",
                text);
        }
        // The bytes are returned unparsed; for item and index downloads this is still the
        // encrypted package.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>GET /api/v1/auth/me — validates the current token.</summary>
    public Task<UserInfo> GetMeAsync(CancellationToken ct = default)
        => SendAsync<UserInfo>(BuildRequest(HttpMethod.Get, "/api/v1/auth/me"), ct);

    /// <summary>GET /api/v1/plans — public plan catalog metadata.</summary>
    public Task<PlanListResponse> GetPlansAsync(CancellationToken ct = default)
        => SendAsync<PlanListResponse>(BuildRequest(HttpMethod.Get, "/api/v1/plans"), ct);

    /// <summary>GET /api/v1/auth/e2e-password — fetch the salt + verifier record.</summary>
    public Task<E2EPasswordInfo> GetE2EPasswordAsync(CancellationToken ct = default)
        => SendAsync<E2EPasswordInfo>(BuildRequest(HttpMethod.Get, "/api/v1/auth/e2e-password"), ct);

    /// <summary>
    /// POST /api/v1/auth/e2e-password — store the client-supplied salt and
    /// verifier.
    /// </summary>
    public Task SetE2EPasswordAsync(byte[] salt, byte[] verifier, CancellationToken ct = default)
    {
        // Salt and verifier travel as Base64 strings inside the JSON body.
        var body = new E2ESetRequest(
            Convert.ToBase64String(salt),
            Convert.ToBase64String(verifier));
        return SendAsync(BuildRequest(HttpMethod.Post, "/api/v1/auth/e2e-password", body), ct);
    }

    /// <summary>
    /// POST /api/v1/clipboard/items/binary — upload an already-encrypted blob
    /// with its metadata. <paramref name="encryptedBlob"/> must be in the
    /// wire format produced by <see cref="CryptoManager.Encrypt"/>.
    /// </summary>
    public Task<ClipboardCreateResponse> CreateBinaryItemAsync(
        string name,
        byte[] encryptedBlob,
        string? machineId,
        string? hostName,
        string contentType,
        long originalSize,
        CancellationToken ct = default)
    {
        // Every string value is escaped with EscapeDataString, so a name such as "a&b=c" cannot
        // break the query; originalSize is a number and is appended as is.
        var qs = new StringBuilder("/api/v1/clipboard/items/binary?");
        qs.Append("name=").Append(Uri.EscapeDataString(name));
        qs.Append("&content_type=").Append(Uri.EscapeDataString(contentType));
        qs.Append("&original_size=").Append(originalSize);
        // Optional parameters are left out entirely when null or empty.
        if (!string.IsNullOrEmpty(machineId))
            qs.Append("&machine_id=").Append(Uri.EscapeDataString(machineId));
        if (!string.IsNullOrEmpty(hostName))
            qs.Append("&host_name=").Append(Uri.EscapeDataString(hostName));

        var req = BuildRequest(HttpMethod.Post, qs.ToString());
        // The body is the encrypted bytes, sent as application/octet-stream instead of JSON.
        req.Content = new ByteArrayContent(encryptedBlob);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync<ClipboardCreateResponse>(req, ct);
    }

    /// <summary>
    /// POST /api/v1/clipboard/uploads — upload large encrypted packages in
    /// chunks. Use <see cref="CreateChunkedItemAsync"/> for the convenience
    /// API that also supports resumed uploads.
    /// </summary>
    public Task<UploadSessionResponse> StartUploadAsync(
        string uploadId,
        string name,
        long totalSize,
        long? originalSize,
        string contentType,
        string? machineId,
        string? hostName,
        bool isIndex = false,
        CancellationToken ct = default)
    {
        // All session parameters, including the isIndex flag, go in the JSON body;
        // CreateChunkedItemAsync always passes false.
        var body = new UploadStartRequest(
            uploadId,
            name,
            totalSize,
            originalSize,
            contentType,
            machineId,
            hostName,
            isIndex);
        return SendAsync<UploadSessionResponse>(
            BuildRequest(HttpMethod.Post, "/api/v1/clipboard/uploads", body), ct);
    }

    /// <summary>GET /api/v1/clipboard/uploads/{upload_id} — resume status.</summary>
    public Task<UploadSessionResponse> GetUploadStatusAsync(
        string uploadId,
        CancellationToken ct = default)
        => SendAsync<UploadSessionResponse>(
            BuildRequest(HttpMethod.Get, "/api/v1/clipboard/uploads/" + Uri.EscapeDataString(uploadId)), ct);

    /// <summary>PUT /api/v1/clipboard/uploads/{upload_id}/chunks?offset=N.</summary>
    public Task<UploadChunkResponse> UploadChunkAsync(
        string uploadId,
        long offset,
        byte[] buffer,
        int bufferOffset,
        int count,
        CancellationToken ct = default)
    {
        // offset is the absolute position in the whole blob where this chunk belongs, not its
        // position within the buffer.
        var req = BuildRequest(HttpMethod.Put,
            $"/api/v1/clipboard/uploads/{Uri.EscapeDataString(uploadId)}/chunks?offset={offset}");
        // Only count bytes starting at bufferOffset are sent; with buffer length 25 MiB,
        // bufferOffset 20 MiB and count 5 MiB, the last 5 MiB go out.
        req.Content = new ByteArrayContent(buffer, bufferOffset, count);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync<UploadChunkResponse>(req, ct);
    }

    /// <summary>POST /api/v1/clipboard/uploads/{upload_id}/complete.</summary>
    public Task<ClipboardCreateResponse> CompleteUploadAsync(
        string uploadId,
        string sha256,
        CancellationToken ct = default)
    {
        // CreateChunkedItemAsync passes the lowercase hex SHA-256 of the whole encrypted blob.
        var body = new UploadCompleteRequest(sha256);
        return SendAsync<ClipboardCreateResponse>(
            BuildRequest(HttpMethod.Post,
                "/api/v1/clipboard/uploads/" + Uri.EscapeDataString(uploadId) + "/complete", body), ct);
    }

    /// <summary>
    /// Upload an encrypted package as a chunked upload session and return the
    /// completed clipboard item. Existing sessions are resumed via the upload
    /// status endpoint.
    /// </summary>
    public async Task<ClipboardCreateResponse> CreateChunkedItemAsync(
        string name,
        byte[] encryptedBlob,
        string? machineId,
        string? hostName,
        string contentType,
        long originalSize,
        string? uploadId = null,
        int chunkSize = DefaultUploadChunkSize,
        CancellationToken ct = default)
    {
        // A zero or negative chunk size would never move the offset forward, so it is rejected
        // before any request.
        if (chunkSize <= 0) throw new ArgumentOutOfRangeException(nameof(chunkSize));
        // "N" gives 32 hex digits with no hyphens; passing a known upload id instead lets an
        // earlier session be continued.
        uploadId ??= Guid.NewGuid().ToString("N");

        // totalSize is the encrypted length, which the chunk loop below must reach; originalSize
        // is only passed through.
        var session = await StartUploadAsync(
            uploadId, name, encryptedBlob.Length, originalSize, contentType,
            machineId, hostName, false, ct);
        // The id returned by the server is used for every later call in place of the requested
        // one.
        uploadId = session.UploadId;
        // A session the server already reports as complete gets no chunk or complete calls, and
        // the result is built locally from the session data.
        if (string.Equals(session.Status, "complete", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(session.FileUuid))
                throw new ApiException(0, "completed upload session did not include file_uuid");
            // The session response carries no hash, so it is computed here; the type is fixed to
            // "binary".
            var completedSha = Convert.ToHexString(SHA256.HashData(encryptedBlob)).ToLowerInvariant();
            return new ClipboardCreateResponse(
                session.FileUuid,
                session.Name,
                session.TotalSize,
                completedSha,
                "binary",
                session.ContentType,
                session.OriginalSize);
        }

        // Starts at the server's ReceivedSize, so bytes already stored by an earlier attempt are
        // not sent again.
        var offset = session.ReceivedSize;
        while (offset < encryptedBlob.Length)
        {
            // Example with a 25 MiB blob and 10 MiB chunks from offset 0: counts are 10, 10 and 5
            // MiB at offsets 0, 10 and 20 MiB. The count fits in int because it never exceeds
            // chunkSize.
            var count = (int)Math.Min(chunkSize, encryptedBlob.Length - offset);
            try
            {
                var chunk = await UploadChunkAsync(
                    uploadId, offset, encryptedBlob, (int)offset, count, ct);
                // The next offset comes from the server's ReceivedSize, not offset + count, so the
                // server's view decides what is sent next.
                offset = chunk.ReceivedSize;
            }
            catch (ApiException ex) when (ex.StatusCode == 409)
            {
                // On a 409 the upload does not fail: it re-reads the session and continues from
                // the reported ReceivedSize. Any other ApiException propagates out of the method.
                var status = await GetUploadStatusAsync(uploadId, ct);
                offset = status.ReceivedSize;
            }
        }

        // Hash of the entire encrypted blob as lowercase hex, the same value as in the
        // already-complete branch.
        var sha256 = Convert.ToHexString(SHA256.HashData(encryptedBlob)).ToLowerInvariant();
        return await CompleteUploadAsync(uploadId, sha256, ct);
    }


    /// <summary>GET /api/v1/clipboard/items?limit=N[&amp;machine_id=X].</summary>
    public Task<ClipboardListResponse> ListItemsAsync(
        int limit = 10,
        string? machineId = null,
        CancellationToken ct = default)
    {
        // limit is sent unchecked; machine_id is added only when it is non-empty.
        var qs = $"?limit={limit}";
        if (!string.IsNullOrEmpty(machineId))
            qs += $"&machine_id={Uri.EscapeDataString(machineId)}";
        return SendAsync<ClipboardListResponse>(
            BuildRequest(HttpMethod.Get, "/api/v1/clipboard/items" + qs), ct);
    }

    /// <summary>
    /// GET /api/v1/clipboard/items/{file_uuid}/binary — raw encrypted blob from
    /// the list metadata's <see cref="ClipboardItemMeta.FileUuid"/>.
    /// </summary>
    public Task<byte[]> GetItemBytesAsync(ClipboardItemMeta meta, CancellationToken ct = default)
        => GetItemBytesAsync(meta.FileUuid, ct);

    /// <summary>GET /api/v1/clipboard/items/{file_uuid}/binary — raw encrypted blob.</summary>
    public Task<byte[]> GetItemBytesAsync(string fileUuid, CancellationToken ct = default)
        => SendBytesAsync(
            BuildRequest(HttpMethod.Get, "/api/v1/clipboard/items/" + Uri.EscapeDataString(fileUuid) + "/binary"), ct);

    /// <summary>DELETE /api/v1/clipboard/items/{file_uuid}.</summary>
    public Task DeleteItemAsync(string fileUuid, CancellationToken ct = default)
        => SendAsync(
            BuildRequest(HttpMethod.Delete, "/api/v1/clipboard/items/" + Uri.EscapeDataString(fileUuid)), ct);

    /// <summary>
    /// POST /api/v1/clipboard/check — cheap polling endpoint. Pass
    /// <paramref name="machineId"/> to ignore items uploaded by this device.
    /// </summary>
    public Task<CheckResponse> CheckAsync(string since, string? machineId = null,
        CancellationToken ct = default)
    {
        // since and the optional machine id are sent in a JSON body, not the query.
        var body = new CheckRequest(since, machineId);
        return SendAsync<CheckResponse>(
            BuildRequest(HttpMethod.Post, "/api/v1/clipboard/check", body), ct);
    }

    /// <summary>POST /api/v1/devices — register this machine.</summary>
    public Task<Device> RegisterDeviceAsync(string machineId, string? hostName,
        CancellationToken ct = default)
    {
        var body = new DeviceRegisterRequest(machineId, hostName);
        return SendAsync<Device>(BuildRequest(HttpMethod.Post, "/api/v1/devices", body), ct);
    }

    /// <summary>GET /api/v1/devices — list registered devices.</summary>
    public Task<DeviceListResponse> ListDevicesAsync(CancellationToken ct = default)
        => SendAsync<DeviceListResponse>(
            BuildRequest(HttpMethod.Get, "/api/v1/devices"), ct);

    /// <summary>
    /// POST /api/v1/clipboard/indexes — upload an already-encrypted device
    /// file index blob produced by <see cref="ClipboardPackageService.Pack"/>.
    /// </summary>
    public Task<ClipboardCreateResponse> CreateIndexAsync(
        string name,
        byte[] encryptedIndex,
        string machineId,
        string? hostName,
        CancellationToken ct = default)
    {
        // machine_id is always appended here, unlike the other upload endpoints; host_name is
        // optional.
        var qs = "/api/v1/clipboard/indexes?name=" + Uri.EscapeDataString(name)
               + "&machine_id=" + Uri.EscapeDataString(machineId);
        if (!string.IsNullOrEmpty(hostName))
            qs += "&host_name=" + Uri.EscapeDataString(hostName);

        var req = BuildRequest(HttpMethod.Post, qs);
        req.Content = new ByteArrayContent(encryptedIndex);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SendAsync<ClipboardCreateResponse>(req, ct);
    }

    /// <summary>GET /api/v1/clipboard/indexes/latest — list index metadata.</summary>
    public Task<ClipboardIndexLatestResponse> GetLatestIndexAsync(
        string? machineId = null,
        CancellationToken ct = default)
    {
        // The query starts with "?" because machine_id is the only parameter.
        var qs = "/api/v1/clipboard/indexes/latest";
        if (!string.IsNullOrEmpty(machineId))
            qs += "?machine_id=" + Uri.EscapeDataString(machineId);
        return SendAsync<ClipboardIndexLatestResponse>(BuildRequest(HttpMethod.Get, qs), ct);
    }

    /// <summary>GET raw encrypted file index bytes by server-generated file_uuid.</summary>
    public Task<byte[]> GetIndexBytesAsync(string fileUuid, CancellationToken ct = default)
        => SendBytesAsync(
            BuildRequest(HttpMethod.Get, "/api/v1/clipboard/indexes/" + Uri.EscapeDataString(fileUuid) + "/binary"), ct);

    /// <summary>
    /// POST /api/v1/shares — upload a ZIP archive and receive a public
    /// share URL. The body is sent as the raw bytes of a ZIP file.
    /// </summary>
    public Task<PublicShareResponse> CreatePublicShareAsync(
        string name,
        byte[] zipBytes,
        int hours,
        string? sourceFileUuid,
        string? machineId,
        string? hostName,
        CancellationToken ct = default)
    {
        var qs = new StringBuilder("/api/v1/shares?");
        qs.Append("name=").Append(Uri.EscapeDataString(name));
        // hours is appended as a plain integer; the optional values follow only when they are
        // non-empty.
        qs.Append("&hours=").Append(hours);
        if (!string.IsNullOrEmpty(sourceFileUuid))
            qs.Append("&source_file_uuid=").Append(Uri.EscapeDataString(sourceFileUuid));
        if (!string.IsNullOrEmpty(machineId))
            qs.Append("&machine_id=").Append(Uri.EscapeDataString(machineId));
        if (!string.IsNullOrEmpty(hostName))
            qs.Append("&host_name=").Append(Uri.EscapeDataString(hostName));

        var req = BuildRequest(HttpMethod.Post, qs.ToString());
        req.Content = new ByteArrayContent(zipBytes);
        // Sent as application/zip, unlike the octet-stream used for encrypted uploads.
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        return SendAsync<PublicShareResponse>(req, ct);
    }
}
