/*
 * Runs a named-pipe server for screen tool calls and relays each call to the client through the
 * emit callback. Start creates the token and pipe name and launches AcceptLoop, which hands each
 * connection to Serve. Serve reads one JSON line and passes it to Handle. Handle checks the token,
 * takes the single-slot semaphore, registers a Pending under a fresh call tag and emits
 * screen.call. The call is resolved by Complete, by its timer, by an emit failure or by Close, and
 * ToPipeResponse then turns the result into the reply line. Complete and Progress accept only the
 * owner, session id and key given to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoRo.Core.Screen;

/// <summary>
/// İstemci oturumdaki ekran aracı köprüsü. Ekran araçlarının çağrıları
/// yerel Pipe üzerinden bu sürece gelir; köprü her çağrıyı screen.call
/// olarak istemciye yayınlar ve sonucu (metin ya da indirilen görüntü)
/// boruya geri yazar. Çağrılar sırayla işlenir.
/// </summary>
public sealed class RemoteScreenProxy : IDisposable
{
    /// <summary>Araç açıklamalarına eklenen sahiplik satırı (model
    /// yönergesi): ekran araçları kullanıcının bilgisayarında çalışır,
    /// dosya/komut araçları sunucuda.</summary>
    public const string ContextLine =
        "Ekran araçları kullanıcının kendi bilgisayarındaki (istemci) " +
        "pencerede çalışır; dosya/komut araçların ise sunucu bilgisayarda " +
        "çalışır, ikisini karıştırma.";

    /// <summary>Boruya dönen hata metinleri.</summary>
    public const string NoResponse = "İstemci bilgisayar yanıt vermedi.";
    public const string ImageFailed = "Ekran görüntüsü alınamadı.";
    public const string InvalidSession = "Geçersiz oturum.";

    /// <summary>
    /// Of these, _owner, _sid and _key are checked by Matches; _targetLabel and _mcpExe are only
    /// passed into ScreenSessionInfo.
    /// </summary>
    private readonly string _owner, _sid, _key, _targetLabel, _mcpExe;
    private readonly Func<string, JsonObject, Task> _emit;
    /// <summary>
    /// 0/1 flags switched with Interlocked.Exchange, so Start and Close each take effect once.
    /// </summary>
    private int _started, _closed;

    /// <summary>
    /// Count 1 lets one Handle at a time go past the wait, so calls reach the client one after
    /// another even though several connections are served at once.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Keyed by call tag. Whichever of Complete, the timer, an emit failure or Close removes the
    /// entry first resolves the call, and TryRemove picks that winner.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pending> _pending = new();
    /// <summary>
    /// Empty until Start sets them.
    /// </summary>
    private string _token = "", _pipe = "";

    /// <summary>Çağrı zaman aşımı (varsayılan 60 sn). İstemci çağrının
    /// sürdüğünü bildirince süre HumanTimeout'a (varsayılan 11 dk)
    /// uzatılır; süre dolunca iptal yayılır ve çağrı yanıt yok sonucuyla
    /// çözülür.</summary>
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan HumanTimeout { get; init; } = TimeSpan.FromMinutes(11);

    public RemoteScreenProxy(string owner, string sid, string key, string targetLabel, string mcpExe,
        Func<string, JsonObject, Task> emit)
    {
        _owner = owner;
        _sid = sid;
        _key = key;
        _targetLabel = targetLabel;
        _mcpExe = mcpExe;
        _emit = emit;
    }

    /// <summary>Sonuçta file_id varsa görüntüyü indirir (bayt ve MIME türü).</summary>
    public System.Func<string,System.Threading.Tasks.Task<(byte[]? Bytes, string? Mime)>>? FetchImage { get; init; }

    /// <summary>Oturumu başlat: belirteç ve boru adını üret, bağlantı
    /// döngüsünü başlat. İkinci çağrıda hata verir.</summary>
    public ScreenSessionInfo Start()
    {
        // Exchange returns the previous value, so a second call sees 1 and throws.
        if (Interlocked.Exchange(ref _started, 1) == 1) throw new InvalidOperationException("Proxy zaten başlatıldı.");
        _token = ScreenToken.New();
        _pipe = ScreenProtocol.NewPipeName();
        // Start returns without waiting for a client to connect.
        _ = Task.Run(AcceptLoop);
        return new ScreenSessionInfo(_token, _pipe, _mcpExe, _targetLabel, Environment.ProcessId, Remote: true);
    }

    /// <summary>İstemciden gelen çağrı sonucu: kimlikler eşleşir ve çağrı
    /// hâlâ bekliyorsa çözülür.</summary>
    public bool Complete(string owner, string sid, string key, string call, JsonObject result)
    {
        // Identities are checked before anything is removed, so a call with wrong ids cannot
        // remove a waiting call.
        if (!Matches(owner, sid, key, call)) return false;
        // Completion happens once: a repeated Complete, or one arriving after the timeout, finds
        // no entry and returns false.
        if (!_pending.TryRemove(call, out var p)) return false;
        p.Tcs.TrySetResult(result);
        return true;
    }

    /// <summary>İstemci çağrının sürdüğünü bildirdi: zaman aşımı
    /// HumanTimeout'a uzatılır.</summary>
    public bool Progress(string owner, string sid, string key, string call)
    {
        if (!Matches(owner, sid, key, call)) return false;
        if (!_pending.TryGetValue(call, out var p)) return false;
        try
        {
            // CancelAfter restarts the countdown from now. For example, a progress report at 50 s
            // moves the deadline to 11 minutes after the report, not 60 s after the start.
            p.Timer.CancelAfter(HumanTimeout);
        }
        catch (ObjectDisposedException)
        {
            // Handle's finally disposes the timer once the call ends, so a late progress report
            // returns false.
            return false;
        }
        return true;
    }

    /// <summary>
    /// The single &amp; operators evaluate every identity and shape check even after one fails. The
    /// closed flag is joined last with &amp;&amp;.
    /// </summary>
    private bool Matches(string owner, string sid, string key, string call) =>
        RemoteScreenIds.Equal(owner, _owner) & RemoteScreenIds.IsSid(sid) & RemoteScreenIds.Equal(sid, _sid)
        & RemoteScreenIds.IsKey(key) & RemoteScreenIds.Equal(key, _key) & RemoteScreenIds.IsCall(call)
        && Volatile.Read(ref _closed) == 0;

    /// <summary>Proxy'yi kapat: bağlantı döngüsünü durdur, bekleyen
    /// çağrıları iptal et.</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        // Cancelling _life ends AcceptLoop and releases waits on the semaphore and on image
        // downloads.
        try { _life.Cancel(); } catch (ObjectDisposedException) { }
        // Bekleyen çağrılara iptal yayılır ve kapalı sonucuyla çözülürler.
        foreach (var id in _pending.Keys.ToList())
        {
            // An entry the timer or Complete has already taken is skipped, so each call is
            // resolved once.
            if (!_pending.TryRemove(id, out var p)) continue;
            EmitCancel(id);
            p.Tcs.TrySetResult(Fail("Ekran asistanı paneli kapalı; işlem yapılamadı."));
        }
    }

    public void Dispose() => Close();

    private static NamedPipeServerStream CreatePipe(string name)
    {
        // The pipe is owned by the current user, who has full control, as do builtin
        // administrators. Network access is denied. Up to 4 instances may exist at once.
        var security = new PipeSecurity();
        var user = WindowsIdentity.GetCurrent().User!;
        security.SetOwner(user);
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        return NamedPipeServerStreamAcl.Create(
            name, PipeDirection.InOut, 4, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>
    /// Each pass creates a new instance, waits for one client, hands it to Serve and loops straight
    /// away, so another client can connect while an earlier one is still served.
    /// </summary>
    private async Task AcceptLoop()
    {
        while (!_life.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                server = CreatePipe(_pipe);
            }
            catch (Exception ex)
            {
                // Creation failures are retried every 3 s; cancellation during the delay ends the
                // loop.
                Log.Error("Uzak ekran borusu açılamadı", ex);
                try
                {
                    await Task.Delay(3000, _life.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }
            try
            {
                await server.WaitForConnectionAsync(_life.Token);
            }
            catch
            {
                // A failed wait disposes the instance; the loop stops only if _life was cancelled.
                await server.DisposeAsync();
                if (_life.IsCancellationRequested) break;
                continue;
            }
            _ = Task.Run(() => Serve(server));
        }
    }

    private async Task Serve(NamedPipeServerStream server)
    {
        await using var _ = server;
        try
        {
            var utf8 = new UTF8Encoding(false);
            // leaveOpen is true, so the server stream is disposed once, by the await using above.
            using var reader = new StreamReader(server, utf8, false, 4096, true);
            await using var writer = new StreamWriter(server, utf8, 4096, true) { AutoFlush = true };
            using var readCt = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            // The 15 s limit covers only reading the request line, not the wait for the client's
            // result.
            readCt.CancelAfter(TimeSpan.FromSeconds(15));
            var line = await reader.ReadLineAsync(readCt.Token);
            // Null means the client disconnected without sending a line.
            if (line == null) return;
            var response = await Handle(line);
            await writer.WriteLineAsync(response.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Boru hatası ya da kapanış: yanıt yazılamaz.
        }
        catch (Exception ex)
        {
            Log.Error("Uzak ekran isteği", ex);
        }
    }

    private async Task<JsonObject> Handle(string line)
    {
        JsonObject? req;
        // A parse error or JSON that is not an object both give the invalid-request reply.
        try { req = JsonNode.Parse(line) as JsonObject; } catch { req = null; }
        if (req == null) return Fail("Geçersiz istek.");
        // The token is checked before the request queues on the semaphore.
        if (!ScreenToken.Equal(Json.Str(req, "token"), _token)) return Fail(InvalidSession);
        var tool = Json.Str(req, "tool") ?? "";
        var args = req["args"] as JsonObject ?? new JsonObject();

        try
        {
            await _serial.WaitAsync(_life.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            return Fail("Ekran asistanı paneli kapalı; işlem yapılamadı.");
        }
        try
        {
            // Checked again after acquiring the slot, because Close may have run during the wait.
            if (Volatile.Read(ref _closed) == 1) return Fail("Ekran asistanı paneli kapalı; işlem yapılamadı.");
            var call = RemoteScreenIds.NewCall();
            var p = new Pending();
            _pending[call] = p;
            try
            {
                using var reg = p.Timer.Token.Register(() =>
                {
                    // The key-value TryRemove removes the entry only while it is still this
                    // Pending, so a timeout racing Complete resolves the call once.
                    if (!_pending.TryRemove(new KeyValuePair<string, Pending>(call, p))) return;
                    EmitCancel(call);
                    p.Tcs.TrySetResult(Fail(NoResponse));
                });
                // The timer starts before the emit, so an emit that hangs counts against the same
                // timeout.
                p.Timer.CancelAfter(CallTimeout);
                try
                {
                    // args is deep-cloned because it already belongs to req, and a JsonNode can
                    // have only one parent.
                    await _emit("screen.call", new JsonObject
                    {
                        ["sid"] = _sid, ["call"] = call, ["tool"] = tool, ["args"] = args.DeepClone(),
                    }).WaitAsync(p.Timer.Token);
                }
                catch (Exception ex)
                {
                    Log.Warn("screen.call yayılamadı: " + ex.Message);
                    // If the timeout caused the failure, the timer callback has already removed
                    // and resolved the entry, so this does nothing.
                    if (_pending.TryRemove(new KeyValuePair<string, Pending>(call, p)))
                        p.Tcs.TrySetResult(Fail(NoResponse));
                }
                // Waits until Complete, the timer, an emit failure or Close sets the result.
                var result = await p.Tcs.Task;
                return await ToPipeResponse(result);
            }
            finally
            {
                // Removes the entry if it is still there and disposes the timer, after which
                // Progress for this call fails.
                _pending.TryRemove(new KeyValuePair<string, Pending>(call, p));
                p.Timer.Dispose();
            }
        }
        finally
        {
            try { _serial.Release(); } catch (ObjectDisposedException) { }
        }
    }

    private async Task<JsonObject> ToPipeResponse(JsonObject result)
    {
        // Only a JSON true in "ok" counts as success. Missing, non-bool or false gives the
        // result's error text or a generic message.
        if (!(result["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok))
            return Fail(Json.Str(result, "error") ?? "İşlem başarısız.");
        if (Json.Str(result, "file_id") is { Length: > 0 } fid)
        {
            if (FetchImage == null) return Fail(ImageFailed);
            try
            {
                // Bounded by _life, so Close stops waiting on a hanging download.
                var (bytes, mime) = await FetchImage(fid).WaitAsync(_life.Token);
                if (bytes == null || bytes.Length == 0) return Fail(ImageFailed);
                return new JsonObject
                {
                    ["ok"] = true,
                    ["image"] = Convert.ToBase64String(bytes),
                    ["mime"] = !string.IsNullOrEmpty(mime) ? mime : (Json.Str(result, "mime") ?? "image/png"),
                };
            }
            catch (OperationCanceledException) when (_life.IsCancellationRequested)
            {
                return Fail("Ekran asistanı paneli kapalı; işlem yapılamadı.");
            }
            catch (Exception ex)
            {
                Log.Warn("Uzak ekran görüntüsü indirilemedi: " + ex.Message);
                return Fail(ImageFailed);
            }
        }
        // A missing text field becomes an empty string.
        return new JsonObject { ["ok"] = true, ["text"] = Json.Str(result, "text") ?? "" };
    }

    /// <summary>Çağrı zaman aşımı/iptalde istemciye screen.cancel yayınla.</summary>
    private void EmitCancel(string call)
    {
        try
        {
            // The task is not awaited; the continuation logs only faults, and an exception thrown
            // synchronously by _emit is caught below.
            _emit("screen.cancel", new JsonObject { ["sid"] = _sid, ["call"] = call })
                .ContinueWith(t => Log.Warn("screen.cancel yayılamadı: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            Log.Warn("screen.cancel yayılamadı: " + ex.Message);
        }
    }

    private static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };

    private sealed class Pending
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps Handle's continuation from running inline inside
        /// Complete, the timer callback or Close.
        /// </summary>
        public readonly TaskCompletionSource<JsonObject> Tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly CancellationTokenSource Timer = new();
    }
}
