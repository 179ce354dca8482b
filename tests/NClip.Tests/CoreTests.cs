/*
 * Checks the client core without a server, each test working in memory or in a fresh temporary
 * folder. Most tests pair a round trip with the case that must be refused or must fall back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NClip.Client.Core.Models;
using NClip.Client.Core.Services;

namespace NClip.Tests;

public class CoreTests
{
    /// <summary>
    /// Each call makes a new uniquely named folder, so tests never share files; nothing here
    /// deletes it.
    /// </summary>
    private static string NewTempDirectory() => Directory.CreateTempSubdirectory("nclip-test-").FullName;

    [Fact]
    public void PackedPayloadUnpacksWithItsPasswordOnly()
    {
        // OriginalSize "21" is the UTF-8 length of the seven-character text, at three bytes per
        // character.
        var payload = new ClipboardPayload
        {
            Type = ClipboardPayloadType.Text,
            Data = Encoding.UTF8.GetBytes("コピーした文字"),
            Preview = "コピー",
            Metadata = { ["ContentType"] = "text/plain", ["OriginalSize"] = "21" },
        };

        var package = ClipboardPackageService.Pack(payload, "correct horse");
        var unpacked = ClipboardPackageService.Unpack(package, "correct horse");

        Assert.Equal(payload.Type, unpacked.Type);
        Assert.Equal(payload.Data, unpacked.Data);
        Assert.Equal(payload.Preview, unpacked.Preview);
        Assert.Equal(payload.Metadata, unpacked.Metadata);
        // ThrowsAny also accepts subclasses, such as the tag-mismatch exception that AesGcm throws
        // for a wrong key.
        Assert.ThrowsAny<CryptographicException>(() => ClipboardPackageService.Unpack(package, "wrong horse"));
    }

    [Fact]
    public void ChangedOrTruncatedPackageIsRefused()
    {
        // Three bytes of data give a 47-byte blob: 16 salt, 12 nonce, 16 tag, then 3 ciphertext.
        // Flipping a bit in the last byte makes the tag check fail.
        var package = CryptoManager.Encrypt([1, 2, 3], "pw");
        package[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => CryptoManager.Decrypt(package, "pw"));
        // Twenty bytes are less than the 44-byte header, so the length check throws before any key
        // is derived.
        Assert.ThrowsAny<CryptographicException>(() => CryptoManager.Decrypt(package[..20], "pw"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(100_000)]
    public void CompressionRoundTrips(int size)
    {
        var data = Enumerable.Range(0, size).Select(i => (byte)(i % 7)).ToArray();
        Assert.Equal(data, CompressionManager.Decompress(CompressionManager.Compress(data)));
    }

    [Fact]
    public void UploadSizeAndContentTypeFallBackWithoutUsableMetadata()
    {
        // "five" does not parse, so the size falls back to Data.Length, which is 5, and with no
        // ContentType key the default type is used.
        var payload = new ClipboardPayload { Data = new byte[5], Metadata = { ["OriginalSize"] = "five" } };
        Assert.Equal(5, ClipboardPackageService.OriginalSize(payload));
        Assert.Equal("application/vnd.nclip.clipboard", ClipboardPackageService.ContentType(payload));
    }

    [Fact]
    public void E2ERecordVerifiesItsOwnPasswordOnly()
    {
        var record = E2EPasswordService.Create("secret");
        Assert.NotEqual(Encoding.UTF8.GetBytes("secret"), record.Verifier);
        Assert.True(E2EPasswordService.Verify("secret", record.Salt, record.Verifier));
        Assert.False(E2EPasswordService.Verify("Secret", record.Salt, record.Verifier));
    }

    [Fact]
    public void PendingUploadsOutliveTheStoreThatKeptThem()
    {
        var directory = Path.Combine(NewTempDirectory(), "pending-uploads");
        var first = new PendingUploadStore(directory).Create([1, 2], "a.txt", "machine", "host", "text/plain", 2);
        // Each store is a new instance, so what the third one sees comes only from the files on
        // disk.
        var second = new PendingUploadStore(directory).Create([3], "b.txt", null, null, "text/plain", 1);

        var store = new PendingUploadStore(directory);
        // Records compare by value, and LoadAll orders them by last write time, so the one created
        // first comes first.
        Assert.Equal([first, second], store.LoadAll());
        Assert.Equal([1, 2], store.ReadData(first));
        store.Delete(first);
        Assert.Equal([second], new PendingUploadStore(directory).LoadAll());
    }

    [Fact]
    public void LoggerAppendsFromManyThreadsAndNeverThrows()
    {
        var path = Path.Combine(NewTempDirectory(), "client.log");
        Logger.LogFilePath = path;
        Parallel.For(0, 50, i => Logger.Log("parallel line " + i));
        Assert.Equal(50, File.ReadLines(path).Count(line => line.Contains("parallel line")));

        // client.log is a file, so a folder under it cannot exist and the append fails; the test
        // passes only if Logger swallows that failure.
        Logger.LogFilePath = Path.Combine(path, "no-such-folder", "client.log");
        Logger.Log("lost");
        Logger.LogFilePath = null;
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAndAMissingFileGivesDefaults()
    {
        // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so this points
        // settings.json at an empty temp folder. The variable has no such effect on Windows.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempDirectory());
        try
        {
            var settings = UserSettings.Load();
            Assert.Equal(10, settings.PollIntervalSeconds);
            Assert.True(settings.UploadEnabled && settings.DownloadEnabled && settings.SyncText
                        && settings.SyncHtml && settings.SyncImages && settings.SyncFiles);
            Assert.InRange(settings.MaxUploadMegabytes, 0, 1024);
            Assert.Equal("", settings.ExcludedFileExtensions + settings.IgnoredRemoteMachineIds);

            settings.PollIntervalSeconds = 30;
            settings.DownloadEnabled = false;
            settings.SyncImages = false;
            settings.MaxUploadMegabytes = 5;
            settings.ExcludedFileExtensions = ".exe";
            settings.IgnoredRemoteMachineIds = "abc, def";
            settings.Save();

            // Comparing the serialized JSON checks all ten properties at once.
            Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(UserSettings.Load()));
        }
        finally
        {
            // The variable is restored in finally, so a failed assert does not leave later tests
            // using the temp folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
