using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Relay;

namespace JalnoRo.Desktop;

/// <summary>
/// Seçili sunucuyla uzak sohbet: komutlar aracı sunucu üzerinden sunucuya gider, sunucunun tur
/// olayları geri gelip <c>emit</c> ile arayüze iletilir. İstemciyi (<see cref="RelayClient"/>) sahiplenir.
/// </summary>
public sealed class RemoteChat : IDisposable
{
    public const string FileUrlPrefix = "https://remote.jalnoro/file/";

    private readonly RelayClient _rc;
    private readonly Action<string, string?, JsonNode?> _emit;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, (byte[] Data, string Type)> _files = new();
    private readonly object _gate = new();
    private int _lostStatus = -1;

    public string ServerId { get; }
    public string ServerName { get; }
    /// <summary>The server is online (server list, or the last command reached it).</summary>
    public bool Online { get; private set; }
    /// <summary>The relay accepts this device's event stream.</summary>
    public bool Connected { get; private set; }
    /// <summary>False until the first server check has answered.</summary>
    public bool StateKnown { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>The server's disk snapshot, when its conversation list carries one.</summary>
    public JsonNode? Disk { get; private set; }

    public event Action? StateChanged;

    public RemoteChat(RelayClient client, string serverId, string serverName, Action<string, string?, JsonNode?> emit)
    {
        _rc = client;
        ServerId = serverId;
        ServerName = serverName;
        _emit = emit;
        _ = Task.Run(EventLoopAsync);
    }

    // ---- commands
    public async Task<JsonArray> ListAsync()
    {
        var r = await CommandAsync("conv_list", new JsonObject());
        if (r?["disk"] is JsonNode disk) Disk = disk.DeepClone();
        return FileUrls(r?["conversations"]) as JsonArray ?? new JsonArray();
    }

    public async Task<JsonNode?> GetAsync(string conversationId)
        => FileUrls((await CommandAsync("conv_get", null, conversationId))?["conversation"]);

    /// <summary>Uploads the attachments, starts the turn on the server and returns its conversation id.</summary>
    public async Task<string?> SendAsync(string? conversationId, string text, List<string> attachmentPaths, string? model, string? clientRef)
    {
        var ids = new JsonArray();
        var names = new JsonArray();
        foreach (var path in attachmentPaths)
        {
            try { ids.Add(await _rc.UploadFileAsync(path, _cts.Token)); }
            catch (RelayException ex) { throw new InvalidOperationException(Path.GetFileName(path) + ": " + ex.UserMessage, ex); }
            names.Add(Path.GetFileName(path));
        }
        var payload = new JsonObject { ["conversation_id"] = conversationId, ["text"] = text, ["file_ids"] = ids, ["file_names"] = names };
        if (!string.IsNullOrWhiteSpace(model)) payload["model"] = model;
        if (!string.IsNullOrEmpty(clientRef)) payload["client_ref"] = clientRef;
        return Json.Str(await CommandAsync("chat_send", payload), "conversation_id");
    }

    public Task CancelAsync(string conversationId) => CommandAsync("chat_cancel", null, conversationId);

    public Task RenameAsync(string conversationId, string title)
        => CommandAsync("conv_rename", new JsonObject { ["title"] = title }, conversationId);

    public Task DeleteAsync(string conversationId) => CommandAsync("conv_delete", null, conversationId);

    public Task<JsonNode?> ShareAsync(string conversationId, string mode, JsonArray members)
        => CommandAsync("conv_share", new JsonObject { ["mode"] = mode, ["members"] = members.DeepClone() }, conversationId);

    /// <summary>Downloads a server file into the staging folder and returns its local path.</summary>
    public async Task<string> DownloadAsync(string remoteFileId, string fileName)
    {
        var (stream, _) = await FetchAsync(remoteFileId);
        var path = AppPaths.UniquePath(AppPaths.StagingDir, fileName);
        await using (var fs = File.Create(path)) await stream.CopyToAsync(fs);
        return path;
    }

    /// <summary>A server file by id (kept in memory for the page's repeated image loads).</summary>
    public async Task<(Stream Content, string ContentType)> FetchAsync(string fileId)
    {
        if (!_files.TryGetValue(fileId, out var f))
        {
            try
            {
                var (content, type, _) = await _rc.OpenFileAsync(fileId, _cts.Token).ConfigureAwait(false);
                using var ms = new MemoryStream();
                await using (content) await content.CopyToAsync(ms, _cts.Token).ConfigureAwait(false);
                f = (ms.ToArray(), type);
            }
            catch (RelayException ex) { throw new InvalidOperationException(ex.UserMessage, ex); }
            if (_files.Count >= 64) _files.Clear();
            _files[fileId] = f;
        }
        return (new MemoryStream(f.Data, writable: false), f.Type);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _rc.Dispose();
    }

    // ---- relay
    private async Task<JsonNode?> CommandAsync(string type, JsonObject? payload, string? conversationId = null)
    {
        payload ??= new JsonObject();
        if (conversationId is not null) payload["conversation_id"] = conversationId;
        try
        {
            var r = await _rc.CommandAsync(ServerId, type, payload, _cts.Token);
            SetState(online: true, Connected, null);
            return r;
        }
        catch (RelayException ex)
        {
            // 503: the server is offline; 504: it did not answer in time. 409 carries the server's own error.
            if (ex.StatusCode is 503 or 504) SetState(online: false, Connected, ex.UserMessage);
            // The relay's status stays in the inner exception (MacHost looks for 426 there).
            throw new InvalidOperationException(ex.UserMessage, ex);
        }
    }

    /// <summary>Long-polls the events pushed to this device and passes the server's ones on.</summary>
    private async Task EventLoopAsync()
    {
        var ct = _cts.Token;
        var checkedAt = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The server's online flag comes from the server list, re-read every minute.
                if (DateTime.UtcNow - checkedAt > TimeSpan.FromMinutes(1))
                {
                    var srv = (await _rc.GetServersAsync(ct)).FirstOrDefault(x => x.Id == ServerId);
                    checkedAt = DateTime.UtcNow;
                    SetState(srv?.Online == true, true, srv is null ? "Sunucu hesapta bulunamadı." : null);
                }
                var events = await _rc.EventsAsync(ct);
                _lostStatus = -1;
                if (!Connected) SetState(Online, true, null);
                foreach (var e in events)
                {
                    var type = Json.Str(e, "event");
                    if (type is null || Json.Str(e, "from") is { } from && from != ServerId) continue;
                    _emit(type, Json.Str(e, "conversation_id"), FileUrls(e["data"]?.DeepClone()));
                }
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                var status = (ex as RelayException)?.StatusCode ?? 0;
                SetState(Online, false, ex is RelayException rex ? rex.UserMessage : "Aracı sunucuya ulaşılamadı: " + ex.Message);
                // A lost or refused connection is told to the page once, with the relay's status
                // (401 revoked, 426 outdated; 0 when the relay did not answer at all).
                if (status != _lostStatus)
                {
                    _lostStatus = status;
                    _emit("remote.lost", null, new JsonObject { ["status"] = status, ["message"] = LastError });
                }
                checkedAt = DateTime.MinValue;
                try { await Task.Delay(status >= 400 && status < 500 ? 30_000 : 3_000, ct); } catch { break; }
            }
        }
    }

    private void SetState(bool online, bool connected, string? error)
    {
        lock (_gate)
        {
            if (StateKnown && Online == online && Connected == connected && LastError == error) return;
            (Online, Connected, LastError, StateKnown) = (online, connected, error, true);
        }
        if (!_cts.IsCancellationRequested) StateChanged?.Invoke();
    }

    /// <summary>Gives every attachment with a server file id its URL, which the page loads through MacHost.</summary>
    private static JsonNode? FileUrls(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            if (Json.Str(o, "remoteFileId") is { Length: > 0 } id && o["url"] is null) o["url"] = FileUrlPrefix + Uri.EscapeDataString(id);
            foreach (var (_, v) in o.ToList()) FileUrls(v);
        }
        else if (node is JsonArray a) foreach (var v in a) FileUrls(v);
        return node;
    }
}
