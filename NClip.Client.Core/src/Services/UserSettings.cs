using System.Text.Json;

namespace NClip.Client.Core.Services;

/// <summary>
/// The user's choices from the settings window, kept as settings.json in the NClip folder under
/// LocalApplicationData. A missing or unreadable file gives the defaults.
/// </summary>
public class UserSettings
{
    public int PollIntervalSeconds { get; set; } = 10;
    public bool UploadEnabled { get; set; } = true;
    public bool DownloadEnabled { get; set; } = true;
    public bool SyncText { get; set; } = true;
    public bool SyncHtml { get; set; } = true;
    public bool SyncImages { get; set; } = true;
    public bool SyncFiles { get; set; } = true;
    public int MaxUploadMegabytes { get; set; } = 100;
    public string ExcludedFileExtensions { get; set; } = "";
    public string IgnoredRemoteMachineIds { get; set; } = "";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NClip", "settings.json");

    public static UserSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings();
        }
        catch
        {
            return new UserSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
