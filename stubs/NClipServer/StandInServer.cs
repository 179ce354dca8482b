// Stand-in for the NClip server: an in-memory replacement serving the endpoints that the
// client's ApiClient and OAuthService call, for local runs and tests. It is not the real server.
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using NClip.Client.Core.Models;

namespace NClipServer;

public static class StandInServer
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    private sealed record Item(string FileUuid, string Name, string ContentType, long? OriginalSize,
        string? MachineId, string CreatedAt, byte[] Data);

    private sealed record Share(string Name, byte[] Zip, DateTime ExpiresAt);

    private sealed class Upload(UploadStartRequest start)
    {
        public UploadStartRequest Start { get; } = start;
        public MemoryStream Data { get; } = new();
        public string? FileUuid { get; set; }

        public UploadSessionResponse Response() => new(Start.UploadId, FileUuid is null ? "pending" : "complete",
            FileUuid, Start.Name, Start.TotalSize, Start.ContentType, Start.OriginalSize, Data.Length);
    }

    /// <summary>Everything the server keeps; every handler works on it under its lock.</summary>
    private sealed class State
    {
        public readonly HashSet<string> Tokens = new();
        public E2EPasswordInfo E2EPassword = new(false, null, null);
        public readonly List<Item> Items = new();
        public readonly List<Item> Indexes = new();
        public readonly Dictionary<string, Upload> Uploads = new();
        public readonly Dictionary<string, Device> Devices = new();
        public readonly Dictionary<string, Share> Shares = new();
    }

    /// <summary>
    /// Builds the server from command-line style arguments: --urls, and --UploadLimitBytes for the
    /// largest total_size a chunked upload may announce (1 GiB by default).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var uploadLimit = app.Configuration.GetValue("UploadLimitBytes", 1L << 30);
        var s = new State();

        // Only the plan catalog, the sign-in page and public share links are open without a token.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            var header = ctx.Request.Headers.Authorization.ToString();
            bool signedIn;
            lock (s) signedIn = header.StartsWith("Bearer ") && s.Tokens.Contains(header["Bearer ".Length..]);
            if (!signedIn && path.StartsWith("/api/v1/") && path is not ("/api/v1/plans" or "/api/v1/auth/login"))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        // Signs the one local user in, as the real server's login page does after its own sign-in.
        app.MapGet("/api/v1/auth/login", (string redirect_uri) =>
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (s) s.Tokens.Add(token);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, "token", token));
        });
        app.MapGet("/api/v1/auth/me", () => new UserInfo("1", "user@localhost"));
        app.MapGet("/api/v1/plans", () => new PlanListResponse([new Plan("free", "Free")]));

        app.MapGet("/api/v1/auth/e2e-password", () => { lock (s) return s.E2EPassword; });
        app.MapPost("/api/v1/auth/e2e-password", (E2ESetRequest body) =>
        {
            lock (s) s.E2EPassword = new E2EPasswordInfo(true, body.SaltB64, body.VerifierB64);
            return Results.NoContent();
        });

        app.MapPost("/api/v1/clipboard/items/binary", async (HttpRequest req, string name, string content_type,
            long? original_size, string? machine_id) =>
        {
            var item = NewItem(name, content_type, original_size, machine_id, await ReadBody(req));
            lock (s) s.Items.Add(item);
            return Created(item);
        });
        // Newest first; with machine_id, like the check below, only other machines' items.
        app.MapGet("/api/v1/clipboard/items", (int? limit, string? machine_id) =>
        {
            lock (s)
                return new ClipboardListResponse(Enumerable.Reverse(s.Items)
                    .Where(i => machine_id is null || i.MachineId != machine_id)
                    .Take(limit ?? 10).Select(Meta).ToList());
        });
        app.MapGet("/api/v1/clipboard/items/{fileUuid}/binary", (string fileUuid) => Bytes(s, s.Items, fileUuid));
        app.MapDelete("/api/v1/clipboard/items/{fileUuid}", (string fileUuid) =>
        {
            lock (s)
                return s.Items.RemoveAll(i => i.FileUuid == fileUuid) > 0 ? Results.NoContent() : Results.NotFound();
        });
        app.MapPost("/api/v1/clipboard/check", (CheckRequest body) =>
        {
            lock (s)
                return new CheckResponse(s.Items.Any(i => string.CompareOrdinal(i.CreatedAt, body.Since) > 0
                    && (body.MachineId is null || i.MachineId != body.MachineId)));
        });

        // A known upload_id gets its session back, with how much was received, so a client resumes.
        app.MapPost("/api/v1/clipboard/uploads", (UploadStartRequest body) =>
        {
            lock (s)
            {
                if (s.Uploads.TryGetValue(body.UploadId, out var known)) return Results.Ok(known.Response());
                if (body.TotalSize > uploadLimit) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                var upload = s.Uploads[body.UploadId] = new Upload(body);
                return Results.Ok(upload.Response());
            }
        });
        app.MapGet("/api/v1/clipboard/uploads/{id}", (string id) =>
        {
            lock (s) return s.Uploads.TryGetValue(id, out var upload) ? Results.Ok(upload.Response()) : Results.NotFound();
        });
        app.MapPut("/api/v1/clipboard/uploads/{id}/chunks", async (HttpRequest req, string id, long offset) =>
        {
            var chunk = await ReadBody(req);
            lock (s)
            {
                if (!s.Uploads.TryGetValue(id, out var upload)) return Results.NotFound();
                if (offset != upload.Data.Length) return Results.Conflict();
                upload.Data.Write(chunk);
                return Results.Ok(new UploadChunkResponse(upload.Data.Length));
            }
        });
        app.MapPost("/api/v1/clipboard/uploads/{id}/complete", (string id, UploadCompleteRequest body) =>
        {
            lock (s)
            {
                if (!s.Uploads.TryGetValue(id, out var upload)) return Results.NotFound();
                var data = upload.Data.ToArray();
                if (Sha256(data) != body.Sha256.ToLowerInvariant()) return Results.BadRequest("sha256 mismatch");
                var start = upload.Start;
                var item = NewItem(start.Name, start.ContentType, start.OriginalSize, start.MachineId, data);
                (start.IsIndex ? s.Indexes : s.Items).Add(item);
                upload.FileUuid = item.FileUuid;
                return Results.Ok(Created(item));
            }
        });

        app.MapPost("/api/v1/devices", (DeviceRegisterRequest body) =>
        {
            var device = new Device(body.MachineId, body.HostName);
            lock (s) s.Devices[body.MachineId] = device;
            return device;
        });
        app.MapGet("/api/v1/devices", () => { lock (s) return new DeviceListResponse(s.Devices.Values.ToList()); });

        app.MapPost("/api/v1/clipboard/indexes", async (HttpRequest req, string name, string machine_id) =>
        {
            var item = NewItem(name, req.ContentType ?? "application/octet-stream", null, machine_id, await ReadBody(req));
            lock (s) s.Indexes.Add(item);
            return Created(item);
        });
        app.MapGet("/api/v1/clipboard/indexes/latest", (string? machine_id) =>
        {
            lock (s)
                return new ClipboardIndexLatestResponse(s.Indexes
                    .Where(i => machine_id is null || i.MachineId == machine_id)
                    .GroupBy(i => i.MachineId).Select(g => Meta(g.Last())).ToList());
        });
        app.MapGet("/api/v1/clipboard/indexes/{fileUuid}/binary", (string fileUuid) => Bytes(s, s.Indexes, fileUuid));

        app.MapPost("/api/v1/shares", async (HttpRequest req, string name, int hours) =>
        {
            var id = Guid.NewGuid().ToString("N");
            var share = new Share(name, await ReadBody(req), DateTime.UtcNow.AddHours(hours));
            lock (s) s.Shares[id] = share;
            return new PublicShareResponse($"{req.Scheme}://{req.Host}/shares/{id}", share.ExpiresAt.ToString(TimeFormat));
        });
        app.MapGet("/shares/{id}", (string id) =>
        {
            lock (s)
                return s.Shares.TryGetValue(id, out var share) && share.ExpiresAt > DateTime.UtcNow
                    ? Results.File(share.Zip, "application/zip", share.Name)
                    : Results.NotFound();
        });

        return app;
    }

    private static Item NewItem(string name, string contentType, long? originalSize, string? machineId, byte[] data)
        => new(Guid.NewGuid().ToString(), name, contentType, originalSize, machineId,
            DateTime.UtcNow.ToString(TimeFormat), data);

    private static ClipboardItemMeta Meta(Item item) => new(item.FileUuid, item.CreatedAt, item.MachineId);

    private static ClipboardCreateResponse Created(Item item) => new(item.FileUuid, item.Name, item.Data.Length,
        Sha256(item.Data), "binary", item.ContentType, item.OriginalSize);

    private static IResult Bytes(State s, List<Item> items, string fileUuid)
    {
        lock (s)
        {
            var item = items.Find(i => i.FileUuid == fileUuid);
            return item is null ? Results.NotFound() : Results.Bytes(item.Data, "application/octet-stream");
        }
    }

    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static async Task<byte[]> ReadBody(HttpRequest req)
    {
        using var buffer = new MemoryStream();
        await req.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
