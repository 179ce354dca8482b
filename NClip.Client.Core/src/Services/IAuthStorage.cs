namespace NClip.Client.Core.Services;

/// <summary>Where the client keeps the server's sign-in token between runs.</summary>
public interface IAuthStorage
{
    /// <summary>The kept token, or null when there is none.</summary>
    string? LoadToken();

    void SaveToken(string token);

    void ClearToken();
}
