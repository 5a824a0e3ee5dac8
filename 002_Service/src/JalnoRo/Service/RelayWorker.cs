using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using JalnoRo.Core;
using JalnoRo.Core.Account;
using JalnoRo.Core.Chat;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Screen;
using JalnoRo.Core.Team;

namespace JalnoRo.Service;

/// <summary>
/// Sunucu rolündeki bilgisayarın aracı (relay) bağlantısı: istemcilerin komutlarını alır, çalıştırır
/// ve sonucu bildirir; uzaktan gelen sohbet turunun olaylarını turu gönderen cihaza iletir.
/// </summary>
public sealed class RelayWorker(ChatEngine engine) : BackgroundService
{
    public const string FileUrl = "https://remote.jalnoro/file/";
    public const long MaxFile = 50L * 1024 * 1024;

    sealed class Turn(string from)
    {
        public string From { get; } = from;
        public TaskCompletionSource<string> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // The remote turn running in this async flow; turn.started and GuardBlocked are raised inside it.
    static readonly AsyncLocal<Turn?> Current = new();
    readonly ConcurrentDictionary<string, string> _clientOf = new();   // conversation → device of its last remote turn
    readonly Channel<(string To, string Type, string? Conv, JsonNode? Data)> _out = Channel.CreateUnbounded<(string, string, string?, JsonNode?)>();
    readonly RemoteScreenRegistry _screens = new();
    CancellationToken _stop;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _stop = ct;
        engine.EventRaised += OnEvent;
        engine.GuardBlocked += OnGuard;
        _ = PumpAsync();
        try
        {
            var n = engine.RecoverAllStale();
            if (n > 0) Log.Info($"Yarıda kalan {n} sohbet düzeltildi.");
            while (!ct.IsCancellationRequested)
            {
                var s = SettingsStore.Load();
                using var rc = s.RelayEnabled && !s.IsClient ? RelayClient.ForAccount(s) : null;
                if (rc is null) { await Task.Delay(TimeSpan.FromSeconds(10), ct); continue; }
                try
                {
                    var poll = await rc.PollAsync(ct);
                    if (poll.ConfigRev is { } rev && rev != s.ConfigRev)
                        await JalnoRoAccount.RefreshConfigAsync(ct, waitForLock: true);
                    foreach (var c in poll.Commands) _ = Task.Run(() => RunAsync(c), CancellationToken.None);
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    Log.Warn("Aracı sunucudan komut alınamadı: " + e.Message);
                    // A revoked device: the refresh clears the session, and the loop then waits.
                    if (e is RelayException { StatusCode: 401 }) await JalnoRoAccount.RefreshConfigAsync(ct);
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            engine.EventRaised -= OnEvent;
            engine.GuardBlocked -= OnGuard;
            _screens.CloseAll();
            _out.Writer.TryComplete();
        }
    }

    async Task RunAsync(RelayCommand c)
    {
        JsonNode? result = null;
        string? error = null;
        try { result = await HandleAsync(c.Type, c.Payload, _stop); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
        catch (Exception e) { error = Brand.Scrub(e is RelayException rx ? rx.UserMessage : e.Message); }
        try
        {
            using var rc = Client();
            await rc.CompleteAsync(c.Id, result, error, _stop);
        }
        catch (Exception e) { Log.Warn($"Komut {c.Id} ({c.Type}) sonucu bildirilemedi: {e.Message}"); }
    }

    async Task<JsonNode?> HandleAsync(string type, JsonObject p, CancellationToken ct)
    {
        var owner = Json.Str(p, "owner");
        var access = AccessFor(owner);
        var id = Json.Str(p, "conversation_id");
        switch (type)
        {
            case "chat_send":
                return await SendAsync(p, owner, access);
            case "chat_cancel":
                Find(id, owner, access, write: true);
                engine.Cancel(id!);
                return Ok();
            case "conv_list":
                return new JsonObject
                {
                    ["conversations"] = new JsonArray(ConversationStore.List(null, false)
                        .Where(x => access?.CanSee(x.Id, x.Owner) ?? x.Owner == owner)
                        .Select(x => (JsonNode)(access?.Decorate(x) ?? Json.ToNode(x))).ToArray())
                };
            case "conv_get":
            {
                var c = Find(id, owner, access, write: false);
                var node = WithFileUrls(Json.ToNode(c))!.AsObject();
                access?.DecorateConversation(node, c);
                return new JsonObject { ["conversation"] = node };
            }
            case "conv_rename":
            {
                var title = Json.Clip((Json.Str(p, "title") ?? "").Trim(), 200);
                if (title.Length == 0) throw new InvalidOperationException("Başlık boş olamaz.");
                Find(id, owner, access, write: true);
                using (Lock(id!))
                {
                    var c = ConversationStore.Get(id!) ?? throw new InvalidOperationException("Sohbet bulunamadı.");
                    c.Title = title;
                    ConversationStore.Save(c);
                }
                return Ok();
            }
            case "conv_delete":
                Find(id, owner, access, write: true);
                engine.Cancel(id!);
                _screens.CloseConversation(id!);
                using (await LockAsync(id!, ct)) ConversationStore.Delete(id!);
                _clientOf.TryRemove(id!, out _);
                Share(id!, null, null);
                return Ok();
            case "conv_share":
            {
                Find(id, owner, access, write: true);
                var mode = Json.Str(p, "mode") ?? "none";
                var members = (p["members"] as JsonArray ?? []).Select(Json.AsStr).OfType<string>().ToList();
                return Share(id!, mode, members);
            }
            case "screen_result":
                return new JsonObject { ["ok"] = _screens.Complete(p) };
            case "screen_progress":
                return new JsonObject { ["ok"] = _screens.Progress(p) };
            case "xop":
                return await RemoteTools.RunAsync(p, ct);
            default:
                throw new InvalidOperationException("Bilinmeyen komut: " + type);
        }
    }

    /// <summary>Starts the turn and answers as soon as it has started (or was refused before that).</summary>
    async Task<JsonNode?> SendAsync(JsonObject p, string? owner, TeamAccess? access)
    {
        var from = Json.Str(p, "from") ?? throw new InvalidOperationException("Gönderen cihaz bilinmiyor.");
        var convId = Json.Str(p, "conversation_id");
        var ids = (p["file_ids"] as JsonArray ?? []).Select(Json.AsStr).OfType<string>().ToList();
        var names = (p["file_names"] as JsonArray ?? []).Select(Json.AsStr).ToList();
        var paths = new List<string>();
        using (var rc = Client())
            for (var i = 0; i < ids.Count; i++)
                paths.Add(await FetchAsync(rc, ids[i], i < names.Count ? names[i] : null, _stop));

        var turn = new Turn(from);
        var run = Task.Run(() =>
        {
            Current.Value = turn;
            return _screens.RunTurnAsync(owner ?? "", p, _ => ScreenSetup(convId, from), screen =>
                engine.SendAsync(convId, Json.Str(p, "text") ?? "", paths, new SendOptions
                {
                    Source = "remote", Owner = owner, OwnerName = Json.Str(p, "owner_name"),
                    OwnerToken = Json.Str(p, "owner_token"), ClientRef = Json.Str(p, "client_ref"),
                    ClientInstructions = Json.Str(p, "instructions"), Desktop = Json.Bool(p, "desktop"),
                    Model = Json.Str(p, "model"), ReplyToMessageId = Json.Str(p, "reply_to"),
                    Access = access, RemoteFileIds = ids, Screen = screen, OnOutFile = UploadAsync,
                }, _stop));
        });
        _ = run.ContinueWith(t => Log.Warn("Uzak sohbet turu: " + t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
        // A turn refused before it started (unpaid account, no access, scope guard) fails the command.
        if (await Task.WhenAny(turn.Started.Task, run) == run)
        {
            foreach (var f in paths) File.Delete(f);   // staged attachments of a turn that never started
            await run;
        }
        return new JsonObject { ["conversation_id"] = turn.Started.Task.IsCompleted ? turn.Started.Task.Result : convId };
    }

    RemoteScreenTurnSetup ScreenSetup(string? convId, string from) => new(convId ?? "",
        RemoteScreenRegistry.FindAppExe() ?? throw new InvalidOperationException(RemoteScreenRegistry.NoAppText),
        (type, data) => { _out.Writer.TryWrite((from, type, convId, data)); return Task.CompletedTask; },
        async fileId =>
        {
            using var rc = Client();
            return RemoteScreenRegistry.ReadStagedImage(await FetchAsync(rc, fileId, "ekran.png", _stop));
        });

    async Task UploadAsync(Conversation c, ChatMessage m, Attachment a)
    {
        using var rc = Client();
        a.RemoteFileId = await rc.UploadFileAsync(a.Path, _stop);
    }

    void OnEvent(ChatEvent e)
    {
        if (e.Type == "turn.started" && Current.Value is { } t)
        {
            _clientOf[e.ConversationId] = t.From;
            t.Started.TrySetResult(e.ConversationId);
        }
        if (_clientOf.TryGetValue(e.ConversationId, out var to))
            _out.Writer.TryWrite((to, e.Type, e.ConversationId, WithFileUrls(e.Data)));
    }

    // A scope-guard refusal of a remote turn is also shown to the member who sent it.
    void OnGuard(string? convId, string? owner, string text, string reason)
    {
        if (Current.Value is { } t)
            _out.Writer.TryWrite((t.From, "guard.blocked", convId, new JsonObject { ["text"] = text, ["reason"] = reason }));
    }

    /// <summary>Pushes events one after another, so the client sees them in the order raised.</summary>
    async Task PumpAsync()
    {
        while (await _out.Reader.WaitToReadAsync())
        {
            using var rc = RelayClient.ForAccount(SettingsStore.Load());
            while (_out.Reader.TryRead(out var m))
                try { if (rc is not null) await rc.PushEventAsync(m.To, m.Type, m.Conv, m.Data, CancellationToken.None); }
                catch (Exception e) { Log.Warn($"Sohbet olayı ({m.Type}) istemciye iletilemedi: {e.Message}"); }
        }
    }

    static RelayClient Client() => RelayClient.ForAccount(SettingsStore.Load())
        ?? throw new InvalidOperationException("Bu bilgisayar jalnoRo hesabına bağlı değil.");

    static JsonObject Ok() => new() { ["ok"] = true };

    /// <summary>The conversation, if the member may see it (and, for <paramref name="write"/>, change it).</summary>
    static Conversation Find(string? id, string? owner, TeamAccess? access, bool write)
    {
        var c = id is null ? null : ConversationStore.Get(id);
        if (c is null || c.Hidden || !(access?.CanSee(c) ?? c.Owner == owner))
            throw new InvalidOperationException("Sohbet bulunamadı.");
        if (write && access is not null && !access.CanWrite(c))
            throw new InvalidOperationException($"Bu sohbet {access.NameOf(access.EffectiveOwner(c.Owner))} kullanıcısına ait; yalnızca görüntüleyebilirsiniz.");
        return c;
    }

    static IDisposable Lock(string id) => ConversationStore.TryLock(id)
        ?? throw new InvalidOperationException("Bu sohbet şu anda işleniyor; biraz sonra yeniden deneyin.");

    // After a cancel the turn needs a moment to save and release its lock.
    static async Task<IDisposable> LockAsync(string id, CancellationToken ct)
    {
        for (var i = 0; i < 50; i++, await Task.Delay(200, ct))
            if (ConversationStore.TryLock(id) is { } lk) return lk;
        return Lock(id);
    }

    /// <summary>
    /// A member's view of the team, from this server's cached team: the account owner sees all, and
    /// everyone sees what members share with the team or with them.
    /// </summary>
    static TeamAccess? AccessFor(string? owner)
    {
        var team = TeamStore.Load().access;
        if (team is null || string.IsNullOrEmpty(owner)) return null;
        var self = team.Self == owner;
        return new TeamAccess
        {
            Self = owner, DefaultOwner = team.DefaultOwner, Legacy = team.Legacy, Members = team.Members,
            All = self ? team.All : team.Members.Any(m => m.Id == owner && m.Owner),
            Owners = self ? team.Owners : team.Members.Where(m => m.ShareAll && m.Id != owner).Select(m => m.Id).ToHashSet(),
            Convs = [.. SharedWith(owner), .. (self ? team.Convs : new HashSet<string>())],
        };
    }

    static string SharesFile => Path.Combine(AppPaths.DataDir, "shares.json");
    static readonly object ShareGate = new();

    static JsonObject LoadShares()
    {
        try { return File.Exists(SharesFile) ? JsonNode.Parse(File.ReadAllText(SharesFile)) as JsonObject ?? [] : []; }
        catch { return []; }
    }

    static IEnumerable<string> SharedWith(string member)
    {
        lock (ShareGate)
            return LoadShares().Where(kv => Json.Str(kv.Value, "mode") == "team"
                || (kv.Value?["members"] as JsonArray ?? []).Any(m => Json.AsStr(m) == member)).Select(kv => kv.Key).ToList();
    }

    /// <summary>Saves (mode "none" or null: removes) a conversation's share; returns the share object.</summary>
    static JsonObject Share(string id, string? mode, List<string>? members)
    {
        var share = new JsonObject
        {
            ["conversation_id"] = id, ["mode"] = mode ?? "none",
            ["members"] = new JsonArray((members ?? []).Select(m => (JsonNode)m).ToArray()),
        };
        lock (ShareGate)
        {
            var all = LoadShares();
            if (mode is null or "none") all.Remove(id); else all[id] = share.DeepClone();
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(SharesFile, all.ToJsonString());
        }
        return share;
    }

    /// <summary>A copy where every attachment sent through the relay carries its remote file address.</summary>
    static JsonNode? WithFileUrls(JsonNode? n)
    {
        var copy = n?.DeepClone();
        Walk(copy);
        return copy;

        static void Walk(JsonNode? n)
        {
            if (n is JsonObject o)
            {
                if (Json.Str(o, "remoteFileId") is { Length: > 0 } id) o["url"] = FileUrl + id;
                foreach (var kv in o.ToList()) Walk(kv.Value);
            }
            else if (n is JsonArray a) foreach (var x in a) Walk(x);
        }
    }

    /// <summary>Downloads a relay file into the staging folder (at most 50 MB) and returns its path.</summary>
    internal static async Task<string> FetchAsync(RelayClient rc, string fileId, string? name, CancellationToken ct)
    {
        var (content, _, fileName) = await rc.OpenFileAsync(fileId, ct);
        await using (content)
        {
            var path = AppPaths.UniquePath(AppPaths.StagingDir, string.IsNullOrWhiteSpace(name) ? fileName : name);
            await using var f = File.Create(path);
            var buf = new byte[81920];
            long total = 0;
            for (int n; (n = await content.ReadAsync(buf, ct)) > 0;)
            {
                if ((total += n) > MaxFile)
                {
                    f.Close();
                    File.Delete(path);
                    throw new InvalidOperationException("Dosya 50 MB sınırını aşıyor.");
                }
                await f.WriteAsync(buf.AsMemory(0, n), ct);
            }
            return path;
        }
    }
}
