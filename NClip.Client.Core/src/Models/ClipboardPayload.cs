namespace NClip.Client.Core.Models;

/// <summary>The kinds of clipboard content a package can carry.</summary>
public enum ClipboardPayloadType
{
    Unknown,
    Text,
    Image,
    File,
    Folder,
}

/// <summary>
/// What one clipboard package holds before it is serialized, compressed and encrypted by
/// <see cref="NClip.Client.Core.Services.ClipboardPackageService"/>.
/// </summary>
public class ClipboardPayload
{
    public ClipboardPayloadType Type { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public string Preview { get; set; } = "";
    public Dictionary<string, string> Metadata { get; set; } = new();
}
