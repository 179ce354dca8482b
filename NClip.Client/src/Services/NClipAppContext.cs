/*
 * Builds the client's shared state once. CreateDefault makes the per-user NClip folder under local
 * application data and points the logger at a log file there. It takes the server URL from
 * NCLIP_SERVER_URL or a fixed fallback, and loads the settings and a persistent machine id. The
 * private constructor then wires the HTTP client, API client, OAuth service, search index and
 * pending-upload store around those values. The API client gets a delegate instead of a token, so
 * each call reads whatever token the auth storage holds at that moment.
 */
using System.IO;
using System.Net.Http;
using NClip.Client.Core.Services;

namespace NClip.Client.Services;

public class NClipAppContext
{
    public Uri ServerBaseUri { get; }
    public HttpClient Http { get; }
    public IAuthStorage AuthStorage { get; }
    public ApiClient Api { get; }
    public OAuthService OAuth { get; }
    public UserSettings Settings { get; }
    public LocalSearchIndexService SearchIndex { get; }
    public PendingUploadStore PendingUploads { get; }
    public string MachineId { get; }

    public string HostName { get; }

    // 設定画面で入力された E2E パスワードを保持する。
    // クライアント常駐中はメモリ上にだけ保持し、設定画面で更新可能。
    public string? E2EPassword { get; set; }

    private NClipAppContext(Uri baseUri, IAuthStorage auth, UserSettings settings, string machineId, string hostName)
    {
        ServerBaseUri = baseUri;
        AuthStorage = auth;
        Settings = settings;
        MachineId = machineId;
        HostName = hostName;
        Http = new HttpClient();
        Api = new ApiClient(Http, baseUri, () => auth.LoadToken());
        OAuth = new OAuthService(baseUri);
        // The constructor recomputes the folder path but does not create the folder; CreateDefault
        // has already created it.
        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NClip");
        SearchIndex = new LocalSearchIndexService(Path.Combine(appDir, "search-index.sqlite"));
        PendingUploads = new PendingUploadStore(Path.Combine(appDir, "pending-uploads"));
    }

    public static NClipAppContext CreateDefault()
    {
        var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NClip");
        Directory.CreateDirectory(appDir);
        Logger.LogFilePath = Path.Combine(appDir, "client.log");
        // A malformed value makes the Uri constructor below throw, which stops CreateDefault.
        var baseUrl = Environment.GetEnvironmentVariable("NCLIP_SERVER_URL") ?? "https://nclip.example";
        IAuthStorage auth = new DpapiAuthStorage();
        var settings = UserSettings.Load();
        var machineId = LoadOrCreateMachineId(appDir);
        var host = Environment.MachineName;
        return new NClipAppContext(new Uri(baseUrl), auth, settings, machineId, host);
    }

    /// <summary>
    /// Returns the trimmed id from machine_id. If the file is missing, blank or unreadable, it
    /// makes a new GUID in format N (32 hex digits, no hyphens) and tries to save it.
    /// </summary>
    private static string LoadOrCreateMachineId(string appDir)
    {
        var path = Path.Combine(appDir, "machine_id");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrEmpty(existing)) return existing;
            }
        }
        catch { /* fallthrough: 新規生成 */ }
        var fresh = Guid.NewGuid().ToString("N");
        // If saving fails, the next start finds no file and makes a different id.
        try { File.WriteAllText(path, fresh); } catch { /* 保存に失敗してもメモリ上の値で動作継続 */ }
        return fresh;
    }
}
