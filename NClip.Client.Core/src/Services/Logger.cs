namespace NClip.Client.Core.Services;

/// <summary>Appends timestamped lines to <see cref="LogFilePath"/>; logs nothing while it is unset.</summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static string? LogFilePath { get; set; }

    public static void Log(string message)
    {
        var path = LogFilePath;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            lock (Gate)
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { /* logging never throws */ }
    }
}
