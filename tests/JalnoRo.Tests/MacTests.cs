/*
 * Tests MacHost against a real Photino window whose page echoes every MacHost post back into one
 * shared list. Replies and events are then taken from that list by matching. MacWindow is a class
 * fixture, so all MacTests share one window and one list. Tests that need an account create a new
 * one on the relay stub, and where a server is needed they start a FakeServer device. FakeServer
 * answers relay commands with fixed results and streams a short reply with a file. Each request
 * carries a new id and Wait removes the first match, so each reply or event is consumed only once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Relay;
using JalnoRo.Desktop;
using JalnoRo.Mac;
using Photino.NET;
using Xunit;

namespace JalnoRo.Tests;

/// <summary>
/// A real Photino window (under Xvfb when there is no display) with a page that echoes back all
/// MacHost posts, joined to MacHost as Program.cs does.
/// </summary>
public sealed class MacWindow : IDisposable
{
    /// <summary>
    /// The page sends back every message MacHost posts, unchanged. Its first post, ready, tells the
    /// constructor that echoing works.
    /// </summary>
    const string EchoPage = "<html><body><script>window.external.receiveMessage(function (m) { window.external.sendMessage(m); });"
                            + "window.external.sendMessage('{\"ready\":true}');</script></body></html>";
    /// <summary>
    /// Parsed echoes of every post. Locked because the window thread appends while tests search.
    /// </summary>
    readonly List<JsonNode> _got = new();
    PhotinoWindow? _window;
    /// <summary>
    /// Last request id, raised with Interlocked so concurrent Ask calls never share an id.
    /// </summary>
    int _id;

    internal MacHost Host { get; }

    /// <summary>
    /// Calls the C library directly, because Environment.SetEnvironmentVariable does not change the
    /// native environment on Unix.
    /// </summary>
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    public MacWindow()
    {
        RelayStubHost.Start();
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // -terminate: Xvfb ends by itself once this process (its only client) has gone.
            var display = ":" + (200 + Environment.ProcessId % 500);
            // stderr is redirected and drained by an empty handler, so Xvfb cannot block on a full
            // pipe.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", display + " -screen 0 1024x768x24 -nolisten tcp -terminate") { RedirectStandardError = true })!;
            xvfb.ErrorDataReceived += (_, _) => { };
            xvfb.BeginErrorReadLine();
            // Waits up to 100 × 50 ms = 5 s for the X socket of that display number; display[1..]
            // drops the colon.
            for (var i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + display[1..]); i++) Thread.Sleep(50);
            setenv("DISPLAY", display, 1); // GTK reads the native environment
        }
        // WaitForClose blocks its thread for the window's whole life, so the window runs on its
        // own background thread, which does not keep the process alive.
        new Thread(() =>
        {
            var w = new PhotinoWindow().SetTitle("jalnoRo test").SetLogVerbosity(0);
            w.RegisterWebMessageReceivedHandler((_, m) => { lock (_got) _got.Add(JsonNode.Parse(m)!); });
            w.LoadRawString(EchoPage);
            _window = w;
            w.WaitForClose();
        }) { IsBackground = true }.Start();
        // Builds MacHost only after the page's ready post, so replies are not posted to a page
        // that cannot echo yet.
        Wait(m => Json.Bool(m, "ready"));
        Host = new MacHost(_window!);
    }

    /// <summary>Sends one page message and returns MacHost's reply to it.</summary>
    public JsonNode Ask(string cmd, JsonObject? args = null)
    {
        var id = Interlocked.Increment(ref _id);
        // The message has the shape the page would send. Waiting on replyTo equal to this id skips
        // events and replies to other requests.
        Host.OnMessage(new JsonObject { ["id"] = id, ["cmd"] = cmd, ["args"] = args ?? new JsonObject() }.ToJsonString());
        return Wait(m => Json.Num(m, "replyTo") == id);
    }

    /// <summary>The data of a successful reply.</summary>
    public JsonNode? Data(string cmd, JsonObject? args = null)
    {
        var r = Ask(cmd, args);
        // Fails the test with the reply's error text when ok is false.
        Assert.True(Json.Bool(r, "ok"), Json.Str(r, "error"));
        return r["data"];
    }

    /// <summary>The first posted message (reply or event) that matches, waiting up to 30 s.</summary>
    public JsonNode Wait(Func<JsonNode, bool> match)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < end)
        {
            lock (_got)
            {
                // The match is removed, so it cannot satisfy a later Wait, and two waits for the
                // same event type get successive messages.
                var i = _got.FindIndex(m => match(m));
                if (i >= 0) { var m = _got[i]; _got.RemoveAt(i); return m; }
            }
            // Polls every 30 ms until the 30 s deadline.
            Thread.Sleep(30);
        }
        throw new TimeoutException("MacHost bu iletiyi göndermedi.");
    }

    /// <summary>
    /// Picks a posted event by its event name.
    /// </summary>
    public JsonNode Event(string type) => Wait(m => Json.Str(m, "event") == type);

    /// <summary>
    /// The window stays open until the test process ends: MacHost's loops may still post to it
    /// after Dispose (in the app the process ends right after), and a closed window would crash.
    /// </summary>
    public void Dispose() => Host.Dispose();
}

/// <summary>A server device of the account answering commands as the service's RelayWorker does.</summary>
sealed class FakeServer : IDisposable
{
    /// <summary>
    /// Cancelled on Dispose to end the poll loop.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    public RelayClient Client { get; }
    public string Id { get; }
    /// <summary>
    /// Every command received, in order. Locked because the loop appends while tests read through
    /// Command.
    /// </summary>
    public List<RelayCommand> Seen { get; } = new();
    /// <summary>
    /// Relay id of the file uploaded at start, returned later as the reply's attachment.
    /// </summary>
    public string FileId { get; }

    FakeServer(RelayClient client, string id, string fileId)
    {
        (Client, Id, FileId) = (client, id, fileId);
        // Polling starts inside the constructor, before StartAsync waits for the device to show
        // online.
        _ = Task.Run(LoopAsync);
    }

    public static async Task<FakeServer> StartAsync(string email)
    {
        // Registers a server-kind device on the account so client devices see it in their server
        // list.
        var (rc, id) = await RelayStubHost.DeviceAsync(email, "server", "srv-" + email);
        var file = Path.Combine(TestEnv.DataDir, "rapor.txt");
        File.WriteAllText(file, "rapor içeriği");
        var srv = new FakeServer(rc, id, await rc.UploadFileAsync(file, CancellationToken.None));
        while (!(await rc.GetServersAsync(CancellationToken.None)).Single(x => x.Id == id).Online) await Task.Delay(50);
        return srv;
    }

    /// <summary>
    /// Failures while running back off 200 ms and retry. Once cancelled, the exception is swallowed
    /// and the loop ends.
    /// </summary>
    async Task LoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
            try
            {
                foreach (var c in (await Client.PollAsync(ct)).Commands)
                {
                    lock (Seen) Seen.Add(c);
                    // Only c1 exists here. Any other conv_get id is completed with an error text,
                    // which reaches the page as that reply's error.
                    if (c.Type == "conv_get" && Json.Str(c.Payload, "conversation_id") != "c1")
                    {
                        await Client.CompleteAsync(c.Id, null, "Sohbet bulunamadı.", ct);
                        continue;
                    }
                    // Completes each command with a fixed result chosen by type; any other type
                    // gets { ok: true }.
                    await Client.CompleteAsync(c.Id, c.Type switch
                    {
                        "chat_send" => new JsonObject { ["conversation_id"] = "c1" },
                        "conv_list" => new JsonObject { ["conversations"] = new JsonArray(new JsonObject { ["id"] = "c1", ["title"] = "Deneme" }) },
                        "conv_get" => new JsonObject { ["conversation"] = new JsonObject { ["id"] = "c1", ["messages"] = new JsonArray() } },
                        _ => new JsonObject { ["ok"] = true },
                    }, null, ct);
                    // After completing chat_send, the turn is streamed back to the sending device
                    // named in from. client_ref is echoed so the page can match the turn to its
                    // request.
                    if (c.Type == "chat_send") await TurnAsync(Json.Str(c.Payload, "from")!, Json.Str(c.Payload, "client_ref"), ct);
                }
            }
            catch when (!ct.IsCancellationRequested) { await Task.Delay(200); }
            catch { }
    }

    async Task TurnAsync(string to, string? clientRef, CancellationToken ct)
    {
        var reply = new JsonObject { ["id"] = "a1", ["role"] = "assistant", ["blocks"] = new JsonArray() };
        // DeepClone is needed because a JsonNode can have only one parent, and reply itself is
        // later placed inside turn.finished.
        await Client.PushEventAsync(to, "turn.started", "c1", new JsonObject { ["clientRef"] = clientRef, ["assistantMessage"] = reply.DeepClone() }, ct);
        foreach (var t in new[] { "Mer", "haba" })
            await Client.PushEventAsync(to, "text.delta", "c1", new JsonObject { ["messageId"] = "a1", ["index"] = 0, ["text"] = t }, ct);
        // The attachment gives only the relay file id; turning it into a page URL is left to
        // MacHost.
        reply["attachments"] = new JsonArray(new JsonObject { ["name"] = "rapor.txt", ["remoteFileId"] = FileId });
        await Client.PushEventAsync(to, "turn.finished", "c1", new JsonObject { ["clientRef"] = clientRef, ["message"] = reply }, ct);
    }

    /// <summary>
    /// Latest command of that type; Last throws if none has been seen.
    /// </summary>
    public RelayCommand Command(string type) { lock (Seen) return Seen.Last(c => c.Type == type); }

    public void Dispose()
    {
        _cts.Cancel();
        Client.Dispose();
    }
}

/// <summary>
/// The IClassFixture shares one MacWindow across every test here, so all tests post through the
/// same host and list.
/// </summary>
public class MacTests : IClassFixture<MacWindow>
{
    readonly MacWindow _mac;

    public MacTests(MacWindow mac) => _mac = mac;

    /// <summary>A new paid account with one server, signed in through the page's signIn command.</summary>
    async Task<FakeServer> SignedInAsync()
    {
        var email = RelayStubHost.AddAccount();
        // Paying before the server starts and before signIn lets sign-in find an active account
        // with an online server.
        RelayStubHost.Pay(email);
        var srv = await FakeServer.StartAsync(email);
        _mac.Data("signIn", new JsonObject { ["email"] = email, ["password"] = RelayStubHost.Password });
        return srv;
    }

    [Fact]
    public void Sign_in_refuses_an_empty_password()
    {
        // Checks the exact refusal text for an empty password.
        var r = _mac.Ask("signIn", new JsonObject { ["email"] = "a@b.c", ["password"] = "" });
        Assert.Equal((false, "E-posta ve şifrenizi girin."), (Json.Bool(r, "ok"), Json.Str(r, "error")));
    }

    [Fact]
    public void An_unpaid_account_shows_the_relay_reason()
    {
        var email = RelayStubHost.AddAccount();
        // Sign-in itself reports ok for an unpaid account. Only getStatus shows it cannot be used,
        // with the relay's reason in detail.
        Assert.True(Json.Bool(_mac.Data("signIn", new JsonObject { ["email"] = email, ["password"] = RelayStubHost.Password }), "ok"));
        var auth = _mac.Data("getStatus")!["auth"];
        Assert.False(Json.Bool(auth, "loggedIn"));
        Assert.Contains("ödemesi yapılmadı", Json.Str(auth, "detail"));
    }

    [Fact]
    public async Task Servers_are_listed_and_one_is_selected()
    {
        using var srv = await SignedInAsync();
        var list = _mac.Data("getServers")!.AsArray();
        Assert.Contains(list, s => Json.Str(s, "id") == srv.Id && Json.Bool(s, "online"));
        // An unknown id gets this refusal. Selecting the real server then lets listConversations
        // go through the relay to FakeServer, which returns c1.
        Assert.Equal("Sunucu bulunamadı. Listeyi yenileyin.", Json.Str(_mac.Ask("selectServer", new JsonObject { ["id"] = "yok" }), "error"));
        Assert.True(Json.Bool(_mac.Data("selectServer", new JsonObject { ["id"] = srv.Id }), "selected"));
        Assert.Equal("c1", Json.Str(_mac.Data("listConversations")![0], "id"));
    }

    [Fact]
    public async Task A_message_is_sent_and_the_streamed_reply_and_its_file_come_back()
    {
        using var srv = await SignedInAsync();
        _mac.Data("send", new JsonObject { ["text"] = "Merhaba", ["clientRef"] = "r1" });
        Assert.Equal("r1", Json.Str(_mac.Event("turn.started")["data"], "clientRef"));
        // Two Event calls take the two deltas in the order they were posted, because Wait removes
        // each one.
        var text = Json.Str(_mac.Event("text.delta")["data"], "text") + Json.Str(_mac.Event("text.delta")["data"], "text");
        Assert.Equal("Merhaba", text);
        // The attachment comes back as a remote-file URL built from FakeServer's FileId.
        var url = Json.Str(_mac.Event("turn.finished")["data"]!["message"]!["attachments"]![0], "url")!;
        Assert.Equal("jalnoro-remote://remote.jalnoro/file/" + srv.FileId, url);
        // ServeRemoteFile fetches the file behind that URL and reports its MIME type through the
        // out parameter.
        using var file = new StreamReader(_mac.Host.ServeRemoteFile(url, out var type));
        Assert.Equal(("rapor içeriği", "text/plain"), (file.ReadToEnd(), type));
        // Shows the text typed on the page arrived at the server in the chat_send payload.
        Assert.Equal("Merhaba", Json.Str(srv.Command("chat_send").Payload, "text"));
    }

    [Fact]
    public async Task A_conversation_is_renamed_and_deleted_and_server_errors_reach_the_page()
    {
        using var srv = await SignedInAsync();
        _mac.Data("renameConversation", new JsonObject { ["id"] = "c1", ["title"] = "Yeni ad" });
        Assert.Equal("Yeni ad", Json.Str(srv.Command("conv_rename").Payload, "title"));
        _mac.Data("deleteConversation", new JsonObject { ["id"] = "c1" });
        Assert.Equal("c1", Json.Str(srv.Command("conv_delete").Payload, "conversation_id"));
        // c9 is not c1, so FakeServer's error text reaches the page unchanged.
        Assert.Equal("Sohbet bulunamadı.", Json.Str(_mac.Ask("getConversation", new JsonObject { ["id"] = "c9" }), "error"));
    }

    [Fact]
    public void The_update_check_reads_the_relay_manifest()
    {
        // Publishes a release on the stub relay for the mac-stable channel, which the update check
        // below reads.
        RelayStubHost.Post("/stub/release", new JsonObject
        {
            ["channel"] = "mac-stable", ["version"] = "9.1.0", ["notes"] = "Yenilikler", ["file_name"] = "jalnoRo-9.1.0.dmg", ["data"] = "ZG1n",
        });
        // Points the update check at the stub's manifest for that channel. The variable stays set
        // for the rest of the process.
        Environment.SetEnvironmentVariable("JALNORO_UPDATE_MANIFEST", RelayStubHost.BaseUrl + "/jalnoro/update.php?channel=mac-stable");
        var u = _mac.Data("checkUpdate");
        Assert.Equal(("9.1.0", "Yenilikler"), (Json.Str(u, "latest"), Json.Str(u, "notes")));
        // checkUpdate also posts an update.available event carrying the same version.
        Assert.Equal("9.1.0", Json.Str(_mac.Event("update.available")["data"], "latest"));
    }

    [Fact]
    public async Task A_refused_connection_is_reported_as_remote_lost_with_its_status()
    {
        // Registers a client device and then revokes it, so its relay calls are refused.
        var (rc, id) = await RelayStubHost.DeviceAsync(RelayStubHost.AddAccount(), "client", "cli-revoked");
        RelayStubHost.Post("/stub/revoke", new JsonObject { ["device_id"] = id });
        var lost = new TaskCompletionSource<JsonNode?>();
        // RemoteChat reports through this callback. Only remote.lost completes the task, carrying
        // that event's data.
        using var chat = new RemoteChat(rc, "srv", "Sunucu", (type, _, data) => { if (type == "remote.lost") lost.TrySetResult(data); });
        var data = await lost.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // 401 is the status the relay returned for the revoked device; after it the chat reports
        // itself disconnected.
        Assert.Equal(401, Json.Num(data, "status"));
        Assert.False(chat.Connected);
    }
}
