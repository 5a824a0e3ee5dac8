using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoRo.Core.Chat;

namespace JalnoRo.Core.Relay;

/// <summary>
/// Aracı sunucu (relay.php) istemcisi. Her rota RelayUrl'e eklenir (…/relay.php/servers);
/// cihaz kimliği ve ajan anahtarı başlıklarda gider. 4xx/5xx → <see cref="RelayException"/>.
/// </summary>
public sealed class RelayClient : IDisposable
{
    public const string DeviceHeader = "X-Device-Id", TokenHeader = "X-Agent-Token", OwnerHeader = "X-Owner-Token";

    readonly HttpClient _http;
    readonly string _base;

    RelayClient(string relayUrl, string? deviceId, string? token)
    {
        _base = relayUrl.TrimEnd('/');
        // Commands wait up to ~60 s on the relay, so the client allows more.
        _http = Http.Create(TimeSpan.FromSeconds(90), apiDefaults: true);
        if (deviceId is not null) _http.DefaultRequestHeaders.Add(DeviceHeader, deviceId);
        if (token is not null) _http.DefaultRequestHeaders.Add(TokenHeader, token);
    }

    /// <summary>Kayıtlı cihaz oturumundan istemci; adres, cihaz ya da anahtar yoksa null.</summary>
    public static RelayClient? ForAccount(AppSettings s)
    {
        var token = s.GetAgentToken();
        return string.IsNullOrWhiteSpace(s.RelayUrl) || string.IsNullOrEmpty(s.DeviceId) || string.IsNullOrEmpty(token)
            ? null : new RelayClient(s.RelayUrl, s.DeviceId, token);
    }

    /// <summary>E-posta + şifre ile giriş (oturum gerekmez).</summary>
    public static async Task<JsonNode> LoginAsync(string relayUrl, JsonObject body, CancellationToken ct)
    {
        using var c = new RelayClient(relayUrl, null, null);
        return await c.CallAsync(HttpMethod.Post, "login", body, ct) ?? new JsonObject();
    }

    // ---- account, device, team
    public async Task<List<ServerInfo>> GetServersAsync(CancellationToken ct)
        => ServerInfo.ParseList(await GetAsync("servers", ct) ?? new JsonArray());

    public async Task<JsonArray> GetCompaniesAsync(CancellationToken ct)
        => await GetAsync("companies", ct) as JsonArray ?? new JsonArray();

    public async Task<List<ServerInfo>> SetRoleAsync(string role, string? name, CancellationToken ct)
        => ServerInfo.ParseList((await PostAsync("role", new() { ["role"] = role, ["name"] = name }, ct))?["servers"] ?? new JsonArray());

    public async Task<JsonNode> GetConfigAsync(CancellationToken ct) => await GetAsync("device-config", ct) ?? new JsonObject();

    public async Task<JsonNode> GetTeamAsync(CancellationToken ct) => await GetAsync("team", ct) ?? new JsonObject();

    public Task LogoutAsync(CancellationToken ct) => PostAsync("logout", new(), ct);

    public Task SetShareAllAsync(bool on, CancellationToken ct) => PostAsync("share-all", new() { ["on"] = on }, ct);

    public Task<JsonNode?> GetShareAsync(string conversationId, CancellationToken ct)
        => GetAsync("share?conversation_id=" + Uri.EscapeDataString(conversationId), ct);

    public Task<JsonNode?> IntegrationsAsync(string? serverId, JsonObject args, CancellationToken ct)
        => PostAsync("integrations", new() { ["server_id"] = serverId, ["args"] = args.DeepClone() }, ct);

    // ---- reports from the running server
    public async Task<JsonNode> NotifyAsync(JsonObject request, CancellationToken ct)
        => await PostAsync("notify", request, ct) ?? new JsonObject();

    public async Task<JsonNode> NotifyRecipientsAsync(CancellationToken ct)
        => await GetAsync("notify/recipients", ct) ?? new JsonObject();

    public Task GuardLogAsync(string conversationId, string? owner, string text, string reason, CancellationToken ct)
        => PostAsync("guard-log", new() { ["conversation_id"] = conversationId, ["owner"] = owner, ["text"] = text, ["reason"] = reason }, ct);

    public async Task<string> OwnerTokenAsync(CancellationToken ct)
        => Json.Str(await PostAsync("owner-token", new(), ct), "token")
           ?? throw new RelayException(502, "Aracı sunucu (502): anahtar dönmedi");

    public async Task<JsonNode?> ReportUsageAsync(JsonObject limits, CancellationToken ct)
        => (await PostAsync("usage", new() { ["limits"] = limits.DeepClone() }, ct))?["usage"]?.DeepClone();

    public Task McpStatusAsync(JsonArray items, CancellationToken ct)
        => PostAsync("mcp-status", new() { ["items"] = items.DeepClone() }, ct);

    /// <param name="retry">true: the analysis will be retried (the state is not final).</param>
    public Task OnboardReportAsync(long integrationId, string state, string? error, string? summary, CancellationToken ct, bool retry = false)
        => PostAsync($"onboard/{integrationId}/report",
            new() { ["state"] = state, ["error"] = error, ["summary"] = summary, ["retry"] = retry }, ct);

    // ---- schedules
    public async Task<List<JsonObject>> SchedulesAsync(string? owner, CancellationToken ct)
        => (await GetAsync("schedules" + (owner is null ? "" : "?owner=" + Uri.EscapeDataString(owner)), ct) as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Select(x => x.DeepClone().AsObject()).ToList();

    public async Task<JsonNode> SaveScheduleAsync(JsonObject body, CancellationToken ct)
        => await PostAsync("schedules", body, ct) ?? new JsonObject();

    public async Task<JsonNode> ToggleScheduleAsync(long id, bool enabled, string? owner, CancellationToken ct)
        => await PostAsync($"schedules/{id}/toggle", new() { ["enabled"] = enabled, ["owner"] = owner }, ct) ?? new JsonObject();

    public Task DeleteScheduleAsync(long id, string? owner, CancellationToken ct)
        => PostAsync($"schedules/{id}/delete", new() { ["owner"] = owner }, ct);

    // ---- approvals and verification codes (answered by the user elsewhere)
    public async Task<JsonNode> ApprovalRequestAsync(JsonObject request, CancellationToken ct)
        => await PostAsync("approvals", request, ct) ?? new JsonObject();

    /// <summary>"approved", "rejected", "expired"; anything else means still pending.</summary>
    public async Task<string> ApprovalWaitAsync(long id, CancellationToken ct)
        => Json.Str(await GetAsync($"approvals/{id}/wait", ct), "state") ?? "pending";

    public Task ApprovalCancelAsync(long id, CancellationToken ct) => PostAsync($"approvals/{id}/cancel", new(), ct);

    public Task OnboardCodeRequestAsync(long integrationId, string hint, int timeoutMinutes, CancellationToken ct)
        => PostAsync($"onboard/{integrationId}/code", new() { ["hint"] = hint, ["timeout_minutes"] = timeoutMinutes }, ct);

    public async Task<(string state, string? code)> OnboardCodeWaitAsync(long integrationId, CancellationToken ct)
    {
        var r = await GetAsync($"onboard/{integrationId}/code/wait", ct);
        return (Json.Str(r, "state") ?? "waiting", Json.Str(r, "code"));
    }

    public Task OnboardCodeCancelAsync(long integrationId, CancellationToken ct)
        => PostAsync($"onboard/{integrationId}/code/cancel", new(), ct);

    // ---- remote chat: server side
    /// <summary>Long-poll (~20 s): commands queued for this server device + current config rev.</summary>
    public async Task<PollResult> PollAsync(CancellationToken ct)
    {
        var r = await GetAsync("poll", ct);
        var cmds = (r?["commands"] as JsonArray ?? new JsonArray()).Select(x => new RelayCommand
        {
            Id = (long)(Json.Num(x, "id") ?? 0),
            Type = Json.Str(x, "type") ?? "",
            Payload = x?["payload"]?.DeepClone() as JsonObject ?? new JsonObject(),
        }).ToList();
        return new PollResult(cmds, Json.Num(r, "config_rev") is { } rev ? (long)rev : null);
    }

    public Task CompleteAsync(long id, JsonNode? result, string? error, CancellationToken ct)
        => PostAsync("complete", new() { ["id"] = id, ["result"] = result?.DeepClone(), ["error"] = error }, ct);

    public Task PushEventAsync(string toDeviceId, string type, string? conversationId, JsonNode? data, CancellationToken ct)
        => PostAsync("push", new() { ["to"] = toDeviceId, ["event"] = type, ["conversation_id"] = conversationId, ["data"] = data?.DeepClone() }, ct);

    // ---- remote chat: client side
    /// <summary>Queues a command for the server and returns its result (409 = the server's error, 503 offline, 504 timeout).</summary>
    public async Task<JsonNode?> CommandAsync(string serverId, string type, JsonObject payload, CancellationToken ct)
        => (await PostAsync("command", new() { ["server_id"] = serverId, ["type"] = type, ["payload"] = payload.DeepClone() }, ct))?["result"]?.DeepClone();

    /// <summary>Long-poll (~20 s): events pushed to this device, [{from, event, conversation_id, data}].</summary>
    public async Task<List<JsonObject>> EventsAsync(CancellationToken ct)
        => (await GetAsync("events", ct) as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(x => x.DeepClone().AsObject()).ToList();

    // ---- files
    public async Task<string> UploadFileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("files?name=" + Uri.EscapeDataString(Path.GetFileName(path))))
        {
            Content = new StreamContent(fs),
        };
        req.Content.Headers.ContentType = new(MimeTypes.FromPath(path));
        using var resp = await _http.SendAsync(req, ct);
        return Json.Str(await ReadAsync(resp, ct), "id") ?? throw new RelayException(502, "Aracı sunucu (502): dosya kimliği dönmedi");
    }

    /// <summary>The caller disposes the stream.</summary>
    public async Task<(Stream Content, string ContentType, string Name)> OpenFileAsync(string fileId, CancellationToken ct)
    {
        var resp = await _http.GetAsync(Url("files/" + Uri.EscapeDataString(fileId)), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            using (resp) await ReadAsync(resp, ct); // throws
        var h = resp.Content.Headers;
        var name = (h.ContentDisposition?.FileNameStar ?? h.ContentDisposition?.FileName)?.Trim('"');
        return (await resp.Content.ReadAsStreamAsync(ct), h.ContentType?.MediaType ?? "application/octet-stream",
            string.IsNullOrWhiteSpace(name) ? fileId : Path.GetFileName(name));
    }

    // ---- cross-server tool calls on behalf of a chat owner
    public async Task<JsonArray> XopServersAsync(string ownerToken, CancellationToken ct)
        => await CallAsync(HttpMethod.Get, "xop/servers", null, ct, ownerToken) as JsonArray ?? new JsonArray();

    public async Task<JsonNode?> XopCallAsync(string ownerToken, string serverId, string tool, JsonObject args, CancellationToken ct)
        => (await CallAsync(HttpMethod.Post, "xop/call", new JsonObject { ["server_id"] = serverId, ["tool"] = tool, ["args"] = args.DeepClone() },
            ct, ownerToken))?["result"]?.DeepClone();

    public void Dispose() => _http.Dispose();

    // ---- transport
    string Url(string route) => _base + "/" + route;

    Task<JsonNode?> GetAsync(string route, CancellationToken ct) => CallAsync(HttpMethod.Get, route, null, ct);

    Task<JsonNode?> PostAsync(string route, JsonObject body, CancellationToken ct) => CallAsync(HttpMethod.Post, route, body, ct);

    async Task<JsonNode?> CallAsync(HttpMethod method, string route, JsonObject? body, CancellationToken ct, string? ownerToken = null)
    {
        using var req = new HttpRequestMessage(method, Url(route));
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (ownerToken is not null) req.Headers.Add(OwnerHeader, ownerToken);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync(resp, ct);
    }

    /// <summary>
    /// The JSON body (null when empty). 4xx/5xx, or a body that is not JSON, → RelayException
    /// "…(status): detail"; an error without a JSON body is NotJson.
    /// </summary>
    static async Task<JsonNode?> ReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct);
        var status = (int)resp.StatusCode;
        JsonNode? node = null;
        var isJson = true;
        try { if (!string.IsNullOrWhiteSpace(text)) node = JsonNode.Parse(text); }
        catch (JsonException) { isJson = false; }
        if (status < 400 && isJson) return node;
        var detail = Json.Str(node, "error") ?? Json.Str(node, "message") ?? (text.Trim().Length > 0 ? Json.Clip(text.Trim(), 200) : resp.ReasonPhrase);
        throw new RelayException(status, $"Aracı sunucu ({status}): {detail}") { NotJson = !isJson || node is null };
    }
}
