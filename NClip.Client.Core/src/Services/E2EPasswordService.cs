using System.Security.Cryptography;

namespace NClip.Client.Core.Services;

/// <summary>The salt and verifier that the server keeps in place of the E2E password.</summary>
public record E2EPasswordRecord(byte[] Salt, byte[] Verifier);

/// <summary>
/// Makes and checks the E2E password record. The verifier is PBKDF2-SHA512 of the password and
/// salt, a different derivation from the PBKDF2-SHA256 package key, so it reveals neither.
/// </summary>
public static class E2EPasswordService
{
    public static E2EPasswordRecord Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return new E2EPasswordRecord(salt, DeriveVerifier(password, salt));
    }

    public static bool Verify(string password, byte[] salt, byte[] expectedVerifier)
        => CryptographicOperations.FixedTimeEquals(DeriveVerifier(password, salt), expectedVerifier);

    private static byte[] DeriveVerifier(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, CryptoManager.Iterations, HashAlgorithmName.SHA512, 32);
}
