using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoRo.Core.Chat;

namespace JalnoRo.Core.Screen;

/// <summary>The client's opt-in <c>screen</c> snapshot from a Remote Turn.
/// <paramref name="Sid"/>/<paramref name="Key"/> identify the screen session.
/// Label/Program are untrusted human/activity text, never a grant.</summary>
public sealed record RemoteScreenRequest(
    string? Sid, string? Key, string? Label, string? Program);

/// <summary>The per-record trust facts RemoteScreenProxy needs for one Remote
/// Turn.</summary>
public sealed record RemoteScreenTurnSetup(
    string ConversationId,
    string McpExe,
    Func<string, JsonObject, Task> Emit,
    Func<string, Task<(byte[] Data, string MimeType)>>? FetchImage);

/// <summary>
/// Server-side registry of live screen sessions shared by the remote HTTP
/// control plane, the hosted-model sub-agent dispatch and the remote MCP tool
/// surface. Every inbound path reaches the same RemoteScreenProxy.
/// </summary>
public sealed class RemoteScreenRegistry
{
    public sealed class Lease : IDisposable
    {
        private readonly RemoteScreenRegistry _owner;
        private readonly string _sid;
        private readonly Entry _entry;

        public ScreenSessionInfo Info { get; }

        internal Lease(RemoteScreenRegistry owner, string sid, Entry entry, ScreenSessionInfo info)
        {
            _owner = owner;
            _sid = sid;
            _entry = entry;
            Info = info;
        }

        public void Dispose()
        {
            // Removes only if the sid still maps to this lease's own entry; if a later Open
            // replaced it, the newer session stays registered and only this lease's proxy is
            // disposed.
            _owner._bySid.TryRemove(new KeyValuePair<string, Entry>(_sid, _entry));
            _entry.Proxy.Dispose();
        }
    }

    public const string DisabledText =
        "Yönetici bu bilgisayarda ekran asistanını kapattı.";
    public const string InvalidText = "Geçersiz ekran oturumu.";
    public const string NoAppText =
        "Sunucu bilgisayarda jalnoRo uygulaması bulunamadı; ekran asistanı kullanılamıyor.";
    public const string DefaultTitle = "Ekran asistanı";
    public const long MaxImageBytes = 20_000_000L;

    public int Count => _bySid.Count;
    private readonly ConcurrentDictionary<string, Entry> _bySid = new();

    /// <summary>Parse the client's opt-in snapshot.</summary>
    public static RemoteScreenRequest? Parse(JsonObject payload, string owner, out string? error)
    {
        error = null;
        // A missing or JSON-null screen property is not an error: the turn carries no screen work.
        if (!payload.TryGetPropertyValue("screen", out var node) || node is null)
            return null;
        // client_policy.screen_disabled: refused before any session is
        // created or resumed.
        if (Json.Bool(payload["client"], "screen_disabled"))
        { error = DisabledText; return null; }
        if (node is not JsonObject so || string.IsNullOrEmpty(owner))
        { error = InvalidText; return null; }
        var sid = Json.Str(so, "sid");
        if (sid is null || !RemoteScreenIds.IsSid(sid))
        { error = InvalidText; return null; }
        var key = Json.Str(so, "key");
        if (key is null || !RemoteScreenIds.IsKey(key))
        { error = InvalidText; return null; }
        return new RemoteScreenRequest(
            sid, key,
            ScreenText.SanitizeLabel(Json.Str(so, "label"), 200),
            ScreenText.SanitizeLabel(Json.Str(so, "program"), 100));
    }

    /// <summary>
    /// Run one whole hosted-model turn: start/resume the screen proxy for the
    /// validated request (null = no screen work — plain remote chat),
    /// invoke <paramref name="send"/> with its session info, then close
    /// the session when the turn task settles.
    /// </summary>
    public async Task<T> RunTurnAsync<T>(
        string owner, JsonObject payload,
        Func<RemoteScreenRequest, RemoteScreenTurnSetup> setup,
        Func<ScreenSessionInfo?, Task<T>> send)
    {
        var req = Parse(payload, owner, out var err);
        // A present but refused or malformed snapshot fails the whole turn rather than silently
        // falling back to plain chat.
        if (err is not null) throw new InvalidOperationException(err);
        // No screen snapshot means plain remote chat: send runs with null info and nothing is
        // registered.
        if (req is null) return await send(null);
        var lease = Open(owner, req, setup(req));
        // The lease is disposed however send ends, so the sid is released even when the turn
        // throws.
        try { return await send(lease.Info); }
        finally { lease.Dispose(); }
    }

    /// <summary>Open a server proxy for the request's sid, replacing and
    /// closing any entry the registry still holds for it. One sid maps to at
    /// most one live obligation.</summary>
    public Lease Open(string owner, RemoteScreenRequest req, RemoteScreenTurnSetup setup)
    {
        var proxy = new RemoteScreenProxy(owner, req.Sid, req.Key,
            req.Label, setup.McpExe, setup.Emit) { FetchImage = setup.FetchImage };
        var entry = new Entry { Proxy = proxy, ConversationId = setup.ConversationId };
        ScreenSessionInfo info;
        // Start runs before the entry is registered, so a failing start never leaves a half-open
        // session reachable by Complete or Progress; the proxy is disposed and the error rethrown.
        try { info = proxy.Start(); }
        catch { proxy.Dispose(); throw; }
        Entry? old = null;
        // Swaps in the new entry atomically; the replaced entry's proxy is closed afterwards,
        // outside the update delegate, because the delegate may run more than once under
        // contention.
        _bySid.AddOrUpdate(req.Sid!, entry,
            (_, prev) => { old = prev; return entry; });
        old?.Proxy.Close();
        return new Lease(this, req.Sid!, entry, info);
    }

    /// <summary>Deliver a screen tool call's host result. False = unknown/late.</summary>
    public bool Complete(JsonObject payload)
    {
        if (payload["result"] is not JsonObject result) return false;
        var e = Find(payload);
        // Unknown or malformed sids return false; owner, key and call are then checked by the
        // proxy, with missing strings passed as empty.
        return e is not null && e.Proxy.Complete(
            Json.Str(payload, "owner") ?? "", Json.Str(payload, "sid"),
            Json.Str(payload, "key") ?? "", Json.Str(payload, "call") ?? "",
            (JsonObject)result.DeepClone());
    }

    public bool Progress(JsonObject payload)
    {
        var e = Find(payload);
        return e is not null && e.Proxy.Progress(
            Json.Str(payload, "owner") ?? "", Json.Str(payload, "sid"),
            Json.Str(payload, "key") ?? "", Json.Str(payload, "call") ?? "");
    }

    private Entry? Find(JsonObject payload)
    {
        var sid = Json.Str(payload, "sid");
        return sid is not null && RemoteScreenIds.IsSid(sid)
            && _bySid.TryGetValue(sid, out var e) ? e : null;
    }

    /// <summary>Stop every session of a deleted/cleared conversation; returns
    /// how many were closed.</summary>
    public int CloseConversation(string conversationId)
    {
        var n = 0;
        // Enumerating a ConcurrentDictionary while removing from it is allowed; entries added
        // during the loop may or may not be seen.
        foreach (var kv in _bySid)
            if (kv.Value.ConversationId == conversationId
                && _bySid.TryRemove(kv))
            { kv.Value.Proxy.Close(); n++; }
        return n;
    }

    public void CloseAll()
    {
        foreach (var kv in _bySid)
            if (_bySid.TryRemove(kv)) kv.Value.Proxy.Close();
    }

    /// <summary>🖥-prefixed session-list title.</summary>
    public static string Title(string? program)
    {
        const string marker = "🖥";
        var prog = ScreenText.SanitizeLabel(program, 100);
        // An empty or fully sanitised-away program name falls back to the default title.
        return marker + " " + (prog is { Length: > 0 } ? prog : DefaultTitle);
    }

    /// <summary>
    /// True only for an existing conversation with no messages; null gives false.
    /// </summary>
    public static bool IsUnstarted(Conversation? c) => c is { Messages.Count: 0 };

    public static bool IsFileId(string? v) => RemoteScreenIds.IsCall(v);

    /// <summary>Magic-byte image sniff.</summary>
    public static string? SniffImageMime(ReadOnlySpan<byte> b)
    {
        // The PNG signature is eight fixed bytes; JPEG is recognised by its first three bytes
        // only.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E
            && b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A
            && b[7] == 0x0A) return "image/png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return "image/jpeg";
        return null;
    }

    /// <summary>Read ONE already-staged image and delete the staged file
    /// (fetched content never reaches durable/backup storage).</summary>
    public static (byte[] Data, string MimeType) ReadStagedImage(string path)
    {
        try
        {
            var len = new FileInfo(path).Length;
            // The size is checked before reading so an empty or oversized file (over 20,000,000
            // bytes) is never loaded into memory.
            if (len <= 0 || len > MaxImageBytes)
                throw new InvalidOperationException("Ekran görüntüsü boyutu geçersiz.");
            var bytes = File.ReadAllBytes(path);
            // Content is judged by magic bytes, not by file name or declared type; anything but
            // PNG or JPEG is refused.
            var mime = SniffImageMime(bytes) ??
                throw new InvalidOperationException("Ekran görüntüsü PNG/JPEG değil.");
            return (bytes, mime);
        }
        finally
        {
            // Deletes the staged remote FetchImage temp file immediately after
            // bytes are read, so fetched screenshots are never durable data.
            try { File.Delete(path); }
            catch (Exception ex) { Log.Warn("Ekran görüntüsü geçici dosyası silinemedi: " + ex.Message); }
        }
    }

    /// <summary>Locate an installed/dev jalnoRo.exe path for the sidecar:
    /// the install directory first, then the sibling dev tree.</summary>
    public static string? FindAppExe()
    {
        var install = Path.Combine(AppPaths.InstallDir, "jalnoRo.exe");
        if (File.Exists(install)) return install;
        try
        {
            var dir = new DirectoryInfo(AppPaths.InstallDir); // bin/<cfg>/<tfm>
            // Four levels up from the install directory is the tree holding the sibling project;
            // either parent may be missing near the filesystem root.
            var root = dir.Parent?.Parent?.Parent?.Parent;
            if (root is not null && dir.Parent is not null)
            {
                var dev = Path.Combine(root.FullName, "PeltaLor - jalnoRo",
                    "bin", dir.Parent.Name, dir.Name, "jalnoRo.exe");
                if (File.Exists(dev)) return dev;
            }
        }
        catch { }
        return null;
    }

    internal sealed class Entry
    {
        public required RemoteScreenProxy Proxy { get; init; }
        public required string ConversationId { get; init; }
    }
}
