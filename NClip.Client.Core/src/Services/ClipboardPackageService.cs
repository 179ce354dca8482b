/*
 * Converts clipboard payloads to and from the encrypted package format. Pack serializes to
 * camelCase JSON, Brotli-compresses the result and encrypts it with the password; Unpack undoes
 * the same steps in reverse order. The two helpers derive upload metadata from the payload's
 * Metadata map, with fallbacks.
 */
using System;
using System.Text.Json;
using NClip.Client.Core.Models;

namespace NClip.Client.Core.Services;

public static class ClipboardPackageService
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static byte[] Pack(ClipboardPayload payload, string password)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        var compressed = CompressionManager.Compress(json);
        return CryptoManager.Encrypt(compressed, password);
    }

    public static ClipboardPayload Unpack(byte[] encryptedPackage, string password)
    {
        var decrypted = CryptoManager.Decrypt(encryptedPackage, password);
        var decompressed = CompressionManager.Decompress(decrypted);
        return JsonSerializer.Deserialize<ClipboardPayload>(decompressed, JsonOptions)
               ?? throw new InvalidOperationException("clipboard package is empty");
    }

    public static long OriginalSize(ClipboardPayload payload)
    {
        // A missing or unparsable "OriginalSize" entry, such as "12 KB", falls back to
        // Data.Length.
        return payload.Metadata.TryGetValue("OriginalSize", out var raw)
               && long.TryParse(raw, out var parsed)
            ? parsed
            : payload.Data.Length;
    }

    public static string ContentType(ClipboardPayload payload)
    {
        // An empty value counts as missing and yields the generic clipboard content type.
        return payload.Metadata.TryGetValue("ContentType", out var contentType)
               && !string.IsNullOrEmpty(contentType)
            ? contentType
            : "application/vnd.nclip.clipboard";
    }
}
