/*
 * Brotli-compresses and decompresses whole byte arrays in memory at the smallest-size level. In
 * both directions a null input becomes an empty array, and an empty array is returned unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace NClip.Client.Core.Services;

/// <summary>
/// Dependency-free Brotli compression utility operating on raw bytes.
/// </summary>
public static class CompressionManager
{
    public static byte[] Compress(byte[] data)
    {
        if (data == null || data.Length == 0)
            return data ?? Array.Empty<byte>();

        using var ms = new MemoryStream();
        // The inner block disposes the BrotliStream before ToArray, so its final compressed bytes
        // are flushed into ms first.
        using (var brotli = new BrotliStream(ms, CompressionLevel.SmallestSize))
        {
            brotli.Write(data, 0, data.Length);
        }

        return ms.ToArray();
    }

    public static byte[] Decompress(byte[] compressedData)
    {
        if (compressedData == null || compressedData.Length == 0)
            return compressedData ?? Array.Empty<byte>();

        using var ms = new MemoryStream(compressedData);
        using var brotli = new BrotliStream(ms, CompressionMode.Decompress);
        using var outMs = new MemoryStream();

        brotli.CopyTo(outMs);

        return outMs.ToArray();
    }
}
