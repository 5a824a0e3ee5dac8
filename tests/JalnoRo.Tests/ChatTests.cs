/*
 * Drives ChatEngine through whole turns using the CLI linked at AppPaths.CliExe and the model
 * stub. Every test except the lock test first calls ChatFixture.ReadyAsync, which sets up that
 * link, the model environment and a paid sign-in. The tests share the on-disk ConversationStore
 * and SettingsStore. So a test that changes shared state (the CLI link, the static stall limit,
 * the admin policy) puts it back through a using block or a finally. Results are read from the
 * reply's Status, text, tool blocks and attachments, from the ChatEvent stream, and from the
 * stored conversation.
 */
using System.Diagnostics;
using JalnoRo.Core;
using JalnoRo.Core.Chat;
using Xunit;

namespace JalnoRo.Tests;

/// <summary>Chat turns through ChatEngine, the real Claude Code CLI and the model stand-in.</summary>
public class ChatTests
{
    /// <summary>
    /// Saves a blank conversation first so its Id can be passed to SendAsync. Tests that pass null
    /// instead let the engine create the conversation and read its Id from the first event.
    /// </summary>
    static Conversation NewConversation()
    {
        var c = new Conversation();
        ConversationStore.Save(c);
        return c;
    }

    /// <summary>
    /// Joins only text blocks, so tool blocks never enter the compared answer. A reply with no text
    /// blocks gives an empty string.
    /// </summary>
    static string Text(ChatMessage m) => string.Concat(m.Blocks.Where(b => b.Type == "text").Select(b => b.Text));

    [Fact]
    public async Task A_two_line_turn_streams_the_answer_saves_the_session_and_the_next_turn_resumes_it()
    {
        await ChatFixture.ReadyAsync();
        var engine = new ChatEngine();
        var events = new List<ChatEvent>();
        // Subscribing before SendAsync captures turn.started as events[0], whose ConversationId
        // identifies the conversation created for the null id.
        engine.EventRaised += events.Add;

        // A null id starts a new conversation. The assertion below shows the newline reaching the
        // echoed answer as " / ".
        var reply = await engine.SendAsync(null, "Merhaba\nikinci satır", []);

        Assert.Equal(("done", "Yankı: Merhaba / ikinci satır"), (reply.Status, Text(reply)));
        var types = events.Select(e => e.Type).ToList();
        // Compares first occurrences: turn.started must come before the first text.delta, and that
        // must come before turn.finished.
        Assert.True(types.IndexOf("turn.started") < types.IndexOf("text.delta") && types.IndexOf("text.delta") < types.IndexOf("turn.finished"));
        Assert.Equal("turn.finished", types[^1]);
        var conv = ConversationStore.Get(events[0].ConversationId)!;
        Assert.NotNull(conv.SessionId);
        Assert.Equal(["user", "assistant"], conv.Messages.Select(m => m.Role));

        // Sending to the saved id continues the same conversation. An unchanged SessionId and four
        // messages (two per turn) show the CLI session was resumed rather than replaced.
        var next = await engine.SendAsync(conv.Id, "Devam", []);
        Assert.Equal("Yankı: Devam", Text(next));
        var after = ConversationStore.Get(conv.Id)!;
        Assert.Equal(conv.SessionId, after.SessionId);
        Assert.Equal(4, after.Messages.Count);
    }

    [Fact]
    public async Task A_turn_naming_a_tool_shows_the_tool_block_and_the_file_it_wrote_to_the_outbox_comes_back_attached()
    {
        await ChatFixture.ReadyAsync();
        var conv = NewConversation();
        // The outbox folder belongs to this conversation, which is where the engine looks for
        // files to attach.
        var file = Path.Combine(AppPaths.OutboxDir(conv.Id), "rapor.txt");

        // The $$ raw string keeps single braces as literal JSON while {{file}} inserts the path.
        // This gives a turn that names the Write tool together with its input.
        var reply = await new ChatEngine().SendAsync(conv.Id, $$"""Write {"file_path": "{{file}}", "content": "ciro: 42"}""", []);

        Assert.Equal("done", reply.Status);
        var tool = Assert.Single(reply.Blocks, b => b.Type == "tool");
        Assert.Equal(("Write", "done", false), (tool.ToolName, tool.ToolStatus, tool.IsError));
        Assert.Contains("rapor.txt", tool.ToolResult);
        Assert.StartsWith("Araç sonucu:", Text(reply));
        var att = Assert.Single(reply.Attachments);
        // Size 8 is the UTF-8 byte length of "ciro: 42", and the .txt extension yields text/plain.
        Assert.Equal(("rapor.txt", 8L, "text/plain"), (att.Name, att.Size, att.Mime));
    }

    [Fact]
    public async Task An_attached_image_goes_to_the_model_inline()
    {
        await ChatFixture.ReadyAsync();
        var png = Path.Combine(TestEnv.DataDir, "nokta.png");
        // Writes the decoded bytes to a .png file in the data folder so the engine receives an
        // image attachment by path.
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));

        var engine = new ChatEngine();
        var reply = await engine.SendAsync(null, "Bu ne?", [png]);

        // The " [1 görsel]" suffix in the echo shows the model was handed exactly one inline
        // image.
        Assert.Equal(("done", "Yankı: Bu ne? [1 görsel]"), (reply.Status, Text(reply)));
        // A cancel while the image is read leaves the conversation free for the next turn.
        var conv = NewConversation();
        // A token created already cancelled makes SendAsync throw. IsRunning being false
        // afterwards shows the conversation was released despite the throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.SendAsync(conv.Id, "Bu ne?", [png], ct: new CancellationToken(true)));
        Assert.False(engine.IsRunning(conv.Id));
    }

    [Fact]
    public async Task An_empty_turn_ends_done_without_blocks_under_the_default_title()
    {
        await ChatFixture.ReadyAsync();
        var events = new List<ChatEvent>();
        var engine = new ChatEngine();
        engine.EventRaised += events.Add;

        // An empty prompt still runs a turn. With no text to derive a title from, the conversation
        // keeps the default one.
        var reply = await engine.SendAsync(null, "", []);

        Assert.Equal("done", reply.Status);
        Assert.Empty(reply.Blocks);
        Assert.Equal("Yeni sohbet", ConversationStore.Get(events[0].ConversationId)!.Title);
    }

    [Fact]
    public async Task A_session_the_engine_no_longer_knows_is_replaced_by_a_fresh_one()
    {
        await ChatFixture.ReadyAsync();
        var conv = NewConversation();
        // A random GUID is a session the CLI has never seen, so the engine has to fall back to a
        // new session, and the stored SessionId must change.
        conv.SessionId = Guid.NewGuid().ToString();
        ConversationStore.Save(conv);

        var reply = await new ChatEngine().SendAsync(conv.Id, "Yeniden", []);

        Assert.Equal(("done", "Yankı: Yeniden"), (reply.Status, Text(reply)));
        Assert.NotEqual(conv.SessionId, ConversationStore.Get(conv.Id)!.SessionId);
    }

    /// <summary>Puts a CLI that prints nothing and sleeps in place of the real one until disposed.</summary>
    static IDisposable SilentEngine()
    {
        // Keeps the path ReadyAsync linked to, so Restore can recreate the same symlink.
        var real = new FileInfo(AppPaths.CliExe).LinkTarget!;
        // Deleting first replaces the symlink itself; writing through the link would overwrite the
        // real CLI binary.
        File.Delete(AppPaths.CliExe);
        File.WriteAllText(AppPaths.CliExe, "#!/bin/sh\nsleep 30\n");
        // Without the execute bit the engine could not start the script as a program.
        File.SetUnixFileMode(AppPaths.CliExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new Restore(() => { File.Delete(AppPaths.CliExe); File.CreateSymbolicLink(AppPaths.CliExe, real); });
    }

    /// <summary>
    /// Runs the given undo on Dispose, so a using block restores the real CLI even when an
    /// assertion throws.
    /// </summary>
    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    [Fact]
    public async Task A_cancelled_turn_stops_the_engine_ends_cancelled_and_frees_the_conversation()
    {
        await ChatFixture.ReadyAsync();
        using var silent = SilentEngine();
        var engine = new ChatEngine();
        // Cancels 300 ms after turn.started from a separate task, well inside the script's 30 s
        // sleep, so only cancellation can end the run early.
        engine.EventRaised += e => { if (e.Type == "turn.started") _ = Task.Delay(300).ContinueWith(_ => engine.Cancel(e.ConversationId)); };
        var conv = NewConversation();
        var watch = Stopwatch.StartNew();

        var reply = await engine.SendAsync(conv.Id, "Uzun bir iş", []);

        Assert.Equal("cancelled", reply.Status);
        // Finishing in under 15 s, about half the 30 s sleep, shows the child process was stopped
        // rather than left to finish.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
        Assert.False(engine.IsRunning(conv.Id));
        Assert.Equal("cancelled", ConversationStore.Get(conv.Id)!.Messages[^1].Status);
        // Getting the lock back shows the cancelled turn released the conversation's lock file;
        // the using releases it again.
        using var free = ConversationStore.TryLock(conv.Id);
        Assert.NotNull(free);
    }

    [Fact]
    public async Task A_run_that_prints_nothing_past_the_stall_limit_is_stopped_and_reported()
    {
        await ChatFixture.ReadyAsync();
        using var silent = SilentEngine();
        // StallLimit is static and shared, so the old value is saved and put back in finally. One
        // second lets the silent script trip the limit quickly.
        var limit = ClaudeRunner.StallLimit;
        ClaudeRunner.StallLimit = TimeSpan.FromSeconds(1);
        try
        {
            var reply = await new ChatEngine().SendAsync(null, "Merhaba", []);
            Assert.Equal("error", reply.Status);
            Assert.Contains("ilerlemediği için işlem durduruldu", reply.Error);
        }
        finally { ClaudeRunner.StallLimit = limit; }
    }

    [Fact]
    public async Task A_request_outside_the_administrators_scope_is_refused_with_the_guards_reason()
    {
        await ChatFixture.ReadyAsync();
        // Turns on the scope guard for this test only; finally clears the policy so later tests
        // run unguarded.
        SettingsStore.Update(s => s.Policy = new AdminPolicy { ScopeGuard = true, Scope = "Yalnız muhasebe işleri" });
        var engine = new ChatEngine();
        string? blocked = null;
        // The guard's refusal is also reported through this event; only its last argument, the
        // reason, is kept.
        engine.GuardBlocked += (_, _, _, reason) => blocked = reason;
        try
        {
            // The stand-in echoes the request, so this text is the guard's verdict.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                engine.SendAsync(null, """{"allow": false, "reason": "muhasebe dışı"}""", []));
            // The thrown message carries the guard's reason in parentheses at its end.
            Assert.EndsWith("(muhasebe dışı)", e.Message);
            Assert.Equal("muhasebe dışı", blocked);
            // No verdict in the answer: the guard lets the request through.
            Assert.Equal("done", (await engine.SendAsync(null, "Fatura toplamı", [])).Status);
        }
        finally { SettingsStore.Update(s => s.Policy = null); }
    }

    [Fact]
    public async Task An_unpaid_account_gets_no_turn_and_is_told_the_relays_reason()
    {
        await ChatFixture.ReadyAsync();
        // Replaces the paid sign-in with an unpaid one. Later tests get a paid account back
        // through ReadyAsync once the settings are no longer active.
        await ChatFixture.SignInAsync(paid: false);
        // The relay's refusal text stored at sign-in; SendAsync must throw with exactly this text.
        var reason = SettingsStore.Load().ConfigReason!;

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => new ChatEngine().SendAsync(null, "Merhaba", []));

        Assert.Equal(reason, e.Message);
    }

    [Fact]
    public async Task A_conversation_locked_by_another_process_cannot_be_taken()
    {
        var conv = NewConversation();
        // An id containing a path must not reach outside the conversations folder, so Get returns
        // null rather than reading ../settings.
        Assert.Null(ConversationStore.Get("../settings"));
        // A lock held by this process does not count as held elsewhere.
        using (ConversationStore.TryLock(conv.Id))
            Assert.False(ConversationStore.IsLockedElsewhere(conv.Id)); // held here, not elsewhere

        var lockFile = Path.Combine(AppPaths.ConversationsDir, conv.Id + ".lock");
        // flock in a separate process holds an exclusive lock on the same .lock file for 2 s.
        using var other = Process.Start("flock", ["-x", lockFile, "sleep", "2"]);
        // Polls for up to 5 s, because flock may not hold the lock yet when Start returns.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!ConversationStore.IsLockedElsewhere(conv.Id) && DateTime.UtcNow < until) await Task.Delay(20);
        Assert.True(ConversationStore.IsLockedElsewhere(conv.Id));
        Assert.Null(ConversationStore.TryLock(conv.Id));
        // The lock is released when flock exits, so TryLock succeeds afterwards.
        await other.WaitForExitAsync();
        using var mine = ConversationStore.TryLock(conv.Id);
        Assert.NotNull(mine);
    }
}
