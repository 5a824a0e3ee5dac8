/*
 * Integration tests that drive JalnoRoAccount, RelayClient, TeamStore and UpdateService against
 * the local RelayStubHost relay and check what ends up in SettingsStore and TeamStore. Sign-in
 * results are persisted, so tests share one stored session: most tests set it up through the stub
 * helpers or clear it with LogoutAsync before asserting. Other tests work only with RelayClient
 * instances returned by DeviceAsync. Tests that change the shared role or the manifest environment
 * variable restore them in finally blocks, even when an assertion fails.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Account;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Team;
using JalnoRo.Core.Update;
using Xunit;

namespace JalnoRo.Tests;

public class AccountTests
{
    /// <summary>
    /// Shorthand for the token passed to every direct RelayClient call below.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Sign_in_asks_for_a_package_when_the_account_has_several_and_starts_unpaid()
    {
        RelayStubHost.Start();
        // Clears any session left by another test, so the IsSignedIn check below can only fail
        // because of this login.
        await JalnoRoAccount.LogoutAsync();
        // Two packages on one account make the first login stop and return choices instead of
        // signing in.
        var email = RelayStubHost.AddAccount(packages: "temel,pro");
        // A null choice id asks the relay to pick; with two packages it reports NeedsChoice and
        // stores no session.
        var first = await JalnoRoAccount.LoginAsync(email, RelayStubHost.Password, null, "Sunucu", "1.0.0");
        Assert.True(first.NeedsChoice && !first.Ok && !SettingsStore.Load().IsSignedIn);

        // The second call passes the Id of the "pro" choice, which completes the sign-in.
        var r = await JalnoRoAccount.LoginAsync(email, RelayStubHost.Password, first.Choices!.Single(c => c.Package == "pro").Id, "Sunucu", "1.0.0");
        var s = SettingsStore.Load();
        Assert.True(r.Ok && s.IsSignedIn);
        // The account is unpaid, so the config is stored inactive and ConfigReason carries the
        // relay's explanation.
        Assert.Equal((RelayStubHost.RelayUrl, "pro", false), (s.RelayUrl, s.SubscriptionPackage, s.ConfigActive));
        Assert.Contains("ödeme", s.ConfigReason);
        // The device registered by this sign-in is listed among the servers, matched by the
        // DeviceId just stored.
        Assert.Contains(r.Servers!, x => x.Id == s.DeviceId);
    }

    [Fact]
    public async Task Sign_in_refuses_an_empty_password_and_a_wrong_one_with_the_relays_message()
    {
        RelayStubHost.Start();
        var email = RelayStubHost.AddAccount();
        // The empty password is refused with this text and no status prefix.
        Assert.Equal("E-posta veya şifre geçersiz.", (await JalnoRoAccount.LoginAsync(email, "", null, "S", "1.0.0")).Error);
        var wrong = await JalnoRoAccount.LoginAsync(email, "yanlış", null, "S", "1.0.0");
        Assert.False(wrong.Ok);
        // A relay refusal is reported as the status code followed by the relay's own message.
        Assert.EndsWith("(401): E-posta veya şifre hatalı.", wrong.Error);
    }

    [Fact]
    public async Task Servers_are_listed_and_a_role_change_reaches_the_relay()
    {
        await RelayStubHost.SignInServerAsync();
        var self = SettingsStore.Load().DeviceId;
        Assert.Contains(await JalnoRoAccount.GetServersAsync(), x => x.Id == self);
        try
        {
            // After switching to client, the returned server list no longer holds this device, and
            // the role and name are persisted.
            Assert.DoesNotContain(await JalnoRoAccount.SetRoleAsync("client", "Masa"), x => x.Id == self);
            Assert.Equal(("client", "Masa"), (SettingsStore.Load().Role, SettingsStore.Load().DeviceName));
        }
        finally { await JalnoRoAccount.SetRoleAsync("server", null); }
        // A null name leaves the earlier name "Masa" in place.
        Assert.Contains(await JalnoRoAccount.GetServersAsync(), x => x.Id == self && x.Name == "Masa");
    }

    [Fact]
    public async Task Config_refresh_applies_the_payment_and_a_401_clears_the_session()
    {
        var email = RelayStubHost.AddAccount();
        await RelayStubHost.SignInServerAsync(email);
        var before = SettingsStore.Load();
        Assert.False(before.ConfigActive);
        RelayStubHost.Pay(email);
        // waitForLock makes the call wait for the refresh to run; it returns true when the new
        // config was applied.
        Assert.True(await JalnoRoAccount.RefreshConfigAsync(waitForLock: true));
        var paid = SettingsStore.Load();
        // Paying raises ConfigRev, so the refresh applies the new revision as active.
        Assert.True(paid.ConfigActive && paid.ConfigRev > before.ConfigRev && paid.SubscriptionStatus == "active");

        // Revoking the device makes the relay answer the next refresh with 401.
        RelayStubHost.Post("/stub/revoke", new() { ["device_id"] = paid.DeviceId });
        Assert.False(await JalnoRoAccount.RefreshConfigAsync(waitForLock: true));
        var gone = SettingsStore.Load();
        Assert.False(gone.IsSignedIn || gone.ConfigActive);
        // A cleared session resets ConfigRev to -1, so any revision from a later sign-in counts as
        // newer.
        Assert.Equal(-1, gone.ConfigRev);
        Assert.Contains("Yeniden giriş", gone.ConfigReason);
    }

    [Fact]
    public async Task Team_refresh_stores_the_members_and_the_share_preference()
    {
        // Both accounts share one company, so the member's sign-in loads a team of two.
        RelayStubHost.AddAccount("Sahip", company: "firma-ekip");
        await RelayStubHost.SignInServerAsync(RelayStubHost.AddAccount("Üye", company: "firma-ekip"));
        var (access, shareAll) = TeamStore.Load();
        Assert.Equal(2, access!.Members.Count);
        Assert.False(access.All || shareAll);
        // The first listed member is the default owner.
        Assert.Equal(access.Members[0].Id, access.DefaultOwner);
        // ForAccount returns null without a usable session; the sign-in above guarantees one here.
        using (var c = RelayClient.ForAccount(SettingsStore.Load())!)
        {
            await c.SetShareAllAsync(true, None);
            // Refreshing reads the share preference back from the relay into TeamStore.
            await JalnoRoAccount.RefreshTeamAsync(c);
        }
        Assert.True(TeamStore.Load().shareAll);
    }

    [Fact]
    public async Task Logout_deletes_the_device_on_the_relay_and_clears_the_session()
    {
        var email = await RelayStubHost.SignInServerAsync();
        var s = SettingsStore.Load();
        // A second device on the same account lets the test see the relay's server list after
        // logout.
        var (other, _) = await RelayStubHost.DeviceAsync(email, "client", "cli-logout");
        using var _ = other;
        // Created before logout, so it still holds the old device token.
        using var old = RelayClient.ForAccount(s)!;
        await JalnoRoAccount.LogoutAsync();
        Assert.False(SettingsStore.Load().IsSignedIn);
        Assert.Null(TeamStore.Load().access);
        Assert.DoesNotContain(await other.GetServersAsync(None), x => x.Id == s.DeviceId);
        // The old token is refused once the device is deleted.
        Assert.Equal(401, (await Assert.ThrowsAsync<RelayException>(() => old.GetConfigAsync(None))).StatusCode);
    }

    [Fact]
    public async Task A_command_reaches_the_polling_server_and_its_result_or_error_comes_back()
    {
        var email = RelayStubHost.AddAccount();
        var (srv, srvId) = await RelayStubHost.DeviceAsync(email, "server", "srv-cmd");
        var (cli, cliId) = await RelayStubHost.DeviceAsync(email, "client", "cli-cmd");
        using var _ = srv;
        using var __ = cli;

        // Unpaid accounts can't start a chat turn; an unpolled server is offline.
        var unpaid = await Assert.ThrowsAsync<RelayException>(() => cli.CommandAsync(srvId, "chat_send", new() { ["text"] = "merhaba" }, None));
        // 402 means the account has not paid.
        Assert.Equal(402, unpaid.StatusCode);
        // Paying first makes the next failure come only from the server not polling.
        RelayStubHost.Pay(email);
        var offline = await Assert.ThrowsAsync<RelayException>(() => cli.CommandAsync(srvId, "conv_list", new(), None));
        Assert.Equal(503, offline.StatusCode);

        // The loop stops after two commands: the chat_send and the conv_delete below.
        var handled = 0;
        var loop = Task.Run(async () =>
        {
            while (handled < 2)
                foreach (var c in (await srv.PollAsync(None)).Commands)
                {
                    handled++;
                    // The relay stamps each command with the sending client's id.
                    Assert.Equal(cliId, Json.Str(c.Payload, "from"));
                    // An error completion reaches the client as a 409 whose Detail is this text.
                    if (c.Type == "conv_delete") { await srv.CompleteAsync(c.Id, null, "Sohbet bulunamadı.", None); continue; }
                    // The event is pushed before completing, so it is already queued when the
                    // client reads events.
                    await srv.PushEventAsync(cliId, "turn.started", "c1", new JsonObject { ["clientRef"] = "r1" }, None);
                    await srv.CompleteAsync(c.Id, new JsonObject { ["conversation_id"] = "c1", ["text"] = Json.Str(c.Payload, "text") }, null, None);
                }
        });
        while (!(await cli.GetServersAsync(None)).Single(s => s.Id == srvId).Online) await Task.Delay(50);

        var result = await cli.CommandAsync(srvId, "chat_send", new() { ["text"] = "merhaba" }, None);
        Assert.Equal("merhaba", Json.Str(result, "text"));
        // Exactly one event arrives, and the relay marks it as coming from the server.
        var ev = Assert.Single(await cli.EventsAsync(None));
        Assert.Equal(("turn.started", "c1", srvId), (Json.Str(ev, "event"), Json.Str(ev, "conversation_id"), Json.Str(ev, "from")));
        var refused = await Assert.ThrowsAsync<RelayException>(() => cli.CommandAsync(srvId, "conv_delete", new() { ["conversation_id"] = "c1" }, None));
        Assert.Equal((409, "Sohbet bulunamadı."), (refused.StatusCode, refused.Detail));
        // Awaiting the loop surfaces any assertion that failed inside it.
        await loop;
    }

    [Fact]
    public async Task Files_go_up_and_down_by_id_within_the_company_only()
    {
        var email = RelayStubHost.AddAccount();
        var (a, _) = await RelayStubHost.DeviceAsync(email, "server", "srv-file");
        var (b, _) = await RelayStubHost.DeviceAsync(email, "client", "cli-file");
        // A device on a different account, and so a different company.
        var (stranger, _) = await RelayStubHost.DeviceAsync(RelayStubHost.AddAccount(), "client", "other-file");
        // The space and non-ASCII letter check that the file name survives the round trip.
        var path = Path.Combine(TestEnv.DataDir, "rapor ö.txt");
        File.WriteAllText(path, "içerik");

        var id = await a.UploadFileAsync(path, None);
        var (content, type, name) = await b.OpenFileAsync(id, None);
        using (var r = new StreamReader(content)) Assert.Equal("içerik", await r.ReadToEndAsync());
        Assert.Equal(("text/plain", "rapor ö.txt"), (type, name));
        // A device outside the company gets 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<RelayException>(() => stranger.OpenFileAsync(id, None))).StatusCode);
    }

    [Fact]
    public async Task Xop_needs_a_valid_owner_token_and_a_server_of_the_owners_company()
    {
        var email = RelayStubHost.AddAccount();
        var (srv, srvId) = await RelayStubHost.DeviceAsync(email, "server", "srv-xop");
        var (_, otherId) = await RelayStubHost.DeviceAsync(RelayStubHost.AddAccount(), "server", "srv-other");
        // The owner token authorises the cross-company calls below.
        var token = await srv.OwnerTokenAsync(None);

        var servers = await srv.XopServersAsync(token, None);
        // Only the caller's own server is listed, flagged with "self".
        Assert.True(Json.Bool(Assert.Single(servers), "self"));
        Assert.Equal(401, (await Assert.ThrowsAsync<RelayException>(() => srv.XopServersAsync("yanlis", None))).StatusCode);
        // A server belonging to another account is refused with 403.
        var ex = await Assert.ThrowsAsync<RelayException>(() => srv.XopCallAsync(token, otherId, "remote_profile", new(), None));
        Assert.Equal(403, ex.StatusCode);
        // The owner's own server is allowed but has not polled, so the call fails with 503.
        Assert.Equal(503, (await Assert.ThrowsAsync<RelayException>(() => srv.XopCallAsync(token, srvId, "remote_profile", new(), None))).StatusCode);
    }

    [Fact]
    public async Task An_error_without_a_json_body_is_NotJson_and_shows_the_generic_text()
    {
        // The extra path makes the stub answer 404 without a JSON body.
        var s = new AppSettings { RelayUrl = RelayStubHost.BaseUrl + "/yok", DeviceId = "d", AgentTokenProtected = SecretProtector.Protect("t") };
        using var c = RelayClient.ForAccount(s)!;
        var ex = await Assert.ThrowsAsync<RelayException>(() => c.GetServersAsync(None));
        Assert.True(ex.NotJson);
        Assert.Equal((404, RelayException.UnexpectedText), (ex.StatusCode, ex.UserMessage));
        // Without AgentTokenProtected, ForAccount returns null.
        Assert.Null(RelayClient.ForAccount(new AppSettings { RelayUrl = RelayStubHost.RelayUrl, DeviceId = "d" }));
    }

    [Fact]
    public async Task Update_check_reads_a_loopback_manifest_and_the_download_is_verified()
    {
        // Random bytes, so the comparison after download proves the exact file came back.
        var data = RandomNumberGenerator.GetBytes(1000);
        RelayStubHost.Post("/stub/release", new()
        {
            ["channel"] = UpdateService.Channel, ["version"] = "9.1.0", ["file_name"] = "jalnoRo-Setup-9.1.0.exe", ["data"] = Convert.ToBase64String(data),
        });
        SettingsStore.Update(x => x.RelayUrl = RelayStubHost.RelayUrl); // the derived manifest is not trusted
        try
        {
            // The check throws for this URL instead of returning a result.
            Environment.SetEnvironmentVariable("JALNORO_UPDATE_MANIFEST", "https://localhost/jalnoro/update.php");
            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync("1.0.0"));
            // A manifest on the stub's own base URL is accepted.
            Environment.SetEnvironmentVariable("JALNORO_UPDATE_MANIFEST", RelayStubHost.BaseUrl + "/jalnoro/update.php?channel=stable");
            var info = (await UpdateService.CheckAsync("1.0.0"))!;
            // The release is newer than 1.0.0 and is reported as mandatory.
            Assert.True(info.Available && info.Mandatory);
            // The downloaded file must match the published bytes exactly.
            var file = await UpdateService.DownloadAsync(info, null);
            Assert.Equal(data, File.ReadAllBytes(file));
        }
        finally { Environment.SetEnvironmentVariable("JALNORO_UPDATE_MANIFEST", null); }
    }
}
