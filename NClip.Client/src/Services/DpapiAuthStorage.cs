/*
 * Turns the token into UTF-8 bytes, protects them with DPAPI in the current user's scope and
 * writes them to one file. Loading reverses both steps, and clearing deletes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NClip.Client.Core.Services;

namespace NClip.Client.Services;

// サインイン トークンを NClip フォルダーのファイルに、現ユーザーの DPAPI で保護して保持する。
public class DpapiAuthStorage : IAuthStorage
{
    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NClip", "token.bin");

    public string? LoadToken()
    {
        // No file, or one that this user cannot unprotect, means no token.
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(TokenPath), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public void SaveToken(string token)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, protectedBytes);
    }

    public void ClearToken()
    {
        // File.Delete does not throw when the file is already gone, so logging out with no saved
        // token is harmless.
        File.Delete(TokenPath);
    }
}
