using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Update;
using Xunit;

namespace JalnoRo.Tests;

/// <summary>
/// The service program (jalnoRo.Service, started as its own process with its own data folder) signed in
/// as the server of a three-member company on the relay stand-in: Ali (account owner, the server's
/// account), Banu and Cem (paid members, each with a client device).
/// </summary>
public sealed class ServiceHost : IDisposable
{
    static readonly CancellationToken None = CancellationToken.None;
    readonly Process _process;
    public string ServerId { get; }
    public string Dir { get; }
    public string AliEmail { get; }
    public RelayClient Ali { get; }
    public RelayClient Banu { get; }
    public RelayClient Cem { get; }

    ServiceHost(Process p, string serverId, string dir, string aliEmail, RelayClient ali, RelayClient banu, RelayClient cem)
        => (_process, ServerId, Dir, AliEmail, Ali, Banu, Cem) = (p, serverId, dir, aliEmail, ali, banu, cem);

    /// <summary>
    /// Starts the service DLL named by the test assembly's "ServiceDll" metadata; Single throws
    /// unless exactly one such entry exists. The data folder is passed only in the child's
    /// environment.
    /// </summary>
    public static Process Run(string dataDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(typeof(ServiceHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ServiceDll").Value!);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["JALNORO_DATA_DIR"] = dataDir;
        return Process.Start(psi)!;
    }

    /// <summary>Signs a fresh data folder in as the server (through the library, as an admin would) and starts the service on it.</summary>
    public static async Task<ServiceHost> StartAsync(bool paid, Action<string>? prepare = null)
    {
        // Waits for the shared chat fixture to be ready.
        await ChatFixture.ReadyAsync();   // engine, model stand-in and relay URL in this process's environment
        // An 8-hex-character suffix keeps each test's company, account names and data folder
        // distinct.
        var company = "firma-" + Guid.NewGuid().ToString("N")[..8];
        var (ali, banu, cem) = (RelayStubHost.AddAccount("Ali", company: company), RelayStubHost.AddAccount("Banu", company: company),
            RelayStubHost.AddAccount("Cem", company: company));
        // Banu and Cem are always paid. Ali, the server's own account, is paid only when asked,
        // which the unpaid test relies on.
        RelayStubHost.Pay(banu);
        RelayStubHost.Pay(cem);
        if (paid) RelayStubHost.Pay(ali);
        // This process's engine path is a symbolic link; its target is linked again into the new
        // folder below.
        var engine = new FileInfo(AppPaths.CliExe).LinkTarget!;
        var dir = Path.Combine(TestEnv.DataDir, company);
        // AppPaths, SettingsStore and the sign-in read JALNORO_DATA_DIR. It is switched to the new
        // folder here and restored in finally, even if sign-in fails.
        var own = Environment.GetEnvironmentVariable("JALNORO_DATA_DIR");
        Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", dir);
        string serverId;
        try
        {
            await RelayStubHost.SignInServerAsync(ali);
            serverId = SettingsStore.Load().DeviceId!;
            Directory.CreateDirectory(AppPaths.CliDir);
            File.CreateSymbolicLink(AppPaths.CliExe, engine);
            // Runs while the variable still points at the new folder, so anything it writes lands
            // in the service's data.
            prepare?.Invoke(dir);
        }
        finally { Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", own); }

        var p = Run(dir);
        // Redirected output is read continuously and discarded, so the child cannot block on a
        // full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var host = new ServiceHost(p, serverId, dir, ali, (await RelayStubHost.DeviceAsync(ali, machine: company + "-ali")).Client,
            (await RelayStubHost.DeviceAsync(banu, machine: company + "-banu")).Client, (await RelayStubHost.DeviceAsync(cem, machine: company + "-cem")).Client);
        // Polls Banu's server list for up to about 30 seconds (301 × 100 ms) and fails early if
        // the service process has exited.
        for (var i = 0; !(await host.Banu.GetServersAsync(None)).Any(s => s.Id == serverId && s.Online); i++)
        {
            Assert.False(p.HasExited || i > 300, "Servis aracı sunucuya bağlanmadı.");
            await Task.Delay(100);
        }
        return host;
    }

    public Task<JsonNode?> Command(RelayClient c, string type, JsonObject payload) => c.CommandAsync(ServerId, type, payload, None);

    /// <summary>The client's pushed events up to (and with) the first one of <paramref name="type"/>.</summary>
    public static async Task<List<JsonObject>> EventsUntilAsync(RelayClient c, string type)
    {
        var all = new List<JsonObject>();
        var end = DateTime.UtcNow.AddSeconds(90);
        while (!all.Any(e => Json.Str(e, "event") == type) && DateTime.UtcNow < end) all.AddRange(await c.EventsAsync(None));
        // Cuts the list after the first match, dropping later events from the same batch. If none
        // arrived, FindIndex gives −1 and the result is empty.
        return all[..(all.FindIndex(e => Json.Str(e, "event") == type) + 1)];
    }

    /// <summary>Runs one turn for the client and returns the new conversation's id.</summary>
    public async Task<string> TurnAsync(RelayClient c, string text)
    {
        var id = Json.Str(await Command(c, "chat_send", new() { ["text"] = text }), "conversation_id")!;
        await EventsUntilAsync(c, "turn.finished");
        return id;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
        foreach (var c in new[] { Ali, Banu, Cem }) c.Dispose();
    }
}

public class ServiceTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Requires the command to fail with a RelayException and returns its detail text.
    /// </summary>
    static async Task<string> Refused(Task t) => (await Assert.ThrowsAsync<RelayException>(() => t)).Detail;

    [Fact]
    public async Task A_clients_turn_runs_on_the_service_and_its_events_and_answer_come_back_to_that_client()
    {
        using var s = await ServiceHost.StartAsync(paid: true);

        var r = await s.Command(s.Banu, "chat_send", new() { ["text"] = "Merhaba\nservis", ["client_ref"] = "r1" });
        var events = await ServiceHost.EventsUntilAsync(s.Banu, "turn.finished");

        var id = Json.Str(r, "conversation_id");
        Assert.NotNull(id);
        var types = events.Select(e => Json.Str(e, "event")).ToList();
        Assert.Equal(("turn.started", "turn.finished"), (types[0], types[^1]));
        Assert.Contains("text.delta", types);
        // Every event carries the server as sender and the new conversation's id.
        Assert.All(events, e => Assert.Equal((s.ServerId, id), (Json.Str(e, "from"), Json.Str(e, "conversation_id"))));
        Assert.Equal("r1", Json.Str(events[0]["data"], "clientRef"));
        var message = events[^1]["data"]!["message"]!;
        Assert.Equal("done", Json.Str(message, "status"));
        Assert.Equal("Yankı: Merhaba / servis", Json.Str(message["blocks"]![0], "text"));
        // Events reach only the client that sent the turn.
        Assert.Empty(await s.Cem.EventsAsync(None));
    }

    [Fact]
    public async Task A_file_sent_with_a_turn_reaches_the_server_and_a_file_the_turn_writes_comes_back_by_its_address()
    {
        using var s = await ServiceHost.StartAsync(paid: true);
        var note = Path.Combine(TestEnv.DataDir, "not.txt");
        File.WriteAllText(note, "ek");
        var fileId = await s.Banu.UploadFileAsync(note, None);

        var id = Json.Str(await s.Command(s.Banu, "chat_send", new()
            { ["text"] = "Ekteki not", ["file_ids"] = new JsonArray(fileId), ["file_names"] = new JsonArray("not.txt") }), "conversation_id")!;
        var sent = (await ServiceHost.EventsUntilAsync(s.Banu, "turn.finished"))[0]["data"]!["userMessage"]!["attachments"]![0];
        Assert.Equal("https://remote.jalnoro/file/" + fileId, Json.Str(sent, "url"));
        // The upload is stored under work/uploads/<conversation id>/ with its original name.
        Assert.Equal("ek", File.ReadAllText(Path.Combine(s.Dir, "work", "uploads", id, "not.txt")));

        var file = Path.Combine(s.Dir, "work", "outbox", id, "rapor.txt");
        await s.Command(s.Banu, "chat_send", new() { ["conversation_id"] = id, ["text"] = $$"""Write {"file_path": "{{file}}", "content": "ciro: 42"}""" });
        var message = (await ServiceHost.EventsUntilAsync(s.Banu, "turn.finished"))[^1]["data"]!["message"]!;
        var url = Json.Str(message["attachments"]![0], "url")!;
        Assert.StartsWith("https://remote.jalnoro/file/", url);
        var (content, _, name) = await s.Banu.OpenFileAsync(url.Split('/')[^1], None);
        using var r = new StreamReader(content);
        Assert.Equal(("rapor.txt", "ciro: 42"), (name, await r.ReadToEndAsync()));
    }

    [Fact]
    public async Task The_saved_conversation_is_listed_read_renamed_its_turn_cancelled_and_deleted()
    {
        using var s = await ServiceHost.StartAsync(paid: true);
        var id = await s.TurnAsync(s.Banu, "İlk soru");

        var list = (JsonArray)(await s.Command(s.Banu, "conv_list", new()))!["conversations"]!;
        Assert.True(Json.Bool(Assert.Single(list), "mine"));
        await s.Command(s.Banu, "conv_rename", new() { ["conversation_id"] = id, ["title"] = "Rapor" });
        var conv = (await s.Command(s.Banu, "conv_get", new() { ["conversation_id"] = id }))!["conversation"]!;
        // Two messages: the question and the answer.
        Assert.Equal(("Rapor", 2), (Json.Str(conv, "title"), conv["messages"]!.AsArray().Count));

        // An engine that never answers: the next turn runs until the client cancels it.
        File.Delete(Path.Combine(s.Dir, "engine", "jalnoRo.Engine.exe"));
        File.WriteAllText(Path.Combine(s.Dir, "engine", "jalnoRo.Engine.exe"), "#!/bin/sh\nsleep 30\n");
        File.SetUnixFileMode(Path.Combine(s.Dir, "engine", "jalnoRo.Engine.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await s.Command(s.Banu, "chat_send", new() { ["conversation_id"] = id, ["text"] = "Uzun iş" });
        await s.Command(s.Banu, "chat_cancel", new() { ["conversation_id"] = id });
        var finished = (await ServiceHost.EventsUntilAsync(s.Banu, "turn.finished"))[^1];
        Assert.Equal("cancelled", Json.Str(finished["data"]!["message"], "status"));

        await s.Command(s.Banu, "conv_delete", new() { ["conversation_id"] = id });
        // After deletion the conversation reads as not found.
        Assert.Equal("Sohbet bulunamadı.", await Refused(s.Command(s.Banu, "conv_get", new() { ["conversation_id"] = id })));
        Assert.Empty((JsonArray)(await s.Command(s.Banu, "conv_list", new()))!["conversations"]!);
    }

    [Fact]
    public async Task A_member_sees_and_changes_only_what_the_team_access_allows()
    {
        using var s = await ServiceHost.StartAsync(paid: true);
        var id = await s.TurnAsync(s.Banu, "Banu'nun sorusu");
        var get = new JsonObject { ["conversation_id"] = id };

        // Cem is not given Banu's conversations: it does not exist for him.
        Assert.Empty((JsonArray)(await s.Command(s.Cem, "conv_list", new()))!["conversations"]!);
        Assert.Equal("Sohbet bulunamadı.", await Refused(s.Command(s.Cem, "conv_get", get)));
        Assert.Equal("Sohbet bulunamadı.", await Refused(s.Command(s.Cem, "chat_cancel", get)));
        // The account owner sees every conversation but cannot write in another member's.
        Assert.False(Json.Bool(Assert.Single((JsonArray)(await s.Command(s.Ali, "conv_list", new()))!["conversations"]!), "mine"));
        // The owner can read another member's conversation but is refused when writing in it.
        Assert.Contains("yalnızca görüntüleyebilirsiniz", await Refused(s.Command(s.Ali, "chat_send", new() { ["conversation_id"] = id, ["text"] = "x" })));

        var cemUid = Json.Str((await s.Cem.GetTeamAsync(None))["team"], "self");
        // Sharing with Cem by his team uid gives him read-only access; a rename is still refused.
        await s.Command(s.Banu, "conv_share", new() { ["conversation_id"] = id, ["mode"] = "members", ["members"] = new JsonArray(cemUid) });
        var shared = (await s.Command(s.Cem, "conv_get", get))!["conversation"]!;
        Assert.True(Json.Bool(shared, "readOnly"));
        Assert.Contains("yalnızca görüntüleyebilirsiniz", await Refused(s.Command(s.Cem, "conv_rename", new() { ["conversation_id"] = id, ["title"] = "x" })));
    }

    [Fact]
    public async Task With_the_servers_account_unpaid_the_turn_is_refused_with_the_stand_ins_reason()
    {
        using var s = await ServiceHost.StartAsync(paid: false);
        var reason = Json.Str(await s.Ali.GetConfigAsync(None), "reason");

        Assert.Equal(reason, await Refused(s.Command(s.Banu, "chat_send", new() { ["text"] = "Merhaba" })));
        Assert.Empty((JsonArray)(await s.Command(s.Banu, "conv_list", new()))!["conversations"]!);
    }

    [Fact]
    public async Task Another_servers_remote_file_tools_put_and_get_files_in_the_remote_work_folder_only()
    {
        using var s = await ServiceHost.StartAsync(paid: true);
        // A second server device of the same account acts as the other server.
        var (other, _) = await RelayStubHost.DeviceAsync(s.AliEmail, "server", s.ServerId + "-other");
        using var _ = other;
        var token = await other.OwnerTokenAsync(None);
        var local = Path.Combine(TestEnv.DataDir, "liste.csv");
        File.WriteAllText(local, "ad;adet\nkalem;3");

        var put = await other.XopCallAsync(token, s.ServerId, "remote_file_put",
            new() { ["file_id"] = await other.UploadFileAsync(local, None), ["path"] = "veri\\liste.csv" }, None);
        Assert.False(Json.Bool(put, "is_error"), Json.Str(put, "text"));
        Assert.Equal("ad;adet\nkalem;3", File.ReadAllText(Path.Combine(s.Dir, "work", "remote", "veri", "liste.csv")));
        var got = await other.XopCallAsync(token, s.ServerId, "remote_file_get", new() { ["path"] = "veri/liste.csv" }, None);
        var (content, _, name) = await other.OpenFileAsync(Json.Str(got, "file_id")!, None);
        using (var r = new StreamReader(content)) Assert.Equal(("liste.csv", "ad;adet\nkalem;3"), (name, await r.ReadToEndAsync()));

        // A path leading out of the remote folder is refused with a message about relative paths.
        var outside = await other.XopCallAsync(token, s.ServerId, "remote_file_get", new() { ["path"] = "../settings.json" }, None);
        Assert.True(Json.Bool(outside, "is_error"));
        Assert.Contains("göreli", Json.Str(outside, "text"));
    }

    [Fact]
    public async Task A_status_left_at_install_by_an_installer_that_did_not_finish_becomes_an_error_when_the_service_starts()
    {
        // An install status is written into the new data folder before the service starts.
        using var s = await ServiceHost.StartAsync(paid: false, _ => UpdateCoordinator.WriteStatus("install", "99.0.0", 100, "Kuruluyor…"));
        JsonNode? Status() => JsonNode.Parse(File.ReadAllText(Path.Combine(s.Dir, "updates", "status.json")));
        // Polls for up to 10 seconds while the stage still reads "install".
        for (var i = 0; i < 100 && Json.Str(Status(), "stage") == "install"; i++) await Task.Delay(100);
        Assert.Equal(("error", "99.0.0"), (Json.Str(Status(), "stage"), Json.Str(Status(), "version")));
    }

    [Fact]
    public async Task Session_run_runs_the_command_with_the_named_variables_and_returns_its_exit_code()
    {
        // The child inherits this variable, and --env-keys names it for the command.
        Environment.SetEnvironmentVariable("JALNORO_TEST_VALUE", "değer");
        using var p = ServiceHost.Run(TestEnv.DataDir, "--session-run", "--env-keys", "JALNORO_TEST_VALUE", "--", "sh", "-c", "echo $JALNORO_TEST_VALUE; exit 3");
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.Equal(("değer", 3), (output.Trim(), p.ExitCode));

        // Without the -- separator and command, --session-run exits with code 2.
        using var bad = ServiceHost.Run(TestEnv.DataDir, "--session-run", "sh");
        await bad.WaitForExitAsync();
        Assert.Equal(2, bad.ExitCode);
    }
}
