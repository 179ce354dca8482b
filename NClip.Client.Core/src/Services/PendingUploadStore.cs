using System.Text.Json;

namespace NClip.Client.Core.Services;

public record PendingUploadRecord(
    string UploadId,
    string Name,
    string? MachineId,
    string? HostName,
    string ContentType,
    long OriginalSize);

/// <summary>
/// Keeps encrypted packages on disk until the server confirms them, so an upload survives a
/// restart: each record is {upload id}.bin for the data and {upload id}.json for the record.
/// </summary>
public class PendingUploadStore
{
    private readonly string _directory;

    public PendingUploadStore(string directory)
    {
        _directory = directory;
    }

    public PendingUploadRecord Create(byte[] data, string name, string? machineId, string? hostName,
        string contentType, long originalSize)
    {
        Directory.CreateDirectory(_directory);
        var record = new PendingUploadRecord(
            Guid.NewGuid().ToString("N"), name, machineId, hostName, contentType, originalSize);
        // The data is written first, so a record on disk always has its data.
        File.WriteAllBytes(DataPath(record), data);
        File.WriteAllText(RecordPath(record), JsonSerializer.Serialize(record));
        return record;
    }

    /// <summary>Every kept record, oldest first.</summary>
    public IReadOnlyList<PendingUploadRecord> LoadAll()
    {
        if (!Directory.Exists(_directory)) return Array.Empty<PendingUploadRecord>();
        return Directory.GetFiles(_directory, "*.json")
            .OrderBy(File.GetLastWriteTimeUtc)
            .Select(path => JsonSerializer.Deserialize<PendingUploadRecord>(File.ReadAllText(path))!)
            .ToList();
    }

    public byte[] ReadData(PendingUploadRecord record) => File.ReadAllBytes(DataPath(record));

    public void Delete(PendingUploadRecord record)
    {
        File.Delete(RecordPath(record));
        File.Delete(DataPath(record));
    }

    private string DataPath(PendingUploadRecord record) => Path.Combine(_directory, record.UploadId + ".bin");

    private string RecordPath(PendingUploadRecord record) => Path.Combine(_directory, record.UploadId + ".json");
}
