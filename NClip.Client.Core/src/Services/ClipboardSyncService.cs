/*
 * Keeps this device's clipboard in step with the server in both directions. Start runs a
 * background loop that first retries stored pending uploads. It then calls PollOnceAsync every
 * interval: check for news since _since, list up to 20 items, move _since forward, and download,
 * decrypt and announce each item not yet known. Uploads either go through a disk-backed pending
 * record that can be resumed, or straight through the chunked API. Uploaded uuids join the same
 * known set so the poller skips them, and any 401 raises Unauthorized.
 */
using System.Collections.Concurrent;
using NClip.Client.Core.Models;

namespace NClip.Client.Core.Services;

/// <summary>
/// Polls the server's <c>/clipboard/check</c> endpoint and fetches new items.
/// The caller supplies a <see cref="Func{TResult}"/> that returns the current
/// E2E password (or null when none is set); decrypted items are surfaced via
/// the <see cref="NewClipboardItemReceived"/> event.
/// </summary>
public class ClipboardSyncService : IDisposable
{
    private readonly ApiClient _api;
    private readonly Func<string?> _passwordSupplier;
    private readonly PendingUploadStore? _pendingUploads;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Used as a thread-safe set whose values are always 0, because uploads and the background poll
    /// loop can touch it from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _knownUuids = new();
    /// <summary>
    /// Timestamp string sent to the check endpoint; only items newer than this are reported.
    /// </summary>
    private string _since;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public event EventHandler<NewClipboardItemEventArgs>? NewClipboardItemReceived;
    public event EventHandler? Unauthorized;
    public event EventHandler<Exception>? SyncError;

    public ClipboardSyncService(ApiClient api, Func<string?> passwordSupplier,
        TimeSpan? pollInterval = null, PendingUploadStore? pendingUploads = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _passwordSupplier = passwordSupplier ?? throw new ArgumentNullException(nameof(passwordSupplier));
        _pendingUploads = pendingUploads;
        _interval = pollInterval ?? TimeSpan.FromSeconds(10);
        // Starts one minute before construction in UTC "yyyy-MM-dd HH:mm:ss" form, so items
        // created just before startup are still picked up.
        _since = DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>Current poll interval.</summary>
    public TimeSpan PollInterval => _interval;

    /// <summary>
    /// Marks a file as already known so it is not redelivered by the next
    /// poll. Call this right after a local upload completes so we don't
    /// re-fetch and decrypt the item we just sent.
    /// </summary>
    public void RegisterKnownUuid(string fileUuid)
    {
        // Null or empty uuids are ignored, so a missing file uuid never enters the set.
        if (!string.IsNullOrEmpty(fileUuid)) _knownUuids[fileUuid] = 0;
    }

    /// <summary>Whether we have already observed this file uuid.</summary>
    public bool IsKnown(string fileUuid) => _knownUuids.ContainsKey(fileUuid);

    public void Start(CancellationToken externalToken = default)
    {
        // Calling Start while the loop is still running does nothing.
        if (_loopTask is { IsCompleted: false }) return;
        _cts?.Dispose();
        // Linked so that either Stop or the caller's token ends the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Only signals cancellation; it does not wait for the loop task to finish.
        try { _cts?.Cancel(); } catch { /* ignore */ }
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Pending uploads are retried once, before the first poll.
        await ResumePendingUploadsAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop, while any other error is reported and polling
                // resumes after the delay.
                break;
            }
            catch (Exception ex)
            {
                Logger.Log("ClipboardSyncService loop error: " + ex.Message);
                SyncError?.Invoke(this, ex);
            }

            try
            {
                // The delay also observes the token, so Stop takes effect without waiting out the
                // interval.
                await Task.Delay(_interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Single poll step.</summary>
    public async Task PollOnceAsync(CancellationToken ct = default)
    {
        CheckResponse check;
        try
        {
            // No machine id is passed, so items from every device are checked; this device's own
            // uploads are filtered by the known set instead.
            check = await _api.CheckAsync(_since, null, ct);
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            // A 401 raises Unauthorized and returns instead of throwing, so the loop does not also
            // raise SyncError for it.
            Unauthorized?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!check.HasNew)
            return;

        ClipboardListResponse items;
        try
        {
            items = await _api.ListItemsAsync(limit: 20, ct: ct);
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            Unauthorized?.Invoke(this, EventArgs.Empty);
            return;
        }

        // _since moves forward before any item is downloaded, even if some downloads fail later in
        // this poll.
        UpdateSinceFromList(items);

        foreach (var meta in items.Items)
        {
            if (ct.IsCancellationRequested) break;
            if (_knownUuids.ContainsKey(meta.FileUuid)) continue;
            // Mark as known up-front so the same item is not handled twice.
            _knownUuids[meta.FileUuid] = 0;

            try
            {
                byte[] bytes;
                try
                {
                    bytes = await _api.GetItemBytesAsync(meta, ct);
                }
                catch (ApiException ex) when (ex.StatusCode == 401)
                {
                    Unauthorized?.Invoke(this, EventArgs.Empty);
                    // Returning ends the whole poll, and the remaining items in this list are left
                    // unmarked.
                    return;
                }

                // The password is read per item, so one set during a poll applies to the items
                // that follow.
                var password = _passwordSupplier();
                if (string.IsNullOrEmpty(password))
                {
                    Logger.Log("ClipboardSyncService: E2E password is not set; skipping decryption.");
                    continue;
                }

                ClipboardPayload payload;
                try
                {
                    payload = ClipboardPackageService.Unpack(bytes, password);
                }
                catch (Exception cryptoEx)
                {
                    // Decryption or format failures are only logged; SyncError is not raised for
                    // them.
                    Logger.Log($"Decrypt failed for {meta.FileUuid}: {cryptoEx.Message}");
                    continue;
                }

                NewClipboardItemReceived?.Invoke(this,
                    new NewClipboardItemEventArgs(payload, meta));
            }
            catch (Exception ex)
            {
                // Any other failure for one item is reported, and the loop moves on to the next
                // item.
                Logger.Log("ClipboardSyncService item fetch error: " + ex.Message);
                SyncError?.Invoke(this, ex);
            }
        }
    }

    private void UpdateSinceFromList(ClipboardListResponse list)
    {
        string? latest = null;
        foreach (var meta in list.Items)
        {
            // Ordinal comparison matches time order for fixed-width digit timestamps like the
            // initial _since format, since digits are compared left to right.
            if (latest == null || string.CompareOrdinal(meta.CreatedAt, latest) > 0)
                latest = meta.CreatedAt;
        }
        // An empty list leaves _since unchanged.
        if (!string.IsNullOrEmpty(latest))
            _since = latest;
    }

    /// <summary>
    /// Compresses + encrypts the supplied plaintext and uploads it as a
    /// <see cref="NClip.Client.Core.Models.ClipboardPayload"/>.
    /// Delegates to <see cref="UploadPayloadAsync"/>.
    /// </summary>
    public async Task<string> UploadAsync(byte[] plain, string name,
        string? machineId, string? hostName,
        CancellationToken ct = default)
    {
        // Wraps raw bytes as an Unknown payload whose metadata feeds the ContentType and
        // OriginalSize helpers; a 1500-byte input records "1500".
        var payload = new ClipboardPayload
        {
            Type = ClipboardPayloadType.Unknown,
            Data = plain,
            Preview = name,
            Metadata = {
                ["ContentType"] = "application/octet-stream",
                ["OriginalSize"] = plain.Length.ToString(),
            },
        };
        return await UploadPayloadAsync(payload, name, machineId, hostName, ct);
    }

    public async Task ResumePendingUploadsAsync(CancellationToken ct = default)
    {
        // Without a pending store there is nothing to resume.
        if (_pendingUploads is null) return;
        foreach (var record in _pendingUploads.LoadAll())
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                var response = await UploadPendingRecordAsync(record, ct);
                // A record is deleted only after the server returns the finished item, and that
                // uuid is then marked known.
                _pendingUploads.Delete(record);
                RegisterKnownUuid(response.FileUuid);
            }
            catch (ApiException ex) when (ex.StatusCode == 401)
            {
                Unauthorized?.Invoke(this, EventArgs.Empty);
                return;
            }
            catch (ApiException ex) when (ex.StatusCode == 413)
            {
                // A 413 drops the record instead of keeping it for another try, and the remaining
                // records are still processed.
                _pendingUploads.Delete(record);
                Logger.Log("Pending upload discarded after 413 for " + record.UploadId + ": " + ex.Message);
                SyncError?.Invoke(this, ex);
            }
            catch (Exception ex)
            {
                Logger.Log("Pending upload resume failed for " + record.UploadId + ": " + ex.Message);
                SyncError?.Invoke(this, ex);
                // Any other failure stops resuming, and the remaining records stay in the store
                // for the next Start.
                return;
            }
        }
    }

    /// <summary>
    /// Compresses + encrypts the supplied <see cref="ClipboardPayload"/> (which
    /// may represent text, an image, a file, or a folder) and uploads it as a
    /// binary clipboard item. Returns the new item's <c>file_uuid</c>.
    /// </summary>
    public async Task<string> UploadPayloadAsync(ClipboardPayload payload,
        string name, string? machineId, string? hostName,
        CancellationToken ct = default)
    {
        if (payload is null) throw new ArgumentNullException(nameof(payload));
        // Only a null password is rejected here; Pack receives any other value.
        var password = _passwordSupplier()
            ?? throw new InvalidOperationException("E2E password is not set; cannot encrypt clipboard.");

        // Packed once, so the same encrypted bytes are both stored in the record and uploaded.
        var encrypted = ClipboardPackageService.Pack(payload, password);
        try
        {
            ClipboardCreateResponse resp;
            if (_pendingUploads is not null)
            {
                // The record is written before the upload starts, so a failure other than 413
                // leaves it stored for ResumePendingUploadsAsync.
                var record = _pendingUploads.Create(
                    encrypted,
                    name,
                    machineId,
                    hostName,
                    ClipboardPackageService.ContentType(payload),
                    ClipboardPackageService.OriginalSize(payload));
                try
                {
                    resp = await UploadPendingRecordAsync(record, ct);
                    _pendingUploads.Delete(record);
                }
                catch (ApiException ex) when (ex.StatusCode == 413)
                {
                    _pendingUploads.Delete(record);
                    throw;
                }
            }
            else
            {
                // Without a store, CreateChunkedItemAsync generates a fresh upload id that is kept
                // nowhere, so a failed upload starts over next time.
                resp = await _api.CreateChunkedItemAsync(
                    name, encrypted, machineId, hostName,
                    ClipboardPackageService.ContentType(payload),
                    ClipboardPackageService.OriginalSize(payload),
                    ct: ct);
            }
            // The new uuid is marked known so the next poll does not download this device's own
            // item.
            RegisterKnownUuid(resp.FileUuid);
            return resp.FileUuid;
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            // Raises Unauthorized and rethrows, so the caller still sees the failure.
            Unauthorized?.Invoke(this, EventArgs.Empty);
            throw;
        }
    }

    private async Task<ClipboardCreateResponse> UploadPendingRecordAsync(
        PendingUploadRecord record, CancellationToken ct)
    {
        if (_pendingUploads is null)
            throw new InvalidOperationException("pending upload store is not configured.");
        // Reads the stored encrypted bytes; passing the record's UploadId lets the server continue
        // an existing session from its ReceivedSize.
        var encrypted = _pendingUploads.ReadData(record);
        return await _api.CreateChunkedItemAsync(
            record.Name,
            encrypted,
            record.MachineId,
            record.HostName,
            record.ContentType,
            record.OriginalSize,
            uploadId: record.UploadId,
            ct: ct);
    }
}

/// <summary>Event args carried by <see cref="ClipboardSyncService.NewClipboardItemReceived"/>.</summary>
public class NewClipboardItemEventArgs : EventArgs
{
    /// <summary>Decrypted, decompressed clipboard payload (content + metadata).</summary>
    public ClipboardPayload Payload { get; }

    /// <summary>The item's decrypted bytes; may be null if the payload has no data.</summary>
    public byte[] Data { get; }

    /// <summary>Server-side metadata (file_uuid, source device, etc.).</summary>
    public ClipboardItemMeta Meta { get; }

    public NewClipboardItemEventArgs(ClipboardPayload payload, ClipboardItemMeta meta)
    {
        Payload = payload;
        // Holds the same array as Payload.Data.
        Data = payload.Data;
        Meta = meta;
    }
}
