/*
 * Runs the built-in tool server end to end: every test signs the shared settings in, either
 * offline or against RelayStubHost, then starts McpServer processes as the CLI would. It calls
 * their tools over stdio and checks the reply text plus the effects on disk, in the card store or
 * in RelayStubHost.Log(). All tests share TestEnv.DataDir and one settings file, so sign-in state
 * carries between them; the helpers that set it up are at the end. Replies are matched as exact
 * Turkish text, so changing a tool's wording means changing the assertion here too.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JalnoRo.Core;
using JalnoRo.Core.Account;
using JalnoRo.Core.Cards;
using JalnoRo.Core.Content;
using JalnoRo.Core.Onboard;
using JalnoRo.Core.Relay;
using JalnoRo.Service;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace JalnoRo.Tests;

public class McpTests : IDisposable
{
    // Sign-in writes the device-role file; other tests expect none.
    public void Dispose() => File.Delete(DeviceRoles.FilePath);

    /// <summary>
    /// Directory.CreateDirectory returns the existing folder when it is already there, so two calls
    /// with one name share it, as the csv and xlsx files below do.
    /// </summary>
    static string Dir(string name) => Directory.CreateDirectory(Path.Combine(TestEnv.DataDir, "mcp-" + name)).FullName;

    [Fact]
    public void Server_answers_initialize_and_lists_then_profiles_and_queries_a_csv_and_an_xlsx()
    {
        // Only this test passes dataTools: true into the admin policy; SignInOffline replaces the
        // policy each time, so the other tests run with it off.
        SignInOffline(dataTools: true);
        var csv = Path.Combine(Dir("table"), "satis.csv");
        // The file is semicolon-separated, with comma decimals and dd.MM.yyyy dates. The profile
        // below expects Tutar read as numbers, 12.5 + 7.25 + 1.25 = 21, and the dates rewritten as
        // 2024-05-13 to 2024-05-15.
        File.WriteAllText(csv, "Ürün;Tutar;Tarih\nElma;12,5;13.05.2024\nArmut;7,25;14.05.2024\nElma;1,25;15.05.2024\n");
        var xlsx = Path.Combine(Dir("table"), "stok.xlsx");
        McpServer.WriteXlsx(xlsx, "Stok", ["Ürün", "Adet"], ["Elma", 3], ["Armut", 4], ["Elma", 5]);
        using var s = new McpServer("u1");

        // The handshake comes first, as for any MCP client; Send also asserts that each reply
        // carries the id of its request.
        Assert.Equal("jalnoro", Json.Str(s.Send("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18" })["serverInfo"], "name"));
        // The count of tools listed for this sign-in; adding or removing a tool changes it.
        Assert.Equal(24, s.Send("tools/list")["tools"]!.AsArray().Count);
        var profile = s.Call("table_profile", new() { ["path"] = csv }).Text;
        Assert.Contains("| Tutar | sayı | 3 | 0 | 3 | min 1.25, maks 12.5, toplam 21", profile);
        Assert.Contains("| Tarih | tarih (YYYY-AA-GG metin) | 3 | 0 | 3 | en eski 2024-05-13, en yeni 2024-05-15 |", profile);
        // The table is addressed as "satis", the file's name without its extension. Elma sums to
        // 12.5 + 1.25 = 13.75 and sorts above Armut's 7.25 under DESC.
        Assert.Contains("| Elma | 13.75 |", s.Call("table_query", new() { ["path"] = csv, ["sql"] = "SELECT \"Ürün\", SUM(\"Tutar\") FROM \"satis\" GROUP BY 1 ORDER BY 2 DESC" }).Text);
        // An xlsx table is addressed by its sheet name, "Stok", and here Elma sums to 3 + 5 = 8.
        Assert.Contains("\"Stok\": 3 satır, 2 sütun", s.Call("table_profile", new() { ["path"] = xlsx }).Text);
        Assert.Contains("| Elma | 8 |", s.Call("table_query", new() { ["path"] = xlsx, ["sql"] = "SELECT \"Ürün\", SUM(\"Adet\") FROM \"Stok\" GROUP BY 1" }).Text);
        // A DELETE must come back as the tool's own error (isError), not as a result.
        s.Refused("table_query", new() { ["path"] = xlsx, ["sql"] = "DELETE FROM \"Stok\"" });
    }

    [Fact]
    public async Task Video_tools_read_a_short_video_made_with_ffmpeg()
    {
        SignInOffline();
        var video = Path.Combine(Dir("video"), "klip.mp4");
        // The clip is an 8 s lavfi test pattern at 320×240 and 25 fps, with a 440 Hz sine tone as
        // audio; -shortest ends the file with the shorter input. The overview line below checks
        // exactly these numbers.
        var made = await ProcessRunner.RunAsync("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc=duration=8:size=320x240:rate=25",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=8", "-shortest", "-pix_fmt", "yuv420p", video]);
        Assert.True(made.ExitCode == 0, made.StdErr);
        using var s = new McpServer("u1");

        var overview = s.Call("video_overview", new() { ["path"] = video, ["max_frames"] = 4 });
        Assert.Contains("Süre 00:08 (8 sn) · 320×240 · 25 fps · sesli", overview.Text);
        // The tone yields transcript lines as audio sections; section 2 starts at 00:05 and lasts
        // 3.0 s, so it runs to the clip's end at 8 s.
        Assert.Contains("[00:05] Ses bölümü 2: 3.0 sn", overview.Text);
        Assert.Contains(overview.Result["content"]!.AsArray(), c => Json.Str(c, "mimeType") == "image/jpeg");
        // Frames are spread evenly with both ends included: 3 frames from 2 s to 6 s land on 2, 4
        // and 6.
        var frames = s.Call("video_frames", new() { ["path"] = video, ["start"] = 2, ["end"] = 6, ["count"] = 3 });
        Assert.StartsWith("3 kare: 00:02, 00:04, 00:06", frames.Text);
        // With start 4, the transcript's first line is the section starting at 00:05; nothing
        // earlier is listed.
        Assert.StartsWith("[00:05] Ses bölümü 2: 3.0 sn, seviye -2", s.Call("video_transcript", new() { ["path"] = video, ["start"] = 4 }).Text);
        s.Refused("video_frames", new() { ["path"] = Path.Combine(Dir("video"), "yok.mp4"), ["start"] = 1 });

        // A longer video: an overview asked again with its first frame count shows its own sheet,
        // and a cache folder last written over a week ago still serves the next call.
        var longer = Path.Combine(Dir("video"), "uzun.mp4");
        // The second clip is 20 s of video only; the sheets below ask for transcript false.
        Assert.Equal(0, (await ProcessRunner.RunAsync("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc=duration=20:size=320x240:rate=25", "-pix_fmt", "yuv420p", longer])).ExitCode);
        // Returns the base64 data of the first JPEG part, the contact sheet, so sheets can be
        // compared byte for byte.
        string Sheet(McpServer server, int frames) => Json.Str(server.Call("video_overview", new() { ["path"] = longer, ["max_frames"] = frames, ["transcript"] = false })
            .Result["content"]!.AsArray().First(c => Json.Str(c, "mimeType") == "image/jpeg"), "data")!;
        var four = Sheet(s, 4);
        // A different frame count must give a different sheet, while asking again with 4 must give
        // identical bytes.
        Assert.NotEqual(four, Sheet(s, 6));
        Assert.Equal(four, Sheet(s, 4));
        foreach (var d in Directory.GetDirectories(Path.Combine(TestEnv.DataDir, "cache", "video"))) Directory.SetLastWriteTimeUtc(d, DateTime.UtcNow.AddDays(-8));
        // A new process starts with nothing in memory, so a match here can only come from the data
        // folder.
        using var fresh = new McpServer("u1");
        Assert.Equal(four, Sheet(fresh, 4));
    }

    [Fact]
    public async Task Schedules_are_created_listed_updated_and_deleted_on_the_relay()
    {
        // No e-mail given, so SignInServerAsync picks the account; owner is the member uid that
        // McpServer is launched for.
        var (_, owner) = await SignInAsync();
        using var s = new McpServer(owner);

        Assert.Equal("Zamanlanmış görev yok.", s.Call("list_scheduled_tasks").Text);
        var made = s.Call("create_scheduled_task", new() { ["title"] = "Haftalık rapor", ["prompt"] = "Satış raporunu e-postayla gönder",
            ["type"] = "weekly", ["times"] = new JsonArray("09:00"), ["weekdays"] = new JsonArray(4) });
        // If the text does not match, Groups[1].Value is "", which the next assert catches.
        // Weekday 4 must show as Per, and the next run must fall on a Thursday at 09:00.
        var id = Regex.Match(made.Text, @"^Kaydedildi: #(\d+) · Haftalık rapor · Her hafta Per 09:00 · sonraki çalışma \d+ \w+ \d{4} Perşembe 09:00").Groups[1].Value;
        Assert.NotEqual("", id);
        Assert.Contains("duraklatıldı", s.Call("update_scheduled_task", new() { ["id"] = long.Parse(id), ["enabled"] = false }).Text);
        Assert.Contains("Her gün 18:00", s.Call("update_scheduled_task", new() { ["id"] = long.Parse(id), ["type"] = "daily", ["times"] = new JsonArray("18:00") }).Text);
        // Switching the type to daily leaves the pause in place, so fields left out of an update
        // keep their values.
        Assert.Equal($"#{id} · Haftalık rapor · Her gün 18:00 · duraklatıldı", s.Call("list_scheduled_tasks").Text);
        Assert.Equal("Görev silindi.", s.Call("delete_scheduled_task", new() { ["id"] = long.Parse(id) }).Text);
        Assert.Equal("Zamanlanmış görev yok.", s.Call("list_scheduled_tasks").Text);
        // The relay's 400 message is passed through behind the tool's own prefix.
        Assert.Equal("İşlem yapılamadı: Aracı sunucu (400): Başlık, görev metni ve zamanlama gerekli.",
            s.Refused("create_scheduled_task", new() { ["title"] = "", ["prompt"] = "x", ["type"] = "daily", ["times"] = new JsonArray("09:00") }));
    }

    [Fact]
    public async Task Notifications_recipients_approvals_and_verification_codes_go_through_the_relay()
    {
        var (email, owner) = await SignInAsync();
        // McpServer is launched with "c1", so send_notification looks for "rapor.html" in that
        // outbox.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(AppPaths.OutboxDir("c1")).FullName, "rapor.html"), "<h1>Rapor</h1>");
        // Integration 71 is queued for u1; request_verification_code accepts 71 below and refuses
        // 99, which is not in the queue.
        File.WriteAllText(AppPaths.OnboardQueueFile, """[{"id":71,"label":"Site","kind":"site","owner":"u1","ownerName":"A","state":"queued","attempts":0}]""");
        using var s = new McpServer(owner);

        var member = long.Parse(Regex.Match(s.Call("list_recipients").Text, @"- Test Kullanıcı \(member id: (\d+)\) · abonelik sahibi").Groups[1].Value);
        // "me" is resolved to the signed-in account; the assertion on the next line finds its
        // e-mail as the first recipient in RelayStubHost.Log().
        var sent = s.Call("send_notification", new() { ["to"] = new JsonArray("me"), ["title"] = "Rapor hazır", ["body"] = "Günlük satış", ["file"] = "rapor.html", ["file_title"] = "Günlük rapor" });
        Assert.StartsWith("Bildirim gönderildi: 1 kişi. İçerik bu bilgisayarda saklandı", sent.Text);
        var note = RelayStubHost.Log()["notifications"]!.AsArray().Last()!;
        Assert.Equal(("Rapor hazır", email), (Json.Str(note, "title"), Json.AsStr(note["to"]![0])));
        // The attachment is kept locally under the member id, with file_title as its title and
        // linked by the notification's content_uid.
        Assert.Equal("Günlük rapor", ContentStore.List(member, false).Single(m => m.Uid == Json.Str(note, "content_uid")).Title);
        s.Refused("send_notification", new() { ["to"] = new JsonArray("me"), ["title"] = "x", ["file"] = "yok.html" });

        // The stand-in numbers approvals from the counter its schedules use: the next approval is past this probe.
        using (var c = RelayClient.ForAccount(SettingsStore.Load())!)
        {
            var probe = (long)Json.Num(await c.SaveScheduleAsync(new() { ["title"] = "p", ["prompt"] = "p", ["schedule"] = new JsonObject { ["type"] = "daily", ["times"] = new JsonArray("09:00") } }, default), "id")!;
            // request_approval blocks until it is answered, so it runs on another task while
            // AnswerAsync posts the answer. The five ids after the probe allow for other saves
            // that take numbers in between.
            var approval = Task.Run(() => s.Call("request_approval", new() { ["title"] = "3 ürünün fiyatı güncellensin mi?" }));
            await AnswerAsync(Enumerable.Range(1, 5).Select(i => $"/stub/approvals/{probe + i}"), new() { ["state"] = "approved" });
            Assert.StartsWith("approved — Kullanıcı ONAYLADI.", (await approval).Text);
        }
        // The code request also blocks until /stub/codes/71 is answered, and its reply names the
        // file the code was written to.
        var code = Task.Run(() => s.Call("request_verification_code", new() { ["integration_id"] = 71, ["hint"] = "SMS ile gelen kod" }));
        await AnswerAsync(["/stub/codes/71"], new() { ["code"] = "482913" });
        Assert.StartsWith("Kod: 482913 — ayrıca şu dosyaya yazıldı: " + VerificationCode.PathFor(71), (await code).Text);
        Assert.Equal("482913", File.ReadAllText(VerificationCode.PathFor(71)));
        // A whitespace-only title is refused.
        s.Refused("request_approval", new() { ["title"] = " " });
        s.Refused("request_verification_code", new() { ["integration_id"] = 99 });
    }

    [Fact]
    public async Task A_watch_card_is_saved_run_listed_and_alerts_and_the_worker_runs_a_due_card_on_its_own()
    {
        var (email, owner) = await SignInAsync();
        // The worker runs in this process over the same data folder as the tool server. It is
        // stopped in finally so that a failed assert does not leave it running into other tests.
        var worker = new CardWorker(NullLogger<CardWorker>.Instance);
        await worker.StartAsync(default);
        try
        {
            using var s = new McpServer(owner);
            // A blank title is refused before the script is tried.
            Assert.Equal("Kart başlığı (title) boş olamaz.", s.Refused("save_watch_card", new() { ["title"] = " ", ["template"] = "number", ["script"] = "print(1)" }));
            // The script is run once on save: 1250.5 × 2 = 2501 is above the alert's 1000, so the
            // first value already sends a notification.
            var saved = s.Call("save_watch_card", new() { ["title"] = "Bugünkü Ciro", ["template"] = "number", ["format"] = new JsonObject { ["currency"] = "TRY" },
                ["script"] = "import json\nprint(json.dumps({'value': 1250.5 * 2}))", ["alert"] = new JsonObject { ["op"] = "gt", ["value"] = 1000 } });
            // The uid is 12 hex digits, and a card saved without a period refreshes every 15
            // minutes.
            var uid = Regex.Match(saved.Text, @"^Kart oluşturuldu: #([0-9a-f]{12}) · Bugünkü Ciro · number · 15 dk'da bir yenilenir\. İlk değer: \{""value"":2501\}").Groups[1].Value;
            Assert.NotEqual("", uid);
            // The saved alert gains cooldown_min 60 although the call did not give one.
            Assert.EndsWith($"#{uid} · Bugünkü Ciro · number · 15 dk'da bir · uyarı: {{\"op\":\"gt\",\"cooldown_min\":60,\"value\":1000}} · son değer: {{\"value\":2501}}", s.Call("list_watch_cards").Text);
            var alert = RelayStubHost.Log()["notifications"]!.AsArray().Last()!;
            // 2501 and 1000 are formatted with Turkish thousands dots plus the card's currency.
            Assert.Equal(("Bugünkü Ciro", "2.501 TRY — 1.000 üstüne çıktı.", email), (Json.Str(alert, "title"), Json.Str(alert, "body"), Json.AsStr(alert["to"]![0])));
            // A script whose last line is not JSON stops the save, and the text starts with the
            // reason.
            Assert.StartsWith("Kart kaydedilmedi: betik denemesi başarısız.\nSon satır geçerli JSON değil", s.Call("save_watch_card", new() { ["title"] = "Bozuk", ["template"] = "number", ["script"] = "print('x')" }).Text);
            Assert.Equal("Kart bulunamadı.", s.Refused("delete_watch_card", new() { ["id"] = "#0123456789ab" }));

            // The card is written straight to the store, not through the tool, so only CardWorker
            // can produce its state. The loop waits at most 100 × 100 ms = 10 s for that.
            CardStore.Save(new CardDef { Uid = "abcdef012345", Title = "Stok", Template = "text", Owner = owner, CreatedAt = DateTime.UtcNow }, "print('{\"text\": \"stok tamam\"}')", null);
            for (var i = 0; i < 100 && CardStore.State("abcdef012345") is null; i++) await Task.Delay(100);
            Assert.Equal("stok tamam", Json.Str(CardStore.State("abcdef012345")?["value"], "text"));
            // A card's own secrets are masked in its error, and a secrets file that cannot be read is
            // kept, not replaced by the new entry alone.
            Assert.Contains("Betik hata verdi: reddedildi: •••", s.Call("save_watch_card", new() { ["title"] = "Gizli", ["template"] = "number",
                ["secrets"] = new JsonObject { ["API"] = "s3cr3t-değer" }, ["script"] = "import os\nraise SystemExit('reddedildi: ' + os.environ['JALNORO_SECRET_API'])" }).Text);
            var unreadable = Path.Combine(CardStore.CardDir("abcdef012345"), "secrets.bin");
            // The entry keeps the v1: prefix but holds content that cannot be read back.
            File.WriteAllText(unreadable, "v1:" + Convert.ToBase64String(new byte[40]));
            Assert.Equal("Kartın kayıtlı gizli değerleri okunamadı; yeni gizli değerler kaydedilmedi.",
                s.Refused("save_watch_card", new() { ["id"] = "abcdef012345", ["title"] = "Stok", ["template"] = "text", ["secrets"] = new JsonObject { ["PASS"] = "yeni" } }));
            // The refused save left the file byte for byte as it was.
            Assert.Equal("v1:" + Convert.ToBase64String(new byte[40]), File.ReadAllText(unreadable));
            Assert.StartsWith("Kart silindi: Bugünkü Ciro.", s.Call("delete_watch_card", new() { ["id"] = uid }).Text);
        }
        finally { await worker.StopAsync(default); }
    }

    [Fact]
    public async Task An_integration_profile_is_saved_and_reported_and_a_problem_is_recorded_for_the_analysed_one()
    {
        var (_, owner) = await SignInAsync();
        // Integration 72 is in analysis, and the server is launched with analysisId 72.
        File.WriteAllText(AppPaths.OnboardQueueFile, """[{"id":72,"label":"Logo","kind":"db","owner":"u1","ownerName":"A","state":"analysing","attempts":1}]""");
        using var s = new McpServer(owner, analysisId: 72);

        // The markdown is written to ProfilePath(72) as given, and the relay receives a done
        // report carrying the summary.
        Assert.Equal("Profil kaydedildi.", s.Call("save_integration_profile", new() { ["integration_id"] = 72, ["summary"] = "Logo stok veritabanı", ["markdown"] = "## Genel bakış\nStok tabloları" }).Text);
        Assert.Equal("## Genel bakış\nStok tabloları", File.ReadAllText(IntegrationStore.ProfilePath(72)));
        var report = RelayStubHost.Log()["onboard"]!.AsArray().Last()!;
        Assert.Equal(("72", "done", "Logo stok veritabanı"), (Json.Str(report, "integration_id"), Json.Str(report, "state"), Json.Str(report, "summary")));
        // Id 99 is neither in the queue nor the analysed one.
        Assert.Equal("Entegrasyon bulunamadı.", s.Refused("save_integration_profile", new() { ["integration_id"] = 99, ["summary"] = "x", ["markdown"] = "x" }));

        Assert.StartsWith("Kaydedildi.", s.Call("report_integration_problem", new() { ["integration_id"] = 72, ["reason"] = "captcha" }).Text);
        Assert.Equal("captcha", Json.Str(JsonNode.Parse(File.ReadAllText(Path.Combine(IntegrationStore.Dir(72), "problem.json"))), "reason"));
        // The reason "bozuk" is refused while "captcha" was accepted; 73 is refused because it is
        // neither the analysed id nor in the queue.
        s.Refused("report_integration_problem", new() { ["integration_id"] = 72, ["reason"] = "bozuk" });
        s.Refused("report_integration_problem", new() { ["integration_id"] = 73, ["reason"] = "captcha" });
    }

    [Fact]
    public async Task List_servers_and_remote_tools_reach_a_second_signed_in_server()
    {
        // Two members of one company: this machine serves the first, a second service process (its own data folder) the second.
        var company = "Firma-" + Guid.NewGuid().ToString("N")[..6];
        var (email, owner) = await SignInAsync(RelayStubHost.AddAccount("Ali", company: company));
        var other = RelayStubHost.AddAccount("Veli", company: company);
        RelayStubHost.Pay(other);
        // The second account's configuration holds integration 81, the one whose script is called
        // remotely below.
        RelayStubHost.Post("/stub/config", new() { ["email"] = other, ["config"] = JsonNode.Parse("""{"integrations":[{"id":81,"label":"Muhasebe","kind":"db","status":"done","values":{"DB_USER":"ali"}}]}""") });
        var d2 = Path.Combine(TestEnv.DataDir, "sunucu2");
        // The second server's sign-in is made with the variable pointing at d2. It is restored in
        // finally so that everything else in this test uses the shared folder.
        Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", d2);
        try { await RelayStubHost.SignInServerAsync(other); }
        finally { Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", TestEnv.DataDir); }
        McpServer.LinkTools(d2);
        var scripts = Directory.CreateDirectory(Path.Combine(d2, "integrations", "81", "scripts")).FullName;
        // The script sums its arguments, so "2" and "3" give "toplam 5".
        File.WriteAllText(Path.Combine(scripts, "stok.py"), "import sys\nprint('toplam', sum(int(x) for x in sys.argv[1:]))");
        // A full service process on d2 acts as the second server.
        using var service = McpServer.Service(d2);
        using var c = RelayClient.ForAccount(SettingsStore.Load())!;
        // Remote tools get an owner token fetched for this account.
        using var s = new McpServer(owner, await c.OwnerTokenAsync(default));

        string? id = null;
        // Polls for up to 100 × 200 ms = 20 s until the second server, named by SignInOffline's
        // device role, shows as open.
        for (var i = 0; i < 100 && id is null; i++, await Task.Delay(200))
            id = Regex.Match(s.Call("list_servers").Text, @"- \S+ · Test sunucusu \(server: ([^)]+)\) · kendi firman · açık").Groups[1] is { Success: true } g ? g.Value : null;
        Assert.NotNull(id);
        var query = s.Call("remote_query", new() { ["server"] = id, ["integration_id"] = 81, ["script"] = "stok.py", ["args"] = new JsonArray("2", "3") });
        // The second output line is the script's own output; the first starts with the [[xop:
        // marker checked next.
        Assert.Equal((false, "toplam 5"), (query.Error, query.Text.Split('\n')[1]));
        Assert.StartsWith("[[xop:", query.Text);
        var local = Path.Combine(Dir("remote"), "liste.txt");
        File.WriteAllText(local, "elma,armut");
        Assert.False(s.Call("remote_file_put", new() { ["server"] = id, ["local_path"] = local, ["path"] = "veri/liste.txt" }).Error);
        // Uploaded paths are resolved under the remote server's work/remote folder.
        Assert.Equal("elma,armut", File.ReadAllText(Path.Combine(d2, "work", "remote", "veri", "liste.txt")));
        var got = Regex.Match(s.Call("remote_file_get", new() { ["server"] = id, ["path"] = "veri/liste.txt" }).Text, "Dosya indirildi: (.+)").Groups[1].Value;
        Assert.Equal("elma,armut", File.ReadAllText(got));
        Assert.EndsWith("Kayıtlı betik bulunamadı: yok.py", s.Refused("remote_query", new() { ["server"] = id, ["integration_id"] = 81, ["script"] = "yok.py" }));
        // Refusals also begin with the marker, so only the end of the text is compared.
        Assert.EndsWith("]]\nSunucu bulunamadı.", s.Refused("remote_profile", new() { ["server"] = "baska-sunucu" }));
    }

    /// <summary>Signs this test's settings in as a server of a fresh, paid stand-in account; returns its e-mail and member uid.</summary>
    static async Task<(string Email, string Owner)> SignInAsync(string? email = null)
    {
        // A given account is paid first; without one, SignInServerAsync chooses the account and
        // its e-mail is returned.
        if (email is not null) RelayStubHost.Pay(email);
        email = await RelayStubHost.SignInServerAsync(email);
        using var c = RelayClient.ForAccount(SettingsStore.Load())!;
        // The member uid is the team's "self" entry.
        return (email, Json.Str((await c.GetTeamAsync(default))["team"], "self")!);
    }

    /// <summary>Answers an approval or code on the stand-in as the user would, once the tool server has asked.</summary>
    static async Task AnswerAsync(IEnumerable<string> routes, JsonObject body)
    {
        using var web = new HttpClient();
        // Each round posts to every route, and the first success ends the wait. A route only
        // succeeds once the tool server has asked, so the wait lasts up to 100 rounds about 100 ms
        // apart.
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            foreach (var route in routes)
                if ((await web.PostAsync(RelayStubHost.BaseUrl + route, new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"))).IsSuccessStatusCode)
                    return;
        Assert.Fail("the tool server never asked");
    }

    /// <summary>Tools that never reach the relay only need the settings of a signed-in server.</summary>
    static void SignInOffline(bool dataTools = false)
    {
        // This device name is what list_servers shows, and the regex in the remote test looks for
        // it.
        DeviceRoles.Write(DeviceRoles.Server, "Test sunucusu");
        SettingsStore.Update(s =>
        {
            // ??= keeps a device id or token already written by an earlier sign-in.
            s.DeviceId ??= "offline-device";
            s.AgentTokenProtected ??= SecretProtector.Protect("offline-token");
            s.Policy = new AdminPolicy { DataTools = dataTools };
        });
    }
}
