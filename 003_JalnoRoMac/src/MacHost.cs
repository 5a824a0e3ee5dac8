/*
 * Connects a web page hosted in a Photino window to a relay-backed remote chat service on macOS.
 * JSON commands arrive through OnMessage and are dispatched by HandleAsync on thread-pool tasks.
 * Each result or error goes back with the request's id as replyTo, while unsolicited events go out
 * through Emit; both reach the page through Post on the window's UI thread. Account state lives in
 * SettingsStore and is re-read on most calls, while the single RemoteChat for the selected server
 * is held in _remote under _remoteGate and rebuilt by Remote() when the sign-in or selection
 * changes. Two loops started by the constructor refresh the account every 10 minutes and check for
 * updates every 3 hours until Dispose cancels _cts.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Chat;
using JalnoRo.Core.Relay;
using JalnoRo.Desktop;
using Photino.NET;

namespace JalnoRo.Mac;

/// <summary>macOS köprüsü: web arayüzünden gelen komutları uygular, olayları eter.</summary>
internal sealed class MacHost : IDisposable
{
    /// <summary>
    /// Post rewrites remote file links in every outgoing message to this scheme, so the page
    /// requests them with it rather than over https.
    /// </summary>
    public const string RemoteScheme = "jalnoro-remote";

    /// <summary>
    /// Relay endpoint used at sign-in unless the loopback environment override is set; whichever
    /// URL is used is saved as RelayUrl in settings.
    /// </summary>
    private const string DefaultRelayUrl = "https://relay-host.example/jalnoro/relay.php";
    /// <summary>
    /// Only used by the openSubscribe command, which opens it in the system browser.
    /// </summary>
    private const string SubscribeUrl = "https://relay-host.example/jalnoro#paketler";

    /// <summary>
    /// Owned window; every call that touches it from a background task goes through _window.Invoke.
    /// </summary>
    private readonly PhotinoWindow _window;
    /// <summary>
    /// Chat client for the currently selected server, built lazily; it is read, replaced and
    /// disposed only while _remoteGate is held.
    /// </summary>
    private RemoteChat? _remote;
    private readonly object _remoteGate = new();
    /// <summary>
    /// Cancelled by Dispose; it stops both background loops and is passed to relay calls so
    /// in-flight requests end with the host.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Last update-check result, or null before the first check or when the checker returned null;
    /// it feeds UpdateNode.
    /// </summary>
    private MacUpdateInfo? _update;
    /// <summary>
    /// Volatile because it is read by commands and loops on several threads; it is set when an
    /// install starts and reset only if the install fails.
    /// </summary>
    private volatile bool _updating;
    /// <summary>
    /// Start value MinValue makes the first non-forced CheckUpdateAsync pass the one-minute
    /// throttle.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;

    /// <summary>
    /// The constructor returns at once; both loops run detached and begin with their own delay (1.5
    /// s and 10 s).
    /// </summary>
    public MacHost(PhotinoWindow window)
    {
        _window = window;
        // The refresh loop and the update loop share nothing but settings, the update fields and
        // _cts.
        _ = Task.Run(RefreshLoopAsync);
        _ = Task.Run(UpdateLoopAsync);
    }

    /// <summary>
    /// Returns immediately and handles each message on its own task, so several commands can run at
    /// once and replies can arrive out of order; the page matches them by replyTo.
    /// </summary>
    public void OnMessage(string json)
    {
        _ = Task.Run(async () =>
        {
            JsonNode? request;
            // Malformed JSON is dropped without any reply, since there is no id to answer.
            try { request = JsonNode.Parse(json); } catch { return; }
            // The id is copied before the command runs, so failures are answered too; a missing id
            // gives a null replyTo.
            var reply = new JsonObject { ["replyTo"] = Json.Num(request, "id") };
            var cmd = Json.Str(request, "cmd") ?? "";
            try
            {
                // A missing or non-object args value becomes an empty object, so handlers can read
                // keys without null checks.
                reply["data"] = await HandleAsync(cmd, request?["args"] as JsonObject ?? new JsonObject());
                reply["ok"] = true;
            }
            catch (Exception ex)
            {
                // A 426 anywhere in the exception chain starts a throttled update check in the
                // background; the error is still returned to the page.
                if (IsOutdated(ex)) _ = CheckUpdateAsync();
                Log.Warn($"Köprü komutu '{cmd}' hata: {ex.Message}");
                reply["ok"] = false;
                reply["error"] = ex.Message;
            }
            Post(reply);
        });
    }

    /// <summary>
    /// Serializes once and rewrites every occurrence of the remote file base address to the same
    /// path under RemoteScheme before sending.
    /// </summary>
    private void Post(JsonObject msg)
    {
        var text = msg.ToJsonString().Replace("https://remote.jalnoro/", RemoteScheme + "://remote.jalnoro/");
        // The send is marshalled onto the UI thread; any failure is logged and swallowed, so a
        // lost message never faults the calling task.
        try { _window.Invoke(() => _window.SendWebMessage(text)); }
        catch (Exception ex) { Log.Warn("SendWebMessage: " + ex.Message); }
    }

    /// <summary>Sunucu 426 döndürdüyse istemci sürümü eskidir.</summary>
    private static bool IsOutdated(Exception? ex)
    {
        // Walks the InnerException chain, so a RelayException with status 426 wrapped inside
        // another exception is still found; for example an InvalidOperationException around it
        // returns true.
        for (; ex is not null; ex = ex.InnerException)
            if (ex is RelayException rex && rex.StatusCode == 426) return true;
        return false;
    }

    /// <summary>
    /// Applies side effects before posting: a remote.lost event with status 426 starts an update
    /// check, and a usage.updated event stores its usage object so later status snapshots report
    /// it.
    /// </summary>
    private void Emit(string type, string? convId, JsonNode? data)
    {
        if (type == "remote.lost" && Json.Num(data, "status") == 426) _ = CheckUpdateAsync();
        if (type == "usage.updated" && data?["usage"] is JsonObject usage)
        {
            // A failed settings write is swallowed so the event itself is still posted.
            try
            {
                var usageJson = usage.ToJsonString();
                SettingsStore.Update(x => x.UsageJson = usageJson);
            }
            catch { }
        }
        // Null data is sent as an empty object, so the page always receives an object.
        Post(new JsonObject
        {
            ["event"] = type,
            ["conversationId"] = convId,
            ["data"] = data ?? new JsonObject()
        });
    }

    /// <summary>
    /// All exceptions are swallowed, which is what lets callers discard the returned task with "_
    /// =".
    /// </summary>
    private async Task PushStatusAsync()
    {
        try { Emit("status", null, await BuildStatusAsync()); }
        catch { }
    }

    /// <summary>
    /// Builds but does not throw the exception; callers write "throw NotOnMac(...)" so the switch
    /// sees the throw.
    /// </summary>
    private static Exception NotOnMac(string what)
        => new InvalidOperationException(what + " Mac istemcisinde yoktur; yapay zeka seçili Windows sunucuda çalışır.");

    // ==================== komutlar ====================
    private async Task<JsonNode?> HandleAsync(string cmd, JsonObject a)
    {
        // Each case returns the node placed in the reply's data field, or null for commands
        // without a result; any exception turns into ok=false with its message, and an unknown
        // command throws.
        switch (cmd)
        {
            // ---- Oturum ----
            case "init":
            {
                // Status and conversation list are merged into one reply; SafeRemoteList turns any
                // server failure into an empty list, so init itself does not fail because of the
                // server.
                var status = await BuildStatusAsync();
                status["conversations"] = await SafeRemoteList();
                return status;
            }
            case "getStatus":
                return await BuildStatusAsync();

            // ---- Uzak sohbetler ----
            case "listConversations":
            {
                // With no usable remote this returns an empty array instead of throwing, unlike
                // getConversation, which requires a selected server.
                var remote = Remote();
                return remote is null ? new JsonArray() : await remote.ListAsync();
            }
            case "getConversation":
                return await RemoteOrThrow().GetAsync(Json.Str(a, "id") ?? "");
            case "send":
            {
                // The remote is resolved before detaching, so a missing server selection fails the
                // command right away; the send itself runs detached and the command returns null
                // at once.
                var remote = RemoteOrThrow();
                var text = Json.Str(a, "text") ?? "";
                // Non-string and empty entries are dropped; a missing attachments array gives an
                // empty list.
                var atts = (a["attachments"] as JsonArray)?.Select(x => Json.AsStr(x))
                               .Where(x => !string.IsNullOrEmpty(x)).Cast<string>().ToList()
                           ?? new List<string>();
                var convId = Json.Str(a, "conversationId");
                var clientRef = Json.Str(a, "clientRef");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // A blank or whitespace-only conversationId is passed as null; the model
                        // is read from the args object inside the detached task.
                        await remote.SendAsync(string.IsNullOrWhiteSpace(convId) ? null : convId,
                                               text, atts, Json.Str(a, "model"), clientRef);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"Sunucuya gönderilemedi: {ex.Message}");
                        // A failed send is reported later as a send.failed event carrying the
                        // clientRef, so the page can tie the error to the message it sent.
                        Emit("send.failed", convId, new JsonObject { ["text"] = ex.Message, ["clientRef"] = clientRef });
                    }
                });
                return null;
            }
            case "cancel":
                await RemoteOrThrow().CancelAsync(Json.Str(a, "conversationId") ?? "");
                return null;
            case "renameConversation":
                await RemoteOrThrow().RenameAsync(Json.Str(a, "id") ?? "", Json.Str(a, "title") ?? "");
                return null;
            case "deleteConversation":
                await RemoteOrThrow().DeleteAsync(Json.Str(a, "id") ?? "");
                return null;
            // Accepted and ignored on this client.
            case "setConversationModel":
                return null;
            case "setShare":
                // The sharing mode defaults to "none" and the member list defaults to empty when
                // absent.
                return await RemoteOrThrow().ShareAsync(Json.Str(a, "id") ?? "",
                                                        Json.Str(a, "mode") ?? "none",
                                                        a["members"] as JsonArray ?? new JsonArray());

            // ---- Sunucu / hesap ----
            case "getServers":
            {
                // GetServersAsync also reconciles the saved selection, so a status push follows in
                // the background to reflect any change.
                var list = await GetServersAsync();
                _ = PushStatusAsync();
                return ServersNode(list);
            }
            case "selectServer":
            {
                // The list is fetched again so only a server the relay currently reports can be
                // chosen, and this device's own id is rejected.
                var id = Json.Str(a, "id") ?? "";
                var servers = await GetServersAsync();
                var srv = servers.FirstOrDefault(x => x.Id == id)
                          ?? throw new InvalidOperationException("Sunucu bulunamadı. Listeyi yenileyin.");
                var self = SettingsStore.Load().DeviceId;
                if (srv.Id == self)
                    throw new InvalidOperationException("Bu bilgisayar sunucu olamaz.");
                SettingsStore.Update(x =>
                {
                    x.SelectedServerId = srv.Id;
                    x.SelectedServerName = srv.Name;
                });
                // Called only for its side effect: it disposes the old chat and builds one for the
                // new selection before the status is pushed.
                Remote();
                await PushStatusAsync();
                // Settings are reloaded so the returned node shows selected=true for the new
                // server.
                return ServerNode(srv, SettingsStore.Load());
            }
            case "makeServer":
                throw NotOnMac("Sunucu rolü");
            case "makeClient":
                // No role change happens here; the device stays a client and only the current
                // server list is returned.
                return ServersNode(await GetServersAsync());
            case "renameDevice":
            {
                // The name is trimmed and must keep at least 2 characters; the relay is updated
                // first and the local name only after that call succeeds.
                var name = (Json.Str(a, "name") ?? "").Trim();
                if (name.Length < 2) throw new InvalidOperationException("Ad en az 2 karakter olmalı.");
                // Each command creates its own RelayClient from the stored account and disposes it
                // when the call ends.
                using (var rc = Account()) await rc.SetRoleAsync("client", name, _cts.Token);
                SettingsStore.Update(x => x.DeviceName = name);
                await PushStatusAsync();
                return null;
            }

            // ---- Entegrasyon / paylaşım / planlanmış görevler ----
            case "integrations":
            {
                using var rc = Account();
                // The page's args are passed through unchanged together with the selected server
                // id, which may be null.
                return await rc.IntegrationsAsync(SettingsStore.Load().SelectedServerId, a, _cts.Token);
            }
            case "getTeam":
                return await TeamNodeAsync();
            case "setShareAll":
            {
                // After changing the flag the fresh team view is returned, so the page never shows
                // a stale value.
                using (var rc = Account()) await rc.SetShareAllAsync(Json.Bool(a, "on"), _cts.Token);
                return await TeamNodeAsync();
            }
            case "getShare":
            {
                using var rc = Account();
                return await rc.GetShareAsync(Json.Str(a, "id") ?? "", _cts.Token);
            }
            case "schedList":
            {
                using var rc = Account();
                var list = await rc.SchedulesAsync(null, _cts.Token);
                return new JsonArray(list.Select(x => (JsonNode?)x).ToArray());
            }
            case "schedToggle":
            {
                using var rc = Account();
                // A missing id becomes 0 and a missing enabled flag is taken as whatever Json.Bool
                // returns for an absent key.
                return await rc.ToggleScheduleAsync((long)(Json.Num(a, "id") ?? 0), Json.Bool(a, "enabled"), null, _cts.Token);
            }
            case "schedDelete":
            {
                using var rc = Account();
                await rc.DeleteScheduleAsync((long)(Json.Num(a, "id") ?? 0), null, _cts.Token);
                return null;
            }

            // ---- Belgeler ----
            case "pickFiles":
            {
                // The file dialog must run on the UI thread; InvokeUi runs it there and returns a
                // task this handler can await.
                var files = await InvokeUi(() =>
                    _window.ShowOpenFile("Dosya veya görsel ekle", multiSelect: true));
                // A cancelled dialog gives null, which is treated as no files and returns an empty
                // array.
                return StageFiles(files ?? Array.Empty<string>());
            }
            case "dropFiles":
                // Mac istemcisinde web sayfası dosyanın tam yolunu bilemez; pickFiles kullanılır.
                return new JsonArray();
            case "stageData":
            {
                // Bellekteki dosya (panoya yapıştırılan görsel).
                var bytes = Convert.FromBase64String(Json.Str(a, "data") ?? "");
                // The size is checked after decoding, so the limit is 50 × 1024 × 1024 =
                // 52,428,800 decoded bytes; invalid base64 throws a FormatException first, which
                // becomes ok=false.
                if (bytes.Length > 50 * 1024 * 1024) throw new InvalidOperationException("Dosya 50 MB sınırını aşıyor.");
                // The file is written under the staging directory at the path UniquePath returns,
                // with "dosya.bin" as the name when none is given.
                var path = AppPaths.UniquePath(AppPaths.StagingDir, Json.Str(a, "name") ?? "dosya.bin");
                await File.WriteAllBytesAsync(path, bytes);
                return AttachmentNode(path);
            }
            case "openPath":
            {
                // With a remote file id the file is downloaded and opened locally; its name falls
                // back to the file name of path, then to "dosya".
                if (!string.IsNullOrEmpty(Json.Str(a, "remoteFileId")))
                {
                    var remote0 = RemoteOrThrow();
                    var local = await remote0.DownloadAsync(Json.Str(a, "remoteFileId")!, Json.Str(a, "name") ?? Path.GetFileName(Json.Str(a, "path") ?? "dosya"));
                    OpenWithSystem(local);
                    return null;
                }
                var path = Json.Str(a, "path") ?? "";
                // Yalnızca bu istemcinin hazırladığı geçici dosyalar açılır.
                if (!File.Exists(path) || !IsInStagingDir(path))
                    throw new InvalidOperationException("Bu dosya sunucu bilgisayarındadır ve buradan açılamaz.");
                OpenWithSystem(path);
                return null;
            }
            case "openFolder":
                // Always fails on this client, since chat folders exist only on the server
                // machine.
                throw new InvalidOperationException("Sohbet dosyaları sunucu bilgisayarındadır.");

            // ---- Gezinme ----
            case "openUrl":
                // OpenExternal ignores anything that is not an absolute http, https or mailto
                // address.
                OpenExternal(Json.Str(a, "url") ?? "");
                return null;
            case "openSubscribe":
                OpenExternal(SubscribeUrl);
                return null;

            // ---- Ayarlar ----
            case "getSettings":
                return BuildSettings();
            case "saveSettings":
                // Only the model is stored; any other settings keys sent by the page are ignored.
                SettingsStore.Update(s => s.Model = Json.Str(a, "model") ?? "");
                return null;
            case "signIn":
                return await SignInAsync(a);
            case "signOut":
            {
                // The chat is dropped first so nothing keeps using the account; the relay logout
                // is best-effort and the local session is cleared whether or not it succeeds.
                DisposeRemote();
                try
                {
                    using var rc = Account();
                    await rc.LogoutAsync(_cts.Token);
                }
                catch (Exception ex) { Log.Warn("Sunucuda çıkış yapılamadı: " + ex.Message); }
                // Passing null also clears any earlier reason text.
                ClearSession(null);
                await PushStatusAsync();
                return null;
            }
            case "refreshAccount":
                // The refresh result is ignored; current settings are returned even when the
                // refresh failed.
                await RefreshConfigAsync();
                return BuildSettings();
            case "getUpdate":
                // Null when no newer version is known.
                return UpdateNode();
            case "checkUpdate":
                await CheckUpdateAsync(force: true);
                return UpdateNode();
            case "startUpdate":
                await StartUpdateAsync();
                return null;
            // Both relay toggles are accepted as no-ops on this client.
            case "relayDisable":
            case "relayEnable":
                return null;

            // ---- Windows'a özel (Mac'te karşılığı yok) ----
            case "restartService":
                throw NotOnMac("Arka plan servisi");
            case "getArso":
                // Fixed placeholder values, since this feature exists only on Windows.
                return new JsonObject { ["state"] = "unknown", ["label"] = "—" };
            case "openArso":
            case "rerunSetup":
                throw NotOnMac("Bu ayar");

            default:
                throw new InvalidOperationException("Bilinmeyen komut: " + cmd);
        }
    }

    // ==================== Uzak sohbet ====================
    private RemoteChat? Remote()
    {
        // Settings are loaded outside the lock and the decision is made inside it: no sign-in or
        // no selection disposes any chat and returns null; a chat for the same server id is
        // reused; otherwise the old chat is disposed and a new one is built. For example,
        // switching the selection from server A to B disposes A's chat and creates one for B.
        var s = SettingsStore.Load();
        lock (_remoteGate)
        {
            if (!s.IsSignedIn || string.IsNullOrEmpty(s.SelectedServerId)) { DisposeRemoteLocked(); return null; }
            if (_remote is not null && _remote.ServerId == s.SelectedServerId) return _remote;
            DisposeRemoteLocked();
            var rc = RelayClient.ForAccount(s);
            // When no RelayClient can be built, null is returned with _remote already cleared.
            if (rc is null) return null;
            // The server name falls back to "Sunucu"; the chat reports its events through Emit,
            // and each state change schedules a status push.
            var chat = new RemoteChat(rc, s.SelectedServerId, s.SelectedServerName ?? "Sunucu", Emit);
            chat.StateChanged += () => _ = PushStatusAsync();
            _remote = chat;
            Log.Info($"Sunucu: {chat.ServerName} ({chat.ServerId})");
            return chat;
        }
    }

    /// <summary>
    /// Used by commands that cannot work without a server; the message asks the user to choose one.
    /// </summary>
    private RemoteChat RemoteOrThrow()
        => Remote() ?? throw new InvalidOperationException("Önce bağlanılacak sunucuyu seçin.");

    private void DisposeRemote()
    {
        lock (_remoteGate) DisposeRemoteLocked();
    }

    /// <summary>
    /// The caller must already hold _remoteGate; Remote() calls this from inside its own lock.
    /// </summary>
    private void DisposeRemoteLocked()
    {
        _remote?.Dispose();
        _remote = null;
    }

    /// <summary>
    /// Used by init so a server failure is logged and shown as an empty list instead of failing the
    /// whole command.
    /// </summary>
    private async Task<JsonNode?> SafeRemoteList()
    {
        try
        {
            var remote = Remote();
            return remote is null ? new JsonArray() : await remote.ListAsync();
        }
        catch (Exception ex) { Log.Warn("Sunucudan sohbetler alınamadı: " + ex.Message); return new JsonArray(); }
    }

    /// <summary>Uzak dosya adreslerini (…/file/{id}) sunucudan indirip web arayüzüne verir.</summary>
    public Stream ServeRemoteFile(string url, out string contentType)
    {
        // The generic content type and an empty stream are returned whenever the file cannot be
        // served.
        contentType = "application/octet-stream";
        try
        {
            var uri = new Uri(url);
            // The URL path is split on '/'; for example "/file/abc%20d" gives ["file","abc%20d"],
            // and the second part is unescaped to the id "abc d".
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            var remote = Remote();
            // An empty stream is returned when no remote is available or the path is not of the
            // form file/{id}.
            if (remote is null || parts.Length < 2 || parts[0] != "file") return new MemoryStream();
            // Blocks the calling thread until the fetch completes; any failure is logged and
            // answered with an empty stream.
            var (ms, ct) = remote.FetchAsync(Uri.UnescapeDataString(parts[1])).GetAwaiter().GetResult();
            contentType = ct;
            return ms;
        }
        catch (Exception ex) { Log.Warn("Uzak dosya alınamadı: " + ex.Message); return new MemoryStream(); }
    }

    // ==================== Hesap / oturum ====================
    private static RelayClient Account()
        => RelayClient.ForAccount(SettingsStore.Load())
           ?? throw new InvalidOperationException("Önce jalnoRo hesabıyla giriş yapın.");

    /// <summary>E-posta + şifre → hesaba bağlı cihaz anahtarı + abonelik yapılandırması.</summary>
    private async Task<JsonNode?> SignInAsync(JsonObject a)
    {
        // The email is trimmed but the password is used exactly as entered; both must be
        // non-empty, at most 190 and 256 characters.
        var email = (Json.Str(a, "email") ?? "").Trim();
        var password = Json.Str(a, "password") ?? "";
        if (email.Length == 0 || password.Length == 0) throw new InvalidOperationException("E-posta ve şifrenizi girin.");
        if (email.Length > 190 || password.Length > 256) throw new InvalidOperationException("E-posta veya şifre geçersiz.");

        // The body identifies this Mac by the saved or host name and by the hashed MachineId, and
        // always registers it as a client.
        var body = new JsonObject
        {
            ["email"] = email,
            ["password"] = password,
            ["name"] = MachineName(),
            ["machine_id"] = MachineId(),
            ["role"] = "client",
            ["info"] = new JsonObject
            {
                ["host"] = Environment.MachineName,
                ["user"] = Environment.UserName,
                ["os"] = "macOS " + Environment.OSVersion.Version,
                ["app_version"] = Program.Version
            }
        };
        // A subscription id is sent, as a long, only when it is positive.
        if (Json.Num(a, "subscriptionId") is { } sid && sid > 0) body["subscription_id"] = (long)sid;

        // JALNORO_RELAY_URL (http loopback only) points tests and local runs at a relay on this machine.
        var relay = JalnoRo.Core.Update.UpdateService.LoopbackSetting("JALNORO_RELAY_URL") ?? DefaultRelayUrl;
        JsonNode node;
        // Relay errors keep the relay's own message; any other failure is reported as a connection
        // error.
        try { node = await RelayClient.LoginAsync(relay, body, _cts.Token); }
        catch (RelayException ex) { throw new InvalidOperationException(ex.Message); }
        catch (Exception ex) { throw new InvalidOperationException("Sunucuya bağlanılamadı: " + ex.Message); }

        // When a subscription must be chosen, nothing is stored and the page gets the account's
        // subscriptions; the package defaults to the product name and maxDevices defaults to 1.
        if (node["need_subscription"]?.GetValue<bool>() == true)
        {
            return new JsonObject
            {
                ["needSubscription"] = true,
                ["message"] = Json.Str(node, "error"),
                ["subscriptions"] = new JsonArray((node["subscriptions"] as JsonArray ?? new JsonArray())
                    .Select(x => (JsonNode?)new JsonObject
                    {
                        ["id"] = Json.Num(x, "id"),
                        ["package"] = Json.Str(x, "package") ?? "jalnoRo",
                        ["status"] = Json.Str(x, "status"),
                        ["devices"] = Json.Num(x, "devices"),
                        ["maxDevices"] = Json.Num(x, "max_devices") ?? 1
                    }).ToArray())
            };
        }

        var deviceId = Json.Str(node, "device_id");
        var agentToken = Json.Str(node, "agent_token");
        // Both values are required, and the check runs before anything is saved, so an incomplete
        // reply leaves the old state untouched.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(agentToken))
            throw new InvalidOperationException("Sunucu yanıtı eksik.");

        // The agent token is stored through AppSettings.SetAgentToken, apart from the other
        // settings fields written below.
        AppSettings.SetAgentToken(agentToken);
        SettingsStore.Update(x =>
        {
            x.RelayUrl = relay;
            x.DeviceId = deviceId;
            // Uses the same device name that was sent in the login body.
            x.DeviceName = Json.Str(body, "name") ?? Environment.MachineName;
            x.AccountEmail = Json.Str(node["account"], "email") ?? email;
            x.AccountName = Json.Str(node["account"], "name");
            ApplyConfig(x, node["config"]);
        });

        // Reporting the client role is best-effort; sign-in still succeeds if it fails.
        try
        {
            using var rc0 = Account();
            await rc0.SetRoleAsync("client", null, _cts.Token);
        }
        catch (Exception ex) { Log.Warn("Rol bildirilemedi: " + ex.Message); }

        // The server list from the login reply is reconciled with the saved selection, then
        // Remote() builds the chat for whatever remains selected.
        var servers = ServerInfo.ParseList(node["servers"]);
        KeepValidSelection(servers);
        Remote();
        await PushStatusAsync();
        Log.Info($"Giriş yapıldı: {email} (cihaz {deviceId})");
        var s = SettingsStore.Load();
        // needServer tells the page whether the user still has to pick a server.
        return new JsonObject
        {
            ["ok"] = true,
            ["role"] = "client",
            ["needServer"] = string.IsNullOrEmpty(s.SelectedServerId),
            ["servers"] = ServersNode(servers)
        };
    }

    /// <summary>
    /// Every fetch of the list also reconciles the saved selection, so callers get the list with
    /// the selection already fixed.
    /// </summary>
    private async Task<List<ServerInfo>> GetServersAsync()
    {
        using var rc = Account();
        var list = await rc.GetServersAsync(_cts.Token);
        KeepValidSelection(list);
        return list;
    }

    /// <summary>Seçili sunucu listede yoksa ya da bu cihazın kendisiyse seçimi temizler; tek uygun sunucu varsa onu seçer.</summary>
    private static void KeepValidSelection(IReadOnlyList<ServerInfo> servers)
    {
        // Example: with servers [self, A] and a saved selection B, usable is [A], B is not found
        // and A is chosen as the only option; with [A, C] and no match the selection is cleared;
        // an empty list always clears it.
        var self = SettingsStore.Load().DeviceId;
        var usable = servers.Where(x => x.Id != self).ToList();
        SettingsStore.Update(x =>
        {
            var cur = usable.FirstOrDefault(v => v.Id == x.SelectedServerId);
            if (cur is null && usable.Count == 1) cur = usable[0];
            x.SelectedServerId = cur?.Id;
            x.SelectedServerName = cur?.Name;
        });
    }

    /// <summary>
    /// A null config leaves settings unchanged; active counts only when it is literally true, and
    /// hide_tech is accepted under either spelling.
    /// </summary>
    private static void ApplyConfig(AppSettings x, JsonNode? cfg)
    {
        if (cfg is null) return;
        x.ConfigActive = cfg["active"]?.GetValue<bool>() == true;
        x.ConfigReason = Json.Str(cfg, "reason");
        x.ConfigModel = Json.Str(cfg, "model");
        x.HideTech = Json.Bool(cfg["policy"], "hide_tech") || Json.Bool(cfg["policy"], "hideTech");
        x.SubscriptionPackage = Json.Str(cfg["subscription"], "package");
        x.SubscriptionStatus = Json.Str(cfg["subscription"], "status");
        x.SubscriptionRenewsAt = Json.Str(cfg["subscription"], "renews_at");
        x.UsageJson = cfg["usage"]?.ToJsonString();
        // The device name is overwritten only when the config carries a non-blank one.
        if (!string.IsNullOrWhiteSpace(Json.Str(cfg["device"], "name")))
            x.DeviceName = Json.Str(cfg["device"], "name");
        x.ConfigFetchedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Removes the agent token and device id and resets the access flags, usage and hide flag; the
    /// relay URL, account email and server selection are kept.
    /// </summary>
    private static void ClearSession(string? reason)
    {
        AppSettings.SetAgentToken(null);
        SettingsStore.Update(x =>
        {
            x.DeviceId = null;
            x.ConfigActive = false;
            x.ConfigReason = reason;
            x.UsageJson = null;
            x.HideTech = false;
        });
    }

    /// <summary>Aboneliğe ve cihaz iznine göre jalnoRo'ın etkin olup olmadığını sunucudan alır.</summary>
    private async Task<bool> RefreshConfigAsync()
    {
        // Returns true only when the config was fetched and applied; without a sign-in it returns
        // false without any network call.
        var s = SettingsStore.Load();
        if (!s.IsSignedIn) return false;
        try
        {
            using var rc = Account();
            var cfg = await rc.GetConfigAsync(_cts.Token);
            SettingsStore.Update(x => ApplyConfig(x, cfg));
            return true;
        }
        catch (RelayException ex) when (ex.StatusCode == 401)
        {
            // A 401 means the device session was revoked, so the chat is disposed and the session
            // cleared, with a reason that BuildStatusAsync then shows.
            Log.Warn("Cihaz oturumu sunucuda iptal edilmiş: " + ex.Message);
            DisposeRemote();
            ClearSession("Cihaz bağlantısı yönetici tarafından kaldırıldı. Yeniden giriş yapın.");
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure leaves the stored config as it was.
            Log.Warn("Yapılandırma alınamadı: " + ex.Message);
            return false;
        }
    }

    // ==================== Güncelleme ====================
    private JsonObject? UpdateNode()
        => _update is { Available: true } u
            ? new JsonObject
            {
                ["current"] = u.Current, ["latest"] = u.Latest, ["mandatory"] = u.Mandatory,
                ["notes"] = u.Notes, ["sizeBytes"] = u.SizeBytes, ["updating"] = _updating
            }
            : null;

    /// <summary>
    /// The first check runs 10 s after start and then every 3 hours; each check is forced past the
    /// one-minute throttle, and the loop ends when _cts is cancelled.
    /// </summary>
    private async Task UpdateLoopAsync()
    {
        try { await Task.Delay(TimeSpan.FromSeconds(10), _cts.Token); }
        catch { return; }
        while (!_cts.IsCancellationRequested)
        {
            await CheckUpdateAsync(force: true);
            try { await Task.Delay(TimeSpan.FromHours(3), _cts.Token); }
            catch { break; }
        }
    }

    private async Task CheckUpdateAsync(bool force = false)
    {
        // Checks are skipped while an install is running; a non-forced call within one minute of
        // the last check is skipped too, so a 426 at t=0 s triggers a check and another at t=40 s
        // does not.
        if (_updating) return;
        if (!force && DateTime.UtcNow - _lastUpdateCheck < TimeSpan.FromMinutes(1)) return;
        // The timestamp is set before the request, so a failed check still counts toward the
        // throttle.
        _lastUpdateCheck = DateTime.UtcNow;
        try
        {
            var info = await MacUpdater.CheckAsync(Program.Version, _cts.Token);
            // The stored result is replaced even when no update is available, but the page is
            // notified only when one is.
            _update = info;
            if (info?.Available == true)
            {
                Log.Info($"Güncelleme mevcut: {info.Latest} (zorunlu: {info.Mandatory})");
                Emit("update.available", null, UpdateNode());
            }
        }
        catch (Exception ex) { Log.Warn("Güncelleme denetlenemedi: " + ex.Message); }
    }

    /// <summary>İndirir, doğrular, kurar ve yeniden başlatır. Hata olursa sürüm olduğu gibi kalır.</summary>
    private async Task StartUpdateAsync()
    {
        // Re-entry is blocked by _updating; if no update is known yet, a forced check runs first,
        // and the command fails when still none is found.
        if (_updating) return;
        if (_update?.Available != true) await CheckUpdateAsync(force: true);
        if (_update is not { Available: true } u) throw new InvalidOperationException("Yeni sürüm bulunamadı.");
        _updating = true;
        try
        {
            // Progress is reported as update.progress events, with the downloader's value rounded
            // to a whole percent.
            Emit("update.progress", null, new JsonObject { ["stage"] = "download", ["percent"] = 0 });
            var progress = new Progress<double>(p =>
                Emit("update.progress", null, new JsonObject { ["stage"] = "download", ["percent"] = Math.Round(p) }));
            await MacUpdater.PrepareAndLaunchAsync(u, progress, _cts.Token);
            Emit("update.progress", null, new JsonObject { ["stage"] = "install" });
            // After the install event the host waits 800 ms, disposes the chat and closes the
            // window; on success _updating stays true.
            await Task.Delay(800);
            DisposeRemote();
            _window.Invoke(() => _window.Close());
        }
        catch (Exception ex)
        {
            // On failure the flag is reset, the current update state is sent again and the error
            // is rethrown with the same message.
            _updating = false;
            Log.Warn("Güncelleme kurulamadı: " + ex.Message);
            Emit("update.available", null, UpdateNode());
            throw new InvalidOperationException(ex.Message);
        }
    }

    /// <summary>
    /// Waits 1.5 s, then every 10 minutes refreshes config, the server list and status, but only
    /// while signed in.
    /// </summary>
    private async Task RefreshLoopAsync()
    {
        try { await Task.Delay(1500, _cts.Token); }
        catch { return; }
        while (!_cts.IsCancellationRequested)
        {
            if (SettingsStore.Load().IsSignedIn)
            {
                await RefreshConfigAsync();
                // Sign-in is checked again because the config refresh may have cleared the session
                // after a 401.
                try { if (SettingsStore.Load().IsSignedIn) await GetServersAsync(); }
                catch (Exception ex) { Log.Warn("Sunucu listesi alınamadı: " + ex.Message); }
                await PushStatusAsync();
            }
            try { await Task.Delay(TimeSpan.FromMinutes(10), _cts.Token); }
            catch { break; }
        }
    }

    /// <summary>
    /// Members without an id are dropped, a missing name falls back to the id, and each member's me
    /// flag compares its id with the team's self value.
    /// </summary>
    private async Task<JsonNode?> TeamNodeAsync()
    {
        using var rc = Account();
        var data = await rc.GetTeamAsync(_cts.Token);
        var team = data["team"];
        return new JsonObject
        {
            ["me"] = Json.Str(team, "self"),
            ["isOwner"] = Json.Bool(team, "all"),
            ["shareAll"] = Json.Bool(data, "share_all"),
            ["members"] = new JsonArray((team?["members"] as JsonArray ?? new JsonArray())
                .Where(m => Json.Str(m, "id") is not null)
                .Select(m => (JsonNode?)new JsonObject
                {
                    ["id"] = Json.Str(m, "id"),
                    ["name"] = Json.Str(m, "name") ?? Json.Str(m, "id"),
                    ["email"] = Json.Str(m, "email"),
                    ["owner"] = Json.Bool(m, "owner"),
                    ["shareAll"] = Json.Bool(m, "shareAll"),
                    ["me"] = Json.Str(m, "id") == Json.Str(team, "self")
                }).ToArray())
        };
    }

    // ==================== Durum / ayarlar ====================
    private async Task<JsonObject> BuildStatusAsync()
    {
        // Task.Yield makes the rest run asynchronously even for synchronous callers; the Remote()
        // call below may create or dispose the chat as a side effect.
        await Task.Yield();
        var s = SettingsStore.Load();
        var remote = Remote();
        var server = remote is null ? null : new JsonObject
        {
            ["id"] = remote.ServerId, ["name"] = remote.ServerName,
            ["online"] = remote.Online, ["connected"] = remote.Connected, ["error"] = remote.LastError,
            ["connecting"] = !remote.StateKnown
        };
        // The first failing condition picks the text; for example signed in, active and with a
        // chat whose state is still unknown gives the "connecting" message for that server.
        var detail = !s.IsSignedIn ? "jalnoRo hesabıyla giriş yapılmadı."
            : !s.ConfigActive ? s.ConfigReason ?? "jalnoRo erişimi henüz etkin değil."
            : remote is null ? "Bağlanılacak sunucuyu seçin."
            : !remote.StateKnown ? $"\"{remote.ServerName}\" sunucusuna bağlanılıyor…"
            : !remote.Online ? $"\"{remote.ServerName}\" sunucusu çevrimdışı."
            : s.SubscriptionPackage ?? "jalnoRo aboneliği";
        // ready needs sign-in, active access and an online server; usage is parsed from stored
        // JSON only while signed in.
        return new JsonObject
        {
            ["cliVersion"] = null,
            ["auth"] = new JsonObject
            {
                ["loggedIn"] = s.IsSignedIn && s.ConfigActive,
                ["method"] = "jalnoro",
                ["account"] = s.IsSignedIn ? s.AccountEmail : null,
                ["detail"] = detail
            },
            ["ready"] = s.IsSignedIn && s.ConfigActive && remote?.Online == true,
            ["role"] = "client",
            ["deviceName"] = s.DeviceName,
            ["server"] = server,
            ["disk"] = remote?.Disk?.DeepClone(),
            ["versions"] = new JsonObject { ["app"] = Program.Version, ["service"] = null, ["cli"] = null },
            ["needServer"] = s.IsSignedIn && string.IsNullOrEmpty(s.SelectedServerId),
            ["signedIn"] = s.IsSignedIn,
            ["usage"] = s.IsSignedIn && !string.IsNullOrEmpty(s.UsageJson) ? JsonNode.Parse(s.UsageJson) : null,
            ["hideTech"] = s.HideTech,
            ["update"] = UpdateNode(),
            // Windows'taki tanı servisi Mac'te yok.
            ["service"] = new JsonObject { ["installed"] = false, ["running"] = false, ["busy"] = false, ["state"] = "none" },
            ["userName"] = Environment.UserName,
            ["version"] = Program.Version,
            ["platform"] = "mac"
        };
    }

    /// <summary>
    /// Many fields are fixed values, since those features exist only on the Windows side; fetchedAt
    /// uses the round-trip "o" format.
    /// </summary>
    private static JsonObject BuildSettings()
    {
        var s = SettingsStore.Load();
        return new JsonObject
        {
            ["model"] = s.Model,
            ["permissionMode"] = "default",
            ["appendSystemPrompt"] = null,
            ["policy"] = null,
            ["role"] = "client",
            ["deviceName"] = s.DeviceName,
            ["selectedServer"] = s.SelectedServerId == null ? null : new JsonObject
            {
                ["id"] = s.SelectedServerId, ["name"] = s.SelectedServerName
            },
            ["authMode"] = s.IsSignedIn ? "jalnoro" : "none",
            ["auth"] = new JsonObject
            {
                ["loggedIn"] = s.IsSignedIn && s.ConfigActive,
                ["method"] = "jalnoro",
                ["account"] = s.AccountEmail,
                ["detail"] = s.ConfigReason ?? ""
            },
            ["account"] = new JsonObject
            {
                ["signedIn"] = s.IsSignedIn,
                ["email"] = s.AccountEmail,
                ["name"] = s.AccountName,
                ["active"] = s.ConfigActive,
                ["reason"] = s.ConfigReason,
                ["package"] = s.SubscriptionPackage,
                ["status"] = s.SubscriptionStatus,
                ["renewsAt"] = s.SubscriptionRenewsAt,
                ["hasKey"] = false,
                ["hasRules"] = false,
                ["model"] = s.ConfigModel,
                ["fetchedAt"] = s.ConfigFetchedAt?.ToString("o")
            },
            ["cliVersion"] = null,
            ["os"] = "macOS " + Environment.OSVersion.Version,
            ["version"] = Program.Version,
            ["paths"] = new JsonObject
            {
                ["install"] = AppContext.BaseDirectory,
                ["work"] = AppPaths.StagingDir,
                ["data"] = AppPaths.DataDir
            },
            ["relay"] = new JsonObject
            {
                ["enabled"] = s.IsSignedIn,
                ["url"] = s.RelayUrl,
                ["deviceId"] = s.DeviceId,
                ["deviceName"] = s.DeviceName
            },
            // Windows'taki tanı servisi Mac'te yok.
            ["service"] = new JsonObject { ["installed"] = false, ["running"] = false },
            ["platform"] = "mac"
        };
    }

    /// <summary>
    /// The self and selected flags are worked out from the settings passed in.
    /// </summary>
    private static JsonObject ServerNode(ServerInfo x, AppSettings s) => new()
    {
        ["id"] = x.Id, ["name"] = x.Name, ["online"] = x.Online, ["active"] = x.Active,
        ["lastSeenAt"] = x.LastSeenAt, ["machine"] = x.Machine,
        ["self"] = x.Id == s.DeviceId, ["selected"] = x.Id == s.SelectedServerId
    };

    /// <summary>
    /// Settings are loaded once for the whole list, not once per server.
    /// </summary>
    private static JsonArray ServersNode(IEnumerable<ServerInfo> list)
    {
        var s = SettingsStore.Load();
        return new JsonArray(list.Select(x => (JsonNode?)ServerNode(x, s)).ToArray());
    }

    // ==================== Dosyalar ====================
    private static JsonArray StageFiles(IEnumerable<string> paths)
    {
        // Missing source files are skipped silently; a file over 50 MB throws and ends the
        // command, and files already copied stay in the staging directory.
        var arr = new JsonArray();
        foreach (var src in paths)
        {
            var info = new FileInfo(src);
            if (!info.Exists) continue;
            if (info.Length > 50L * 1024 * 1024)
                throw new InvalidOperationException(info.Name + ": sunucuya gönderilecek dosyalar en fazla 50 MB olabilir.");
            var dest = AppPaths.UniquePath(AppPaths.StagingDir, info.Name);
            File.Copy(src, dest);
            arr.Add(AttachmentNode(dest));
        }
        return arr;
    }

    private static bool IsInStagingDir(string path)
    {
        // GetFullPath resolves ".." segments and the trailing separator stops sibling folders from
        // matching; for example, with staging "/a/stage", "/a/stage/../x" becomes "/a/x" and
        // "/a/stageX/f" fails too.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppPaths.StagingDir)) + Path.DirectorySeparatorChar;
        // The comparison is ordinal and so case-sensitive.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// The url uses the staging scheme with an escaped file name, while path holds the full local
    /// path that send passes on as an attachment.
    /// </summary>
    private static JsonObject AttachmentNode(string path) => new()
    {
        ["name"] = Path.GetFileName(path),
        ["path"] = path,
        ["size"] = new FileInfo(path).Length,
        ["mime"] = MimeTypes.FromPath(path),
        ["isImage"] = MimeTypes.FromPath(path).StartsWith("image/", StringComparison.Ordinal),
        ["url"] = "jalnoro://staging/" + Uri.EscapeDataString(Path.GetFileName(path))
    };

    /// <summary>
    /// Runs f on the UI thread and hands its result or exception to the returned task.
    /// </summary>
    private Task<T?> InvokeUi<T>(Func<T?> f)
    {
        // RunContinuationsAsynchronously keeps awaiting code from continuing inside the UI
        // callback.
        var tcs = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _window.Invoke(() =>
        {
            try { tcs.SetResult(f()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Uses the macOS open command; the path is passed as a single argument, so spaces do not split
    /// it, and start failures are only logged.
    /// </summary>
    private static void OpenWithSystem(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open")
                { ArgumentList = { path }, UseShellExecute = false });
        }
        catch (Exception ex) { Log.Warn("Dosya açılamadı: " + ex.Message); }
    }

    private static void OpenExternal(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return;
        if (u.Scheme != "http" && u.Scheme != "https" && u.Scheme != "mailto") return;
        OpenWithSystem(u.ToString());
    }

    /// <summary>
    /// Prefers the saved device name and falls back to the host name.
    /// </summary>
    private static string MachineName()
    {
        var s = SettingsStore.Load();
        return string.IsNullOrWhiteSpace(s.DeviceName) ? Environment.MachineName : s.DeviceName;
    }

    /// <summary>IOPlatformUUID: sunucuda aynı Mac tekrar giriş yaptığında yeni satır oluşmasın.</summary>
    private static string MachineId()
    {
        // The host name is the fallback when ioreg fails or its output has no platform UUID.
        var id = Environment.MachineName;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            // Output is read to the end first and the exit is then awaited for at most 3 s.
            p.WaitForExit(3000);
            var m = System.Text.RegularExpressions.Regex.Match(
                output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
            if (m.Success) id = m.Groups[1].Value;
        }
        catch { /* UUID alınamadıysa makine adına düşülür */ }
        // Only a lowercase hex SHA-256 of the prefixed id (64 characters) is sent, never the raw
        // UUID, and the same Mac always yields the same value.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("jalnoro-mac|" + id))).ToLowerInvariant();
    }

    public void Dispose()
    {
        // Cancelling first stops both loops and in-flight relay calls before the chat is disposed.
        _cts.Cancel();
        DisposeRemote();
    }
}
