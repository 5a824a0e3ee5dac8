/*
 * Unit tests for the screen assistant: key and hotkey parsing, element line formatting, the
 * approval classifier, panel placement, turn and call bookkeeping, the remote call gate, the stdio
 * MCP bridge and the remote screen registry. Most tests call static helpers with inline inputs and
 * compare exact strings or tuples. The stateful types (RemoteTurnState, PanelCardCalls,
 * RemoteCallGate, RemoteScreenRegistry) are driven through fixed call sequences, so each assertion
 * depends on the calls before it. The last test writes into the shared test data folder and reads
 * the log folder.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Chat;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Screen;
using Xunit;

namespace JalnoRo.Tests;

public class ScreenTests
{
    /// <summary>
    /// Parses a key string and returns its first chord. The null-forgiving index throws at once on
    /// an unparsable string instead of handing a null chord to the classifier under test.
    /// </summary>
    static KeyChord K(string keys) => ScreenText.ParseKeys(keys, out _)![0];

    [Fact]
    public void Keys_parse_to_chords_and_chords_are_classified()
    {
        // "control" is accepted as an alias and spaces around "+" are ignored. Commas and spaces
        // both separate chords, and CanonicalKeys joins the chords with single spaces in the
        // "Ctrl+S" form.
        Assert.Equal("Ctrl+S Enter F12", ScreenText.CanonicalKeys(ScreenText.ParseKeys("control + s, enter f12", out _)!));
        // A repeated modifier collapses into one, so the chord still has a single Ctrl.
        Assert.Equal("Ctrl+A", ScreenText.CanonicalKeys(ScreenText.ParseKeys("ctrl+ctrl+a", out _)!));
        // Each bad input yields null plus a Turkish error naming the offending token. For "+ +"
        // the message says that no key was given at all.
        foreach (var (keys, error) in new[] { ("hyper+a", "Bilinmeyen değiştirici tuş: hyper"), ("ctrl+f25", "Bilinmeyen tuş: f25"), ("+ +", "Tuş verilmedi.") })
        {
            Assert.Null(ScreenText.ParseKeys(keys, out var e));
            Assert.Equal(error, e);
        }
        Assert.True(ScreenText.IsCommitChord(K("ctrl+s")) && ScreenText.IsAltChord(K("f10")) && ScreenText.IsPressChord(K("space")));
        // Shift+Tab moves focus and is also allowed in a password field, while Ctrl+Shift+Tab and
        // Home are not.
        Assert.True(ScreenText.IsFocusMovingChord(K("tab")) && ScreenText.IsPasswordSafeKey(K("shift+tab")));
        Assert.False(ScreenText.IsPasswordSafeKey(K("ctrl+shift+tab")) || ScreenText.IsPasswordSafeKey(K("home")));
        Assert.True(ScreenText.IsCharChord(K("shift+a")) && !ScreenText.IsCharChord(K("ctrl+a")));
        // Del counts as an extended key and a plain letter does not.
        Assert.True(ScreenText.IsExtendedKey(K("del").Key) && !ScreenText.IsExtendedKey(K("a").Key));
    }

    [Fact]
    public void Element_lines_labels_and_the_character_policy()
    {
        // Arguments are the id, type, name, value and the read-only, password and disabled flags.
        // Double quotes in the name become single quotes, the newline and following space in the
        // value collapse to one space, and each set flag adds a bracketed Turkish tag.
        Assert.Equal("e7 Edit \"User 'x'\" = \"val ue\" [salt okunur] [devre dışı]", ScreenText.FormatLine(7, "Edit", "User \"x\"", "val\n ue", true, false, true));
        // With the password flag set, the value "gizli" is left out and only the [şifre] tag
        // shows.
        Assert.Equal("e8 Edit \"Şifre\" [şifre]", ScreenText.FormatLine(8, "Edit", "Şifre", "gizli", false, true, false));
        // The text is cut to the given length of 3 and an ellipsis is appended.
        Assert.Equal("abc…", ScreenText.Clean("abcdef", 3));
        // Brackets become parentheses, the newline becomes a space, the zero-width space is
        // dropped and double quotes turn into single quotes.
        Assert.Equal("Excel (x) 'a'", ScreenText.SanitizeLabel("Excel [x]\n\u200b\"a\""));
        Assert.True(ScreenText.AcceptsCharacters(null, false) && ScreenText.AcceptsCharacters("Edit", true));
        // A null type with the flag set, a Button and a ListItem all refuse typed characters.
        Assert.False(ScreenText.AcceptsCharacters(null, true) || ScreenText.AcceptsCharacters("Button", false) || ScreenText.AcceptsCharacters("ListItem", true));
        // A Text element is actionable only when the last flag is set.
        Assert.True(ScreenText.IsActionable("Text", false, false, true) && !ScreenText.IsActionable("Text", false, false, false));
    }

    [Fact]
    public void Actions_that_commit_need_approval()
    {
        // "Silent" is not taken for the commit word "SİL", and "Display" is not a commit name
        // either.
        Assert.False(ActionClassifier.IsCommitName("Display") || ActionClassifier.IsCommitName("Silent"));
        // The accelerator ampersand in "&Kaydet" and the uppercase dotted İ in "SİL" do not stop a
        // match.
        Assert.True(ActionClassifier.IsCommitName("&Kaydet ve çık") && ActionClassifier.IsCommitName("SİL"));
        // "hyper+enter" still counts as a commit key although its modifier is unknown to
        // ParseKeys, while ctrl+ğ and Tab do not.
        Assert.True(ActionClassifier.IsCommitKey("ctrl+enter") && ActionClassifier.IsCommitKey("alt+f") && ActionClassifier.IsCommitKey("hyper+enter"));
        Assert.False(ActionClassifier.IsCommitKey("ctrl+ğ") || ActionClassifier.IsCommitKey("tab"));

        // Thin wrapper so each case below only spells out the keys, text and declared flag it
        // needs.
        bool Needs(string tool, string? name, string? type, string? cls, bool dialog, string? keys = null, string? text = null, bool declared = false)
            => ActionClassifier.NeedsApproval(tool, name, type, cls, dialog, keys, text, declared);
        // Clicking a "Tamam" Text element needs approval inside a dialog but not outside one.
        Assert.True(Needs("screen_click", "Tamam", "Text", null, true));
        Assert.False(Needs("screen_click", "Tamam", "Text", null, false));
        // In a #32770 window class, the "İptal" button is clicked freely while the "Ara" button
        // needs approval.
        Assert.False(Needs("screen_click", "İptal", "Button", "#32770", false));
        Assert.True(Needs("screen_click", "Ara", "Button", "#32770", false));
        Assert.True(Needs("screen_type", null, null, null, false, text: "a\nb"));
        // Tab only moves focus off the button. Space presses it, so the same target needs
        // approval.
        Assert.False(Needs("screen_key", "Ara", "Button", null, true, keys: "tab"));
        Assert.True(Needs("screen_key", "Ara", "Button", null, true, keys: "space"));
        // Setting the declared flag forces approval even with no name, type or keys.
        Assert.True(Needs("screen_focus", null, null, null, false, declared: true));
    }

    [Fact]
    public void Hotkeys_parse_and_the_panel_is_placed_beside_its_target()
    {
        // Parse returns a (modifiers, key code) pair: Ctrl+Space gives (2, 32) and F8 gives (0,
        // 0x77).
        Assert.Equal((2u, 32u), HotkeyParser.Parse("Ctrl+Space"));
        Assert.Equal((0u, 0x77u), HotkeyParser.Parse("F8"));
        // The ?? chain passes only if a bare letter, modifiers without a key and two chords all
        // return null.
        Assert.Null(HotkeyParser.Parse("A") ?? HotkeyParser.Parse("Shift+Ctrl") ?? HotkeyParser.Parse("ctrl+a b"));
        Assert.True(HotkeyParser.IsReserved(K("control+space"), null, "Ctrl+Space"));
        // Case, spacing and the "Control" alias are ignored. Two null hotkeys do not count as the
        // same.
        Assert.True(HotkeyParser.SameHotkey("ctrl + space", "Control+SPACE") && !HotkeyParser.SameHotkey(null, null));
        var defaults = new OverlaySettings();
        // Both default overlay hotkeys must parse, and they must differ from each other.
        Assert.True(HotkeyParser.Parse(defaults.Hotkey) is not null && HotkeyParser.Parse(defaults.Hotkey2) is not null);
        Assert.False(HotkeyParser.SameHotkey(defaults.Hotkey, defaults.Hotkey2));

        var work = new Rectangle(0, 0, 1280, 800);
        // Target spans x 100–900, and a 400-wide panel fits on neither side of the 1280 work area.
        // It is pushed to x 880 (1280 − 400) and y 0, keeping its 900 height although the work
        // area is only 800 tall.
        Assert.Equal(new Rectangle(880, 0, 400, 900), PanelPlacement.Place(new(100, 100, 800, 600), work, new(400, 900)));
        // There is room to the right, so the panel goes 8 pixels past the target's right edge (100
        // + 300 + 8 = 408) and aligns with its top.
        Assert.Equal(new Rectangle(408, 100, 200, 300), PanelPlacement.Place(new(100, 100, 300, 200), work, new(200, 300)));
        // The right side would end at 1200 + 8 + 200 = 1408 > 1280, so the panel goes left at 900
        // − 8 − 200 = 692.
        Assert.Equal(new Rectangle(692, 100, 200, 300), PanelPlacement.Place(new(900, 100, 300, 200), work, new(200, 300)));
    }

    [Fact]
    public void Turn_state_and_panel_card_calls_follow_cancel_and_abandon()
    {
        var t = new RemoteTurnState();
        t.Begin("r1");
        // Before Started reports a conversation id, there is nothing to cancel.
        Assert.Null(t.RequestCancel());
        Assert.Equal(new RemoteTurnState.StartResult(true, true), t.Started("c1", "r1"));
        Assert.Equal(("c1", "c1"), (t.ConversationId, t.RequestCancel()));
        // A finish for a different conversation and request is rejected, and the turn stays
        // active.
        Assert.False(t.Finished("x", "r2"));
        Assert.True(t.Finished("c1", null));
        Assert.False(t.Active);
        t.Begin("r2");
        // Abandoning a turn that never started returns no conversation id.
        Assert.Null(t.Abandon());
        t.Begin("r3");
        // A late start for the older request r2 arrives while r3 is current, which gives
        // StartResult(false, true). Repeating it gives the default result.
        Assert.Equal(new RemoteTurnState.StartResult(false, true), t.Started("c9", "r2"));
        Assert.Equal(default, t.Started("c9", "r2"));
        // Only the current request's failure is accepted.
        Assert.False(t.Failed("r2"));
        Assert.True(t.Failed("r3"));

        var p = new PanelCardCalls();
        p.Announce("a");
        // An announced call can be taken once; the second take returns null.
        Assert.Equal(("a", null), (p.TakeAnnounced(), p.TakeAnnounced()));
        // Loops over MaxCanceled + 1 distinct ids, cancelling each twice.
        for (int i = 0; i <= PanelCardCalls.MaxCanceled; i++) { p.Cancel("c" + i); p.Cancel("c" + i); }
        // Duplicates count once and the set holds 256 entries. The oldest id c0 is dropped while
        // the newest is kept.
        Assert.Equal((256, false, true), (p.CanceledCount, p.IsCanceled("c0"), p.IsCanceled("c256")));
        // Stale only when both ids are given and differ; a null current id is never stale.
        Assert.True(PanelCardCalls.IsStale("a", "b") && !PanelCardCalls.IsStale(null, "b"));
        p.Reset();
        Assert.Equal(0, p.CanceledCount);
    }

    [Fact]
    public void Call_gate_accepts_each_call_once_and_bounds_what_goes_back()
    {
        // A capacity of 1 lets the later steps show which entries are kept or dropped.
        var g = new RemoteCallGate(capacity: 1);
        string sid = RemoteScreenIds.NewSid(), other = RemoteScreenIds.NewSid(), a = RemoteScreenIds.NewCall(), b = RemoteScreenIds.NewCall();
        Assert.True(g.TryAccept(sid, sid, a));
        // Rejected in turn: a second accept of the same call, a mismatched sid, a null sid, and a
        // call id not in the NewCall format.
        Assert.False(g.TryAccept(sid, sid, a) || g.TryAccept(sid, other, b) || g.TryAccept(null, sid, b) || g.TryAccept(sid, sid, "X"));
        // A call can be finished once; the second TryFinish fails.
        Assert.True(g.IsRunning(a) && g.TryFinish(a) && !g.TryFinish(a));
        Assert.Equal(RemoteCallGate.CancelResult.Ignored, g.Cancel(sid, sid, a));
        // Cancelling b, which has not been accepted yet, returns Blocked, and b can no longer be
        // accepted.
        Assert.Equal(RemoteCallGate.CancelResult.Blocked, g.Cancel(sid, sid, b));
        Assert.False(g.TryAccept(sid, sid, b));
        // A cancel that comes from a different sid is ignored.
        Assert.Equal(RemoteCallGate.CancelResult.Ignored, g.Cancel(other, sid, RemoteScreenIds.NewCall()));
        string c = RemoteScreenIds.NewCall(), d = RemoteScreenIds.NewCall();
        Assert.True(g.TryAccept(sid, sid, c) && g.TryAccept(sid, sid, d));
        Assert.Equal(2, g.Count);   // running calls are never evicted
        // Cancelling a running call reports Running, and afterwards the call is neither running
        // nor finishable.
        Assert.Equal(RemoteCallGate.CancelResult.Running, g.Cancel(sid, sid, c));
        Assert.False(g.IsRunning(c) || g.TryFinish(c));

        Assert.Equal("Bilinmeyen araç: rm_rf", RemoteCallGate.CheckCall("rm_rf", new JsonObject()));
        // 70,000 characters of text exceed the limit, so CheckCall returns an error message
        // instead of null.
        Assert.NotNull(RemoteCallGate.CheckCall("screen_type", new JsonObject { ["text"] = new string('x', 70_000) }));
        Assert.Null(RemoteCallGate.CheckCall("screen_look", new JsonObject()));
        // Null arguments parse as an empty object. A non-object such as the number 3 sets
        // InvalidCall.
        Assert.Empty(RemoteCallGate.ParseArgs(null, out _));
        RemoteCallGate.ParseArgs(JsonValue.Create(3), out var err);
        Assert.Equal(RemoteCallGate.InvalidCall, err);
        // The string "true" is not treated as success, so "ok" becomes false. The text is cut to
        // 16,000 characters, and "mime" and "path" are dropped, leaving 2 keys.
        var bounded = RemoteCallGate.BoundResult(new JsonObject { ["ok"] = "true", ["text"] = new string('x', 20_000), ["mime"] = "image/png", ["path"] = "/x" });
        Assert.Equal((false, 16_000, 2), ((bool)bounded["ok"]!, Json.Str(bounded, "text")!.Length, bounded.Count));
        // When a file id is present, ok, file_id and mime are all kept (3 keys).
        Assert.Equal(3, RemoteCallGate.BoundResult(new JsonObject { ["ok"] = true, ["file_id"] = "f", ["mime"] = "image/jpeg" }).Count);
        Assert.True(RemoteCallGate.AlwaysSend("screen_progress") && !RemoteCallGate.AlwaysSend("chat_send"));
    }

    [Fact]
    public void Remote_panel_lists_own_screen_conversations_and_maps_errors()
    {
        var items = JsonNode.Parse("""
            [{"id":"c1","title":"🖥 Excel","mine":false},{"id":"c2","title":"🖥 Not","updatedAt":"t","preview":"p"},
             {"id":"c3","title":"Sohbet"},{"id":"c4","title":"🖥 X","mine":"no"}]
            """)!.AsArray();
        var history = RemotePanel.History(items, "c2");
        // c1 is dropped because mine is false, and c3 because its title lacks the screen emoji.
        // c4's non-boolean "no" does not exclude it. Only c2 is marked current, and the missing
        // preview reads as empty.
        Assert.Equal(["c2:true:p", "c4:false:"], history.Select(h => $"{Json.Str(h, "id")}:{h!["current"]}:{Json.Str(h, "preview")}"));
        Assert.True(RemotePanel.ScreenDisabled(JsonNode.Parse("""{"caller":{"screen_disabled":true}}""")) && !RemotePanel.ScreenDisabled(null));
        // The "POST /x (403): " prefix is stripped so only the relay's own detail is shown.
        Assert.Equal("Yetki yok", RemotePanel.SendFailedText(new RelayException(403, "POST /x (403): Yetki yok")));
        // A reply that was not JSON maps to the generic unexpected-reply text.
        Assert.Equal(RelayException.UnexpectedText, RemotePanel.SendFailedText(new RelayException(502, "x") { NotJson = true }));
    }

    [Fact]
    public void Tokens_pipe_names_and_ids_have_their_shapes()
    {
        var t = ScreenToken.New();
        Assert.Matches("^[0-9a-f]{64}$", t);
        Assert.True(ScreenToken.Equal(t, t));
        // Empty tokens never match, and the comparison is case-sensitive.
        Assert.False(ScreenToken.Equal("", "") || ScreenToken.Equal(t, t.ToUpperInvariant()));
        Assert.Matches("^jalnoro-screen-[0-9a-f]{32}$", ScreenProtocol.NewPipeName());
        Assert.True(ScreenProtocol.ServerPidMatches("42", 42));
        // A pid of 0 and a non-numeric pid are both refused.
        Assert.False(ScreenProtocol.ServerPidMatches("0", 0) || ScreenProtocol.ServerPidMatches("x", 1));
        var args = new JsonObject { ["x"] = 1 };
        var req = ScreenProtocol.Request("tok", "screen_look", args);
        // A JsonNode that already has a parent cannot be added to another one. This line would
        // throw if Request had attached the caller's args node itself.
        new JsonObject { ["again"] = args };   // still the caller's own node
        Assert.Equal("""{"token":"tok","tool":"screen_look","args":{"x":1}}""", req.ToJsonString());
        Assert.True(RemoteScreenIds.IsSid(RemoteScreenIds.NewSid()) && RemoteScreenIds.IsKey(RemoteScreenIds.NewKey()) && RemoteScreenIds.IsCall(RemoteScreenIds.NewCall()));
        // Ids must be lowercase, and a sid does not pass as a key.
        Assert.False(RemoteScreenIds.IsSid(RemoteScreenIds.NewSid().ToUpperInvariant()) || RemoteScreenIds.IsKey(RemoteScreenIds.NewSid()));
    }

    [Fact]
    public void Screen_mcp_answers_over_stdio_and_forwards_tool_calls()
    {
        // Clears the pipe variable so the run without a send delegate below finds no pipe.
        Environment.SetEnvironmentVariable(ScreenProtocol.PipeEnv, null);
        var sent = new List<JsonObject>();
        // Fake transport that records each request and answers per tool. Any other tool gets ok as
        // the string "true", which the bridge reports as an error.
        JsonObject Send(JsonObject r)
        {
            sent.Add(r);
            return Json.Str(r, "tool") switch
            {
                "screen_look" => new() { ["ok"] = true, ["text"] = "e1 Button \"OK\"" },
                "screen_shot" => new() { ["ok"] = true, ["image"] = "AAA" },
                _ => new() { ["ok"] = "true" },
            };
        }
        // Besides real requests, the input holds a notification, a JSON array, non-JSON text and
        // an empty line. None of these get a reply.
        var input = string.Join('\n',
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""", "[1,2]", "bozuk", "",
            """{"id":2,"method":"tools/call","params":{"name":"screen_look","arguments":{"x":1}}}""",
            """{"id":3,"method":"tools/call","params":{"name":"screen_shot"}}""",
            """{"id":4,"method":"tools/call","params":{"name":"screen_key","arguments":{"keys":"tab"}}}""",
            """{"id":5,"method":"tools/call","params":{"name":"rm"}}""",
            """{"id":6,"method":"resources/list"}""",
            """{"id":7,"method":"tools/list"}""");
        var output = new StringWriter();
        Assert.Equal(0, ScreenMcp.Run(new StringReader(input), output, Send));
        var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();
        // Exactly one reply per id, in order.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], replies.Select(r => (int)r["id"]!));
        Assert.Equal("2024-11-05|screen", $"{replies[0]["result"]!["protocolVersion"]}|{replies[0]["result"]!["serverInfo"]!["name"]}");
        string Content(int i) => replies[i]["result"]!["content"]![0]!.ToJsonString(Json.Options) + replies[i]["result"]!["isError"];
        Assert.Equal("""{"type":"text","text":"e1 Button \"OK\""}false""", Content(1));
        Assert.Equal("""{"type":"image","data":"AAA","mimeType":"image/png"}false""", Content(2));
        // screen_key reached the fake but its non-boolean ok turns into the generic failure text
        // with isError true.
        Assert.Equal("""{"type":"text","text":"İşlem başarısız."}true""", Content(3));
        // An unknown tool is answered locally and never forwarded, which is why only 3 requests
        // are sent.
        Assert.Equal("""{"type":"text","text":"Bilinmeyen araç: rm"}true""", Content(4));
        // -32601 is JSON-RPC's method-not-found code, returned here for resources/list.
        Assert.Equal(-32601, (int)replies[5]["error"]!["code"]!);
        Assert.Equal(7, replies[6]["result"]!["tools"]!.AsArray().Count);
        Assert.Equal(3, sent.Count);
        // The forwarded request carries an empty token and the arguments unchanged.
        Assert.Equal("""{"token":"","tool":"screen_look","args":{"x":1}}""", sent[0].ToJsonString());

        // Without a pipe from the panel the real transport reports the panel closed.
        output = new StringWriter();
        // With no send delegate the real pipe transport is used, and without a pipe it answers
        // with PanelClosed.
        ScreenMcp.Run(new StringReader("""{"id":1,"method":"tools/call","params":{"name":"screen_look"}}"""), output);
        Assert.Equal(ScreenMcp.PanelClosed, (string?)JsonNode.Parse(output.ToString())!["result"]!["content"]![0]!["text"]);
        var node = ScreenMcp.LaunchNode("/app/jalnoRo", "p", "t", 42);
        // The pid goes into the environment as a string.
        Assert.Equal("""{"type":"stdio","command":"/app/jalnoRo","args":["--mcp-screen"],"env":{"JALNORO_SCREEN_PIPE":"p","JALNORO_SCREEN_TOKEN":"t","JALNORO_SCREEN_PID":"42"}}""", node.ToJsonString());
    }

    [Fact]
    public async Task Remote_screen_sessions_open_for_one_turn_and_close_after_it()
    {
        var reg = new RemoteScreenRegistry();
        string sid = RemoteScreenIds.NewSid(), key = RemoteScreenIds.NewKey();
        // Builds a turn payload with an optional screen object and the client's screen_disabled
        // flag.
        JsonObject Payload(JsonNode? screen, bool disabled = false) => new() { ["text"] = "x", ["screen"] = screen, ["client"] = new JsonObject { ["screen_disabled"] = disabled } };
        var screen = new JsonObject { ["sid"] = sid, ["key"] = key, ["label"] = "Excel [x]\n", ["program"] = "EXCEL" };
        var req = RemoteScreenRegistry.Parse(Payload(screen.DeepClone()), "u1", out var err)!;
        // The label is sanitized, the program is kept and there is no error.
        Assert.Equal(("Excel (x)", "EXCEL", null), (req.Label, req.Program, err));
        // A payload whose screen is null is a plain turn: no request and no error.
        Assert.Null(RemoteScreenRegistry.Parse(new JsonObject { ["screen"] = null }, "u1", out err));
        Assert.Null(err);
        // Three refusals: a client with the screen disabled, an empty owner, and an uppercase sid.
        foreach (var (payload, owner, error) in new[] { (Payload(screen.DeepClone(), true), "u1", RemoteScreenRegistry.DisabledText),
            (Payload(screen.DeepClone()), "", RemoteScreenRegistry.InvalidText), (Payload(new JsonObject { ["sid"] = sid.ToUpperInvariant(), ["key"] = key }), "u1", RemoteScreenRegistry.InvalidText) })
        {
            Assert.Null(RemoteScreenRegistry.Parse(payload, owner, out err));
            Assert.Equal(error, err);
        }

        var emitted = new List<string>();
        RemoteScreenTurnSetup Setup(RemoteScreenRequest r) => new("conv1", "/app/jalnoRo", (type, _) => { emitted.Add(type); return Task.CompletedTask; }, null);
        // Without a screen object the turn body gets null info.
        Assert.Equal("düz", await reg.RunTurnAsync("u1", new JsonObject(), Setup, info => Task.FromResult(info is null ? "düz" : "ekran")));
        // A disabled screen makes the turn throw before the body runs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reg.RunTurnAsync("u1", Payload(screen.DeepClone(), true), Setup, _ => Task.FromResult(0)));
        var seen = await reg.RunTurnAsync("u1", Payload(screen.DeepClone()), Setup, info =>
        {
            // The session is registered only while the turn body runs.
            Assert.Equal(1, reg.Count);
            var result = new JsonObject { ["sid"] = sid, ["key"] = key, ["owner"] = "u1", ["call"] = RemoteScreenIds.NewCall(), ["result"] = new JsonObject { ["ok"] = true } };
            Assert.False(reg.Complete(result) || reg.Progress(result));   // no call is waiting
            return Task.FromResult(info!);
        });
        // The session is closed again once the turn returns.
        Assert.Equal(0, reg.Count);
        Assert.Equal(("/app/jalnoRo", "Excel (x)", Environment.ProcessId, true), (seen.Exe, seen.TargetLabel, seen.Pid, seen.Remote));
        Assert.Matches("^[0-9a-f]{64}$", seen.Token);

        // A second open of the same sid replaces the first; the old lease no longer removes it.
        var first = reg.Open("u1", req, Setup(req));
        var second = reg.Open("u1", req, Setup(req));
        first.Dispose();
        Assert.Equal(1, reg.Count);
        // Only the second session is left, so closing the conversation closes exactly 1.
        Assert.Equal(1, reg.CloseConversation("conv1"));
        second.Dispose();
        var proxy = new RemoteScreenProxy("u1", sid, key, "t", "/app/jalnoRo", (_, _) => Task.CompletedTask);
        proxy.Start();
        // A proxy can be started only once.
        Assert.Throws<InvalidOperationException>(() => proxy.Start());
        // The named pipe with its access list is Windows-only: here the accept loop logs and waits.
        bool Logged() => Directory.Exists(AppPaths.LogsDir) && Directory.GetFiles(AppPaths.LogsDir).Any(f => File.ReadAllText(f).Contains("Uzak ekran borusu açılamadı: System.PlatformNotSupportedException"));
        // Polls for up to 5 seconds (50 × 100 ms) for the accept loop's log line.
        for (int i = 0; i < 50 && !Logged(); i++) await Task.Delay(100);
        Assert.True(Logged());
        proxy.Close();
        Assert.Empty(emitted);

        Assert.Equal("🖥 Ekran asistanı", RemoteScreenRegistry.Title(" \n"));
        Assert.Equal("🖥 Excel (1)", RemoteScreenRegistry.Title("Excel\n[1]"));
        // A new conversation counts as unstarted, while null does not.
        Assert.True(RemoteScreenRegistry.IsUnstarted(new Conversation()) && !RemoteScreenRegistry.IsUnstarted(null));
        Assert.True(RemoteScreenRegistry.IsFileId(RemoteScreenIds.NewCall()));
        // Stages a file whose leading bytes are read as JPEG.
        var staged = Path.Combine(TestEnv.DataDir, "shot.bin");
        File.WriteAllBytes(staged, [0xFF, 0xD8, 0xFF, 0xE0]);
        Assert.Equal("image/jpeg", RemoteScreenRegistry.ReadStagedImage(staged).MimeType);
        // The staged file is deleted after it is read.
        Assert.False(File.Exists(staged));
        File.WriteAllText(staged, "GIF89a");
        Assert.Throws<InvalidOperationException>(() => RemoteScreenRegistry.ReadStagedImage(staged));
        // A file that is not an accepted image is deleted as well, even though reading it throws.
        Assert.False(File.Exists(staged));
        Assert.Equal("image/png", RemoteScreenRegistry.SniffImageMime([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]));
    }
}
