/*
 * Positional records for the JSON bodies the client sends to the NClip server and reads back. The
 * property: target puts each JsonPropertyName on the generated property, so System.Text.Json
 * writes and reads the snake_case names while C# code uses the PascalCase members. Members typed
 * as nullable may be null in the JSON. The records hold no logic and check nothing on their own,
 * not even that a non-nullable string actually arrived.
 */
using System.Text.Json.Serialization;

namespace NClip.Client.Core.Models;

// Requests and replies of the NClip server's HTTP API, which speaks snake_case JSON.

public record UserInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email);

public record Plan(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

public record PlanListResponse(
    [property: JsonPropertyName("plans")] List<Plan> Plans);

/// <summary>
/// IsSet comes with a salt and a verifier that may be null. E2EPasswordService.Create makes a
/// 16-byte salt and a 32-byte verifier, which have to be turned into text to fit these string
/// fields.
/// </summary>
public record E2EPasswordInfo(
    [property: JsonPropertyName("is_set")] bool IsSet,
    [property: JsonPropertyName("salt_b64")] string? SaltB64,
    [property: JsonPropertyName("verifier_b64")] string? VerifierB64);

public record E2ESetRequest(
    [property: JsonPropertyName("salt_b64")] string SaltB64,
    [property: JsonPropertyName("verifier_b64")] string VerifierB64);

/// <summary>
/// Size and OriginalSize are long, so sizes past int's 2,147,483,647 bytes fit. OriginalSize is
/// nullable and may be missing.
/// </summary>
public record ClipboardCreateResponse(
    [property: JsonPropertyName("file_uuid")] string FileUuid,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("content_type")] string ContentType,
    [property: JsonPropertyName("original_size")] long? OriginalSize);

/// <summary>
/// UploadId travels in the request, so the sender picks it. PendingUploadRecord keeps UploadId,
/// Name, MachineId, HostName, ContentType and OriginalSize in the same shapes, so a kept record can
/// fill this request again after a restart, with TotalSize and IsIndex supplied apart.
/// </summary>
public record UploadStartRequest(
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("total_size")] long TotalSize,
    [property: JsonPropertyName("original_size")] long? OriginalSize,
    [property: JsonPropertyName("content_type")] string ContentType,
    [property: JsonPropertyName("machine_id")] string? MachineId,
    [property: JsonPropertyName("host_name")] string? HostName,
    [property: JsonPropertyName("is_index")] bool IsIndex);

/// <summary>
/// FileUuid is nullable and ReceivedSize counts the bytes taken so far, so one reply can describe a
/// session that has not finished.
/// </summary>
public record UploadSessionResponse(
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("file_uuid")] string? FileUuid,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("total_size")] long TotalSize,
    [property: JsonPropertyName("content_type")] string ContentType,
    [property: JsonPropertyName("original_size")] long? OriginalSize,
    [property: JsonPropertyName("received_size")] long ReceivedSize);

public record UploadChunkResponse(
    [property: JsonPropertyName("received_size")] long ReceivedSize);

public record UploadCompleteRequest(
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// CreatedAt stays a string, so the server's timestamp text is kept as sent and never parsed here.
/// </summary>
public record ClipboardItemMeta(
    [property: JsonPropertyName("file_uuid")] string FileUuid,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("machine_id")] string? MachineId);

public record ClipboardListResponse(
    [property: JsonPropertyName("items")] List<ClipboardItemMeta> Items);

public record CheckRequest(
    [property: JsonPropertyName("since")] string Since,
    [property: JsonPropertyName("machine_id")] string? MachineId);

public record CheckResponse(
    [property: JsonPropertyName("has_new")] bool HasNew);

public record Device(
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("host_name")] string? HostName);

public record DeviceRegisterRequest(
    [property: JsonPropertyName("machine_id")] string MachineId,
    [property: JsonPropertyName("host_name")] string? HostName);

public record DeviceListResponse(
    [property: JsonPropertyName("devices")] List<Device> Devices);

/// <summary>The newest file index of each machine.</summary>
public record ClipboardIndexLatestResponse(
    [property: JsonPropertyName("items")] List<ClipboardItemMeta> Items);

/// <summary>
/// ExpiresAt is text, like CreatedAt, not a parsed date.
/// </summary>
public record PublicShareResponse(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expires_at")] string ExpiresAt);
