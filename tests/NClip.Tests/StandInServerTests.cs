/*
 * Runs the client's API and sync services against a real HTTP server that StandInServer builds in
 * the test process. Because of xUnit's IAsyncLifetime, every test gets its own fresh server.
 * InitializeAsync starts the server on a loopback port and signs in without following redirects,
 * taking the token from the Location query. It then builds the shared ApiClient with that token,
 * and DisposeAsync stops the server. Each test drives one client job and checks what the server
 * stores or returns.
 */
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Builder;
using NClip.Client.Core.Models;
using NClip.Client.Core.Services;
using NClipServer;

namespace NClip.Tests;

/// <summary>The client's network jobs, each against a new in-process stand-in server.</summary>
public class StandInServerTests : IAsyncLifetime
{
    /// <summary>
    /// Passed to the server as its upload limit, so tests can size data against it to get a 413
    /// response.
    /// </summary>
    private const int UploadLimit = 64 * 1024;
    /// <summary>
    /// Tests use it both for the E2E password record and to pack and unpack clipboard payloads, so
    /// sender and receiver share it.
    /// </summary>
    private const string Password = "e2e password";
    private WebApplication _server = null!;
    private Uri _baseUri = null!;
    private ApiClient _api = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and the real address is read from Urls only after
        // StartAsync has bound it.
        _server = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--UploadLimitBytes", UploadLimit.ToString(),
            "--Logging:LogLevel:Default", "Warning"]);
        await _server.StartAsync();
        _baseUri = new Uri(_server.Urls.First());
        // Follows the sign-in up to its redirect, which carries the token.
        using var noRedirects = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Redirects are off so the Location header can be read; following it would go to the
        // redirect_uri, where nothing listens, and the token would be lost.
        var login = await noRedirects.GetAsync(new Uri(_baseUri, "/api/v1/auth/login?redirect_uri=http://127.0.0.1/cb"));
        var token = HttpUtility.ParseQueryString(login.Headers.Location!.Query)["token"];
        _api = new ApiClient(new HttpClient(), _baseUri, () => token);
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private static ClipboardPayload TextPayload(string text) => new()
    {
        Type = ClipboardPayloadType.Text,
        Data = Encoding.UTF8.GetBytes(text),
        Preview = text,
    };

    /// <summary>
    /// Windows is excluded because the test writes a Unix shell script, sets Unix file modes and
    /// joins PATH with ':'.
    /// </summary>
    [Fact]
    [UnsupportedOSPlatform("windows")]
    public async Task SignInThroughTheBrowserGivesATokenTheServerAccepts()
    {
        // The system browser's part: a script that opens the login URL and follows its redirect.
        var bin = Directory.CreateTempSubdirectory("nclip-browser-").FullName;
        // Named xdg-open so that a lookup of that command on PATH finds this script first.
        var browser = Path.Combine(bin, "xdg-open");
        // curl follows every redirect, so the final request reaches whatever redirect_uri the
        // login URL carries.
        File.WriteAllText(browser, "#!/bin/sh\nexec curl -sfL -o /dev/null \"$1\"\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        // The timeout makes a stuck browser step fail the test instead of hanging it.
        var token = await new OAuthService(_baseUri).LoginAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var me = await new ApiClient(new HttpClient(), _baseUri, () => token).GetMeAsync();
        Assert.Equal("user@localhost", me.Email);
    }

    [Fact]
    public async Task E2EPasswordRecordIsKeptAndVerifiesAfterReadingBack()
    {
        // A fresh server starts with no record, and only the salt and verifier are ever sent to
        // it.
        Assert.False((await _api.GetE2EPasswordAsync()).IsSet);
        var record = E2EPasswordService.Create(Password);
        await _api.SetE2EPasswordAsync(record.Salt, record.Verifier);

        var info = await _api.GetE2EPasswordAsync();
        Assert.True(info.IsSet);
        Assert.True(E2EPasswordService.Verify(Password,
            Convert.FromBase64String(info.SaltB64!), Convert.FromBase64String(info.VerifierB64!)));
    }

    [Fact]
    public async Task UploadIsDeliveredDecryptedOnceToAnotherMachineAndNotBackToItsSender()
    {
        using var sender = new ClipboardSyncService(_api, () => Password);
        // Only the receiver is started, polling every 50 ms; the sender polls just once, when
        // PollOnceAsync is called below.
        using var receiver = new ClipboardSyncService(_api, () => Password, TimeSpan.FromMilliseconds(50));
        var toSender = new List<NewClipboardItemEventArgs>();
        var toReceiver = new List<NewClipboardItemEventArgs>();
        var firstDelivery = new TaskCompletionSource();
        sender.NewClipboardItemReceived += (_, e) => toSender.Add(e);
        receiver.NewClipboardItemReceived += (_, e) =>
        {
            // The list is locked because the handler runs from the receiver's polling while the
            // test later reads the list.
            lock (toReceiver) toReceiver.Add(e);
            // TrySetResult, not SetResult, so any later delivery does not throw.
            firstDelivery.TrySetResult();
        };

        var fileUuid = await sender.UploadPayloadAsync(TextPayload("こんにちは"), "clipboard.txt", "machine-a", "host-a");
        receiver.Start();
        await firstDelivery.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // 300 ms is about six more 50 ms polls, which gives a duplicate delivery time to show up
        // before Single is checked.
        await Task.Delay(300);
        receiver.Stop();
        // The sender polls after the upload; toSender must stay empty, showing its own item is not
        // delivered back.
        await sender.PollOnceAsync();

        var delivered = Assert.Single(toReceiver);
        Assert.Equal(fileUuid, delivered.Meta.FileUuid);
        Assert.Equal("machine-a", delivered.Meta.MachineId);
        // Multibyte UTF-8 text checks that the bytes survive packing and unpacking intact.
        Assert.Equal("こんにちは", Encoding.UTF8.GetString(delivered.Data));
        Assert.Empty(toSender);
    }

    [Fact]
    public async Task ChunkedUploadResumesAnInterruptedOneAndACompletedOneIsNotSentAgain()
    {
        // 2500 bytes in 1000-byte chunks means three chunks: 1000, 1000 and 500.
        var blob = RandomNumberGenerator.GetBytes(2500);
        // Opens upload-1 and sends only the first chunk, leaving it interrupted.
        await _api.StartUploadAsync("upload-1", "big.bin", blob.Length, 2500, "application/octet-stream", "machine-a", null);
        await _api.UploadChunkAsync("upload-1", 0, blob, 0, 1000);

        // Reusing upload-1 resumes that upload; the fetched bytes must equal the whole blob.
        var created = await _api.CreateChunkedItemAsync("big.bin", blob, "machine-a", null,
            "application/octet-stream", 2500, uploadId: "upload-1", chunkSize: 1000);
        // A second call for a finished upload must return the same FileUuid, and the list must
        // still hold one item.
        var again = await _api.CreateChunkedItemAsync("big.bin", blob, "machine-a", null,
            "application/octet-stream", 2500, uploadId: "upload-1", chunkSize: 1000);

        Assert.Equal(blob, await _api.GetItemBytesAsync(created.FileUuid));
        Assert.Equal(created.FileUuid, again.FileUuid);
        Assert.Single((await _api.ListItemsAsync()).Items);
    }

    [Fact]
    public async Task ResumeSendsPendingUploadsAndDropsOnesTooLargeForTheServer()
    {
        var store = new PendingUploadStore(Directory.CreateTempSubdirectory("nclip-pending-").FullName);
        // One record is just over the server limit and one is a small packed text, so one resume
        // pass meets both outcomes.
        store.Create(RandomNumberGenerator.GetBytes(UploadLimit + 1), "huge.bin", "machine-a", null, "application/octet-stream", 1);
        store.Create(ClipboardPackageService.Pack(TextPayload("left over"), Password), "clipboard.txt", "machine-a", null, "text/plain", 9);
        using var service = new ClipboardSyncService(_api, () => Password, null, store);
        var errors = new List<Exception>();
        service.SyncError += (_, ex) => errors.Add(ex);

        // Both records must be gone afterwards; the rejected one is reported once through
        // SyncError as a 413 instead of being thrown.
        await service.ResumePendingUploadsAsync();

        Assert.Empty(store.LoadAll());
        Assert.Equal(413, Assert.IsType<ApiException>(Assert.Single(errors)).StatusCode);
        var meta = Assert.Single((await _api.ListItemsAsync()).Items);
        // The resumed upload's FileUuid must be known to the service.
        Assert.True(service.IsKnown(meta.FileUuid));
        var payload = ClipboardPackageService.Unpack(await _api.GetItemBytesAsync(meta), Password);
        Assert.Equal("left over", Encoding.UTF8.GetString(payload.Data));
    }

    [Fact]
    public async Task TooLargeUploadDropsItsPendingRecord()
    {
        var store = new PendingUploadStore(Directory.CreateTempSubdirectory("nclip-pending-").FullName);
        using var service = new ClipboardSyncService(_api, () => Password, null, store);
        // Raw data of exactly UploadLimit bytes is still expected to be rejected with 413.
        var payload = new ClipboardPayload { Data = RandomNumberGenerator.GetBytes(UploadLimit) };

        // On this direct path the 413 reaches the caller as an exception, and the pending record
        // must still be removed.
        var ex = await Assert.ThrowsAsync<ApiException>(() => service.UploadPayloadAsync(payload, "huge.bin", "machine-a", null));

        Assert.Equal(413, ex.StatusCode);
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public async Task RejectedTokenRaisesUnauthorized()
    {
        // The server never issued "stale", so any request made with it is refused.
        using var service = new ClipboardSyncService(new ApiClient(new HttpClient(), _baseUri, () => "stale"), () => Password);
        var raised = 0;
        service.Unauthorized += (_, _) => raised++;

        // A single poll with the refused token must raise Unauthorized exactly once.
        await service.PollOnceAsync();

        Assert.Equal(1, raised);
    }

    [Fact]
    public async Task ItemIsListedFetchedAndDeleted()
    {
        var created = await _api.CreateBinaryItemAsync("a.txt", [1, 2, 3], "machine-a", "host-a", "text/plain", 3);

        var meta = Assert.Single((await _api.ListItemsAsync()).Items);
        Assert.Equal(created.FileUuid, meta.FileUuid);
        Assert.Equal([1, 2, 3], await _api.GetItemBytesAsync(meta));
        await _api.DeleteItemAsync(created.FileUuid);

        Assert.Empty((await _api.ListItemsAsync()).Items);
        // After deletion, fetching the item must give 404 rather than empty data.
        var ex = await Assert.ThrowsAsync<ApiException>(() => _api.GetItemBytesAsync(created.FileUuid));
        Assert.Equal(404, ex.StatusCode);
    }

    [Fact]
    public async Task DeviceRegisteredTwiceIsListedOnceWithItsNewName()
    {
        await _api.RegisterDeviceAsync("machine-a", "old-name");
        // Registering the same machine id again replaces its name instead of adding a second
        // device.
        await _api.RegisterDeviceAsync("machine-a", "new-name");

        var device = Assert.Single((await _api.ListDevicesAsync()).Devices);
        Assert.Equal(new Device("machine-a", "new-name"), device);
    }

    [Fact]
    public async Task LatestIndexOfEachMachineIsListedAndFetched()
    {
        // Two indexes for machine-a and one for machine-b, so the unfiltered latest list holds one
        // per machine, two in all.
        await _api.CreateIndexAsync("index", [1], "machine-a", null);
        var newest = await _api.CreateIndexAsync("index", [2], "machine-a", null);
        await _api.CreateIndexAsync("index", [3], "machine-b", null);

        Assert.Equal(2, (await _api.GetLatestIndexAsync()).Items.Count);
        var latest = Assert.Single((await _api.GetLatestIndexAsync("machine-a")).Items);
        Assert.Equal(newest.FileUuid, latest.FileUuid);
        Assert.Equal([2], await _api.GetIndexBytesAsync(latest.FileUuid));
    }

    [Fact]
    public async Task PublicShareUrlServesTheZipBack()
    {
        byte[] zip = [0x50, 0x4b, 0x05, 0x06, .. new byte[18]];

        // The share URL is fetched with a new HttpClient that has no token, and it must return the
        // same bytes that were sent.
        var share = await _api.CreatePublicShareAsync("files.zip", zip, 24, null, "machine-a", null);

        Assert.Equal(zip, await new HttpClient().GetByteArrayAsync(share.Url));
    }
}
