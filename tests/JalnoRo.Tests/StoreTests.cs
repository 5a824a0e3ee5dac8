/*
 * Tests the file-backed stores: content items and their recipients, the device role file, update
 * checks and the installer launch, and the team cache with its owner migration. Tests that write
 * roles or conversations run inside InOwnDataDir, which swaps JALNORO_DATA_DIR for a fresh folder
 * and restores it afterwards, so no test sees another's files; the content and update tests use
 * the run-wide folder. The update test posts a file to RelayStubHost and runs a shell script as
 * the installer, so it needs a Unix host.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Account;
using JalnoRo.Core.Chat;
using JalnoRo.Core.Content;
using JalnoRo.Core.Team;
using JalnoRo.Core.Update;
using Xunit;

namespace JalnoRo.Tests;

public class StoreTests
{
    [Fact]
    public void Content_items_keep_their_file_and_recipients()
    {
        var src = Path.Combine(TestEnv.DataDir, "rapor.pdf");
        File.WriteAllText(src, "%PDF içerik");
        // The title is expected trimmed, the name taken from the source file and the MIME type
        // application/pdf, with the content readable back through FilePath.
        var m = ContentStore.Create(src, "  Aylık rapor  ", "conv1");
        Assert.True(ContentStore.IsValidUid(m.Uid));
        Assert.Equal(("rapor.pdf", "Aylık rapor", "application/pdf"), (m.Name, m.Title, m.Mime));
        Assert.Equal("%PDF içerik", File.ReadAllText(ContentStore.FilePath(ContentStore.Get(m.Uid)!)!));
        // Recipients are normalised: zero and negative ids are dropped and duplicates collapse, so
        // [3, 0, 3, -1] becomes [3].
        ContentStore.SetRecipients(m.Uid, [3, 0, 3, -1]);
        Assert.Equal([3L], ContentStore.Get(m.Uid)!.Recipients);
        // A user sees only items addressed to them; with true as the second argument the item is
        // listed even for id 0, which is no recipient.
        Assert.Contains(ContentStore.List(3, false), x => x.Uid == m.Uid);
        Assert.DoesNotContain(ContentStore.List(4, false), x => x.Uid == m.Uid);
        Assert.Contains(ContentStore.List(0, true), x => x.Uid == m.Uid);
        // A missing source raises FileNotFoundException instead of creating an item.
        Assert.Throws<FileNotFoundException>(() => ContentStore.Create(src + ".yok", null, null));
        // Get returns null for an id with a '../' prefix.
        Assert.Null(ContentStore.Get("../" + m.Uid));

        // A folder copied under another id is not that id's content.
        var copy = ContentStore.NewUid();
        // The copied meta.json still names the first uid, so Get on the new folder returns null
        // and List shows the item only once.
        Directory.CreateDirectory(Path.Combine(ContentStore.Root, copy));
        File.Copy(Path.Combine(ContentStore.Root, m.Uid, "meta.json"), Path.Combine(ContentStore.Root, copy, "meta.json"));
        Assert.Null(ContentStore.Get(copy));
        Assert.Single(ContentStore.List(3, false), x => x.Uid == m.Uid);

        // Delete returns true when it removed the item and false when there was nothing left to
        // remove.
        Assert.True(ContentStore.Delete(m.Uid));
        Assert.False(ContentStore.Delete(m.Uid));
        // FromJson keeps positive numeric recipients and drops zero, negatives and non-numbers
        // such as "x".
        var back = ContentMeta.FromJson(JsonNode.Parse($$"""{"uid":"{{m.Uid}}","recipients":[3,0,-1,"x",5]}"""))!;
        Assert.Equal([3L, 5L], back.Recipients);
        // With false, ToJson's output has no recipients key.
        Assert.False(back.ToJson(false).ContainsKey("recipients"));
        // A meta whose uid is not a valid uid is rejected as a whole.
        Assert.Null(ContentMeta.FromJson(JsonNode.Parse("""{"uid":"../x"}""")));
    }

    /// <summary>Runs <paramref name="body"/> with a data folder of its own (other tests' role file and conversations stay out).</summary>
    static void InOwnDataDir(Action body)
    {
        // A fresh folder per call keeps one test's role file and conversations out of the next;
        // the finally restores the run-wide folder even on failure.
        Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", Path.Combine(TestEnv.DataDir, "store-" + Guid.NewGuid().ToString("N")));
        try { body(); }
        finally { Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", TestEnv.DataDir); }
    }

    [Fact]
    public void Device_role_file_wins_over_settings() => InOwnDataDir(() =>
    {
        // Resolve trims and lowercases the setting, and "sunucu" also resolves to server.
        Assert.Equal("client", DeviceRoles.Resolve(new AppSettings { DeviceRole = " Client" }));
        Assert.Equal("server", DeviceRoles.Resolve(new AppSettings { DeviceRole = "sunucu" }));
        // Write stores the lowercased role on the first line and the name on the second, turning
        // the newline inside the name into a space so the file stays two lines.
        DeviceRoles.Write("Client", "PC\n1");
        Assert.Equal(["client", "PC 1"], File.ReadAllLines(DeviceRoles.FilePath));
        // Once the role file exists it overrides empty settings, and SettingsStore.Load reports
        // the file's role too.
        Assert.Equal(("client", "PC 1"), (DeviceRoles.Resolve(new AppSettings()), DeviceRoles.InstallerName()));
        Assert.Equal("client", SettingsStore.Load().DeviceRole);
        Assert.Equal("İstemci", DeviceRoles.Label(DeviceRoles.Client));
    });

    [Fact]
    public async Task Update_urls_versions_a_manifest_without_ok_and_the_installer_check()
    {
        Assert.Equal(new Version(1, 2, 0, 0), UpdateService.ParseVersion("1.2"));
        Assert.Equal(new Version(0, 0, 0, 0), UpdateService.ParseVersion("x"));
        // The URL check ignores host case but requires https and the exact host, rejecting a
        // longer host that ends in it.
        Assert.True(UpdateService.IsTrustedUrl("https://UPDATES.example/x"));
        Assert.False(UpdateService.IsTrustedUrl("http://updates.example/x") || UpdateService.IsTrustedUrl("https://evil.updates.example/x"));
        // The relay URL's relay.php is swapped for update.php?channel=stable in the same folder;
        // with no relay URL the default host is used.
        Assert.Equal("https://cdn.updates.example/jalnoro/update.php?channel=stable",
            UpdateService.ManifestUrl(new AppSettings { RelayUrl = "https://cdn.updates.example/jalnoro/relay.php" }));
        Assert.Equal("https://www.updates.example/jalnoro/update.php?channel=stable", UpdateService.ManifestUrl(new AppSettings()));

        // A manifest whose "ok" is not the JSON true means no update (served as a plain file by the relay stand-in).
        RelayStubHost.Post("/stub/release", new() { ["channel"] = "rest-test", ["version"] = "0", ["file_name"] = "ok-yes.json", ["data"] = Convert.ToBase64String("""{"ok":"yes"}"""u8) });
        Environment.SetEnvironmentVariable("JALNORO_UPDATE_MANIFEST", RelayStubHost.BaseUrl + "/jalnoro/downloads/ok-yes.json");
        // "ok" is the string "yes", not true, so no update is reported; the finally clears the
        // override for later tests.
        try { Assert.Null(await UpdateService.CheckAsync("1.0.0")); }
        finally { Environment.SetEnvironmentVariable("JALNORO_UPDATE_MANIFEST", null); }

        // The installer here is a script in place of the Windows setup program.
        var setup = Path.Combine(Directory.CreateDirectory(UpdateService.UpdatesDir).FullName, "setup.sh");
        var argsOut = setup + ".args";
        // The script writes each argument on its own line to the .args file so the test can read
        // what RunInstaller passed.
        File.WriteAllText(setup, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsOut}'\n");
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // SHA-256 of the script's exact bytes, as hex.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup)));
        // A hash that does not match the file makes RunInstaller throw.
        Assert.Throws<InvalidOperationException>(() => UpdateService.RunInstaller(setup, new string('0', 64), false, true));
        // With the matching hash the started process comes back; waiting for it ensures the .args
        // file is complete.
        using var p = UpdateService.RunInstaller(setup, sha, false, true)!;
        p.WaitForExit();
        var args = File.ReadAllLines(argsOut);
        // Expected: /VERYSILENT first, /RELAUNCH=1 last and, just before it, a /LOG path under the
        // logs folder beginning with update-.
        Assert.Equal(["/VERYSILENT", "/RELAUNCH=1"], new[] { args[0], args[^1] });
        Assert.StartsWith("/LOG=" + Path.Combine(AppPaths.LogsDir, "update-"), args[^2]);
    }

    [Fact]
    public void Team_cache_decides_visibility_and_moves_legacy_owners() => InOwnDataDir(() =>
    {
        // The cache holds self, owners, shared conversation ids, a legacy device-to-member map, a
        // default owner and members, one of which has no id.
        TeamStore.Save(JsonNode.Parse("""
            {"self":"u1","owners":["u2",5],"convs":["c9"],"legacy":{"cihaz-1":"u3"},"default_owner":"u9",
             "members":[{"id":"u3","name":"Ayşe"},{"name":"adsız"}]}
            """)!, true);
        var (a, shareAll) = TeamStore.Load();
        Assert.True(shareAll);
        // A conversation is visible when its owner is listed in owners or its id in convs; a
        // legacy device id as owner does not count.
        Assert.True(a!.CanSee("c", "u2") && a.CanSee("c9", "u4"));
        Assert.False(a.CanSee("c", "u4") || a.CanSee("c", "cihaz-1"));
        // A null owner falls back to default_owner, a legacy device id maps to its member, and an
        // unknown id gets a fixed name.
        Assert.Equal(("u9", "u3", "Ayşe", "Ekip üyesi"), (a.EffectiveOwner(null), a.EffectiveOwner("cihaz-1"), a.NameOf("u3"), a.NameOf("x")));
        // Only conversations owned by self are writable.
        Assert.True(a.CanWrite(new Conversation { Owner = "u1" }) && !a.CanWrite(new Conversation { Owner = "u2" }));
        // The legacy owner resolves to u3 with its name, and the result is marked shared and not
        // mine.
        var shared = a.Decorate(new Conversation { Owner = "cihaz-1" }.ToSummary());
        Assert.Equal("u3|Ayşe|false|true", $"{shared["owner"]}|{shared["ownerName"]}|{shared["mine"]}|{shared["shared"]}");
        // The member without an id is left out.
        Assert.Single(a.MembersNode(true)["members"]!.AsArray());

        Conversation Saved(string? owner) { var c = new Conversation { Owner = owner }; ConversationStore.Save(c); return c; }
        Conversation legacy = Saved("cihaz-1"), unowned = Saved(null), member = Saved("u2"), locked = Saved("cihaz-2");
        int moved;
        // While locked's conversation is held, two of the four are rewritten: the legacy one to
        // its mapped member and the unowned one to default_owner, each with that member's name,
        // while member and locked keep their owners.
        using (ConversationStore.TryLock(locked.Id)) moved = TeamStore.MigrateOwners(a);
        Assert.Equal(2, moved);
        Assert.Equal(["u3:Ayşe", "u9:Ekip üyesi", "u2:", "cihaz-2:"], new[] { legacy, unowned, member, locked }.Select(c => ConversationStore.Get(c.Id)).Select(c => $"{c!.Owner}:{c.OwnerName}"));
        // A second pass with only Self set rewrites nothing.
        Assert.Equal(0, TeamStore.MigrateOwners(new TeamAccess { Self = "u1" }));
        // After Clear, Load returns null and false.
        TeamStore.Clear();
        Assert.Equal((null, false), TeamStore.Load());
    });
}
