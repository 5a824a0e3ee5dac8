using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoRo.Core.Relay;

namespace JalnoRo.Core.Screen;

/// <summary>
/// The remote side of device screen automation (portable logic): call-id gating per open screen, cancellation,
/// completion, tool/argument validation and bounded result replies (≤16 000 chars).
/// </summary>
public sealed class RemoteCallGate
{
    public static readonly TimeSpan HumanLimit = TimeSpan.FromMinutes(10);

    public const int MaxResultText = 16000;
    public const string InvalidCall = "Geçersiz istek.";
    public const int MaxArgsBytes = 64 * 1024;

    /// <summary>Tool name allowlist, taken from the screen MCP tool list.</summary>
    private static readonly HashSet<string> KnownTools = new(ScreenMcp.Tools().Select(t => Json.Str(t, "name")).OfType<string>(), StringComparer.Ordinal);

    /// <summary>call → entry; entry = (sid, state).</summary>
    private readonly Dictionary<string, RemoteCallGate.Entry> _calls = new(StringComparer.Ordinal);

    /// <summary>
    /// Entries beyond capacity are evicted oldest-first, but running ones are kept, so Count can
    /// exceed capacity when all are running.
    /// </summary>
    private readonly int _capacity;                      // default 4096: bounds retained calls
    private readonly Queue<string> _order = new();
    private readonly object _lock = new();

    public RemoteCallGate(int capacity = 4096) => _capacity = Math.Max(1, capacity);

    public int Count
    {
        get { lock (_lock) { return _calls.Count; } }
    }

    /// <summary>Registers a call for the open screen. The sid must be the open screen's and the call id must be new.</summary>
    public bool TryAccept(string? openSid, string sid, string call)
    {
        // Both ids must be well-formed and equal; a null open sid means no screen is open and
        // every call is refused.
        if (!RemoteScreenIds.IsSid(openSid) || !RemoteScreenIds.IsSid(sid) || !RemoteScreenIds.Equal(openSid, sid))
        {
            return false;                              // not the asked-for window: no replay can match
        }
        if (!RemoteScreenIds.IsCall(call))
        {
            return false;                              // spoofed events (arbitrary calls) are rejected
        }
        lock (_lock)
        {
            // A call id is accepted once; a cancel recorded earlier for it also blocks it here.
            if (_calls.ContainsKey(call))
            {
                return false;  // replay - same validated call
            }
            Add(call, new RemoteCallGate.Entry(sid, RemoteCallGate.State.Running));
            return true;
        }
    }

    /// <summary>What <see cref="Cancel"/> saw: a running call was marked canceled, a not-yet-started call was blocked,
    /// or the request was ignored.</summary>
    public enum CancelResult
    {
        Ignored,
        Running,
        Blocked,
    }

    /// <summary>Cancellation: a running call of the same sid is marked canceled (<see cref="CancelResult.Running"/>);
    /// an unknown call is recorded canceled only while the open screen still owns <paramref name="sid"/>
    /// (<see cref="CancelResult.Blocked"/>); finished calls and foreign sids are <see cref="CancelResult.Ignored"/>.</summary>
    public CancelResult Cancel(string? openSid, string? sid, string? call)
    {
        if (!RemoteScreenIds.IsSid(sid) || !RemoteScreenIds.IsCall(call))
        {
            return CancelResult.Ignored;
        }
        lock (_lock)
        {
            if (_calls.TryGetValue(call!, out var e))
            {
                // Only the sid that registered the call may cancel it.
                if (e.State != RemoteCallGate.State.Running || !RemoteScreenIds.Equal(e.Sid, sid))
                {
                    return CancelResult.Ignored;               // finished call stays finished
                }
                e.State = RemoteCallGate.State.Canceled;
                return CancelResult.Running;
            }
            if (!RemoteScreenIds.IsSid(openSid) || !RemoteScreenIds.Equal(openSid, sid))
            {
                return CancelResult.Ignored;                   // from an older window generation
            }
            // Recording the cancel before the call arrives makes the later TryAccept for that id
            // fail.
            Add(call!, new RemoteCallGate.Entry(sid!, RemoteCallGate.State.Canceled));
            return CancelResult.Blocked;
        }
    }

    /// <summary>Completion guard for the worker's final result emission.</summary>
    public bool TryFinish(string? call)
    {
        if (call is null)
        {
            return false;
        }
        lock (_lock)
        {
            // The assignment inside the condition flips Running to Done, so only the first caller
            // for a call gets true.
            return _calls.TryGetValue(call, out var e) && e.State == RemoteCallGate.State.Running
                && (_calls[call].State = RemoteCallGate.State.Done) == RemoteCallGate.State.Done;
        }
    }

    /// <summary>True while the command is registered and untouched (not finished, not cancel-marked): gates frame delivery and result emission.</summary>
    public bool IsRunning(string? call)
    {
        if (call is null)
        {
            return false;
        }
        lock (_lock)
        {
            return _calls.TryGetValue(call, out var e) && e.State == RemoteCallGate.State.Running;
        }
    }

    private void Add(string call, RemoteCallGate.Entry e)
    {
        _calls[call] = e;
        _order.Enqueue(call);
        // The scan is bounded by the queue length at start so a queue full of running calls cannot
        // loop forever.
        for (int scan = _order.Count; _calls.Count > _capacity && scan > 0; scan--)
        {
            string oldest = _order.Dequeue();
            if (_calls.TryGetValue(oldest, out var old)
                && old.State == RemoteCallGate.State.Running)
            {
                // Re-enqueued running calls move to the back and are reconsidered on a later Add.
                _order.Enqueue(oldest);  // cleanup must never orphan an active worker
            }
            else
            {
                _calls.Remove(oldest);  // evict oldest first
            }
        }
    }

    /// <summary><c>screen_result</c> and <c>screen_progress</c> are emitted REGARDLESS of the cancel flag.</summary>
    public static bool AlwaysSend(string? commandType) => commandType is "screen_result" or "screen_progress";

    private sealed class Entry
    {
        public readonly string Sid;
        public RemoteCallGate.State State;

        public Entry(string sid, RemoteCallGate.State state)
        {
            Sid = sid;
            State = state;
        }
    }

    private enum State { Running, Done, Canceled }

    /// <summary>Tool + argument-size validation for a call arriving from the account; null when valid.</summary>
    public static string? CheckCall(string tool, JsonObject args)
    {
        // The allowlist is built once from the tool list at type initialization; names are matched
        // case-sensitively.
        if (tool is null || !KnownTools.Contains(tool))
        {
            return "Bilinmeyen araç: " + ScreenText.Clean(tool ?? "", 40);
        }
        // An oversized argument object is rejected before it is offered.
        return Encoding.UTF8.GetByteCount(args.ToJsonString()) > MaxArgsBytes
            ? "Araç argümanları çok büyük (en fazla 64 KB)."
            : null;
    }

    /// <summary>The remote's argument object (or an empty one when the tool takes none); anything but an object is an error.</summary>
    public static JsonObject ParseArgs(JsonNode? args, out string? error)
    {
        error = null;
        switch (args)
        {
            case null: return new JsonObject();
            case JsonObject o: return (JsonObject)o.DeepClone();         // detach from the message: owned by this command only
            default: error = InvalidCall; return null!;
        }
    }

    /// <summary>Bounds an outgoing result (16 000 chars): ok bool + optional text/error/file_id/mime.</summary>
    public static JsonObject BoundResult(JsonObject r)
    {
        // ok is true only for a real JSON boolean true; strings or numbers become false.
        bool ok = r["ok"] is JsonValue v && v.TryGetValue(out bool b) && b;
        var o = new JsonObject { ["ok"] = ok };
        if (Json.Str(r, "text") is { } t)
        {
            o["text"] = Cut(t);
        }
        if (Json.Str(r, "error") is { } e)
        {
            o["error"] = Cut(e);
        }

        // A screenshot answer carries its file id, never the local path.
        if (Json.Str(r, "file_id") is { } fileId)
        {
            o["file_id"] = fileId;
        }
        // mime is kept only alongside a file_id.
        if (Json.Str(r, "mime") is { } m && Json.Str(r, "file_id") is not null)
        {
            o["mime"] = m;
        }

        return o;
    }

    /// <summary>
    /// Long text keeps 15999 characters plus an ellipsis, giving exactly 16000.
    /// </summary>
    private static string Cut(string s) => s.Length <= MaxResultText ? s : s[..15999] + "…";
}

/// <summary>Local remote-bridge panel logic (history, consent) + error mapping.</summary>
public static class RemotePanel
{
    /// <summary>Shown when an administrator disabled the screen assistant for this device.</summary>
    public const string DisabledText = "Yönetici bu bilgisayarda ekran asistanını kapattı.";

    /// <summary>One-time consent dialog text.</summary>
    public const string ConsentText = "Ekran asistanı açtığın pencerenin içeriğini jalnoRo sunucu bilgisayarı üzerinden yapay zekâya gönderir. Şifre alanları okunmaz.";

    public const int HistoryLimit = 10;

    /// <summary>A screen conversation ("🖥 " title) of this user; entries without a boolean "mine" flag count as own.</summary>
    public static bool IsOwnScreenConversation(JsonNode? c)
    {
        if (c is not JsonObject o || !(Json.Str(o, "title") ?? "").StartsWith("🖥 ", StringComparison.Ordinal))
        {
            return false;
        }
        // Only an explicit boolean false excludes an entry; a missing or non-boolean mine counts
        // as own.
        return o["mine"] is not JsonValue v || !v.TryGetValue(out bool mine) || mine;
    }

    /// <summary>The latest own screen conversations, flattened for the panel.</summary>
    public static JsonArray History(JsonArray items, string? currentId)
    {
        return new JsonArray(items
            .Where(IsOwnScreenConversation)
            .Take(HistoryLimit)
            .Select(c => (JsonNode?)new JsonObject
            {
                ["id"] = Json.Str(c!, "id"),
                ["title"] = Json.Str(c!, "title"),
                ["updatedAt"] = c!["updatedAt"]?.DeepClone(),
                ["preview"] = Json.Str(c!, "preview"),
                ["current"] = currentId != null && Json.Str(c!, "id") == currentId
            })
            .ToArray());
    }

    public static bool ScreenDisabled(JsonNode? deviceResponse)
    {
        if (deviceResponse == null)
        {
            return false;
        }
        // Only a caller.screen_disabled flag counts; a null response means enabled.
        return Json.Bool(deviceResponse["caller"], "screen_disabled");
    }

    public static string SendFailedText(Exception ex)
        => ex is RelayException relay ? relay.UserMessage : ex.Message;
}
