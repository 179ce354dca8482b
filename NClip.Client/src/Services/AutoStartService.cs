/*
 * Turns per-user autostart on or off by writing or deleting one string value under the current
 * user's Run registry key, and reports whether that value is present. The executable path comes
 * from the process path, or from the main module's file name when the process path is empty.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NClip.Client.Services;

// Windows の HKCU Run キーで現ユーザー限定の自動起動を管理する。
// 値の形式: "<exe path>" --tray
[SupportedOSPlatform("windows")]
public static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppValueName = "NClip";

    /// <summary>
    /// An empty string, not null, means the path could not be found; SetEnabled treats that as an
    /// error.
    /// </summary>
    public static string ExecutablePath
    {
        get
        {
            var p = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(p)) return p;
            try { return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? ""; }
            catch { return ""; }
        }
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var v = key?.GetValue(AppValueName) as string;
            // This only checks that a non-empty value exists and does not compare it with the
            // current executable, so an old path still reads as enabled. Any registry error yields
            // false.
            return !string.IsNullOrEmpty(v);
        }
        catch { return false; }
    }

    public static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            // CreateSubKey opens the key, or creates it if it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
                ?? throw new InvalidOperationException("Failed to open HKCU Run key");
            var exe = ExecutablePath;
            if (string.IsNullOrEmpty(exe))
                throw new InvalidOperationException("Cannot determine executable path");
            // The path is quoted so spaces in it do not split the command line, e.g. C:\Program
            // Files\NClip\NClip.exe becomes "C:\Program Files\NClip\NClip.exe" --tray.
            key.SetValue(AppValueName, $"\"{exe}\" --tray", RegistryValueKind.String);
        }
        else
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key gives a null key, so disabling does nothing.
            if (key?.GetValue(AppValueName) is not null)
                key.DeleteValue(AppValueName, throwOnMissingValue: false);
        }
    }
}
