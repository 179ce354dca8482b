using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NClip.Client.Core.Services;

/// <summary>
/// Signs in through the system browser: the server's login page sends the browser back to a
/// loopback callback on this machine with <c>?token=…</c>.
/// </summary>
public class OAuthService
{
    private readonly Uri _serverBaseUri;

    public OAuthService(Uri serverBaseUri)
    {
        _serverBaseUri = serverBaseUri;
    }

    public async Task<string> LoginAsync(CancellationToken ct = default)
    {
        var callback = $"http://127.0.0.1:{FreeLoopbackPort()}/callback/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(callback);
        listener.Start();

        var login = new Uri(_serverBaseUri, "/api/v1/auth/login?redirect_uri=" + Uri.EscapeDataString(callback));
        Process.Start(new ProcessStartInfo(login.AbsoluteUri) { UseShellExecute = true });

        while (true)
        {
            // Requests without a token, such as a browser's favicon request, are answered and
            // the wait goes on.
            var context = await listener.GetContextAsync().WaitAsync(ct);
            var token = context.Request.QueryString["token"];
            var page = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(token)
                ? "<html><body>NClip: ログインできませんでした。</body></html>"
                : "<html><body>NClip: ログインしました。このページを閉じてください。</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, ct);
            context.Response.Close();
            if (!string.IsNullOrEmpty(token)) return token;
        }
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
