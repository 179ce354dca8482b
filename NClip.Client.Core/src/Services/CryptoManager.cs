using System.Security.Cryptography;

namespace NClip.Client.Core.Services;

/// <summary>
/// AES-256-GCM with a key derived by PBKDF2-SHA256 from the E2E password and a random salt made
/// for each package. Wire format: salt (16) | nonce (12) | tag (16) | ciphertext.
/// </summary>
public static class CryptoManager
{
    public const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int HeaderSize = SaltSize + NonceSize + TagSize;

    public static byte[] Encrypt(byte[] data, string password)
    {
        var blob = new byte[HeaderSize + data.Length];
        var salt = blob.AsSpan(0, SaltSize);
        var nonce = blob.AsSpan(SaltSize, NonceSize);
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
        aes.Encrypt(nonce, data, blob.AsSpan(HeaderSize), blob.AsSpan(SaltSize + NonceSize, TagSize));
        return blob;
    }

    /// <summary>Throws <see cref="CryptographicException"/> on a wrong password or a changed blob.</summary>
    public static byte[] Decrypt(byte[] blob, string password)
    {
        if (blob.Length < HeaderSize)
            throw new CryptographicException("encrypted package is too short");
        var plain = new byte[blob.Length - HeaderSize];
        using var aes = new AesGcm(DeriveKey(password, blob.AsSpan(0, SaltSize)), TagSize);
        aes.Decrypt(blob.AsSpan(SaltSize, NonceSize), blob.AsSpan(HeaderSize),
            blob.AsSpan(SaltSize + NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
