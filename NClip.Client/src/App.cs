/*
 * Builds the static shared context at startup, before base startup runs.
 */
using NClip.Client.Services;
using System.Windows;

namespace NClip.Client;

public partial class App: Application
{
    public static NClipAppContext Context { get; private set; } = default!;

    protected override void OnStartup(StartupEventArgs e)
    {
        Context = NClipAppContext.CreateDefault();
        // Closing every window won't exit the app; only calling Shutdown does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);
    }
}
