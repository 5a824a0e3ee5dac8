/*
 * Exercises core helpers one by one against the shared test data folder. It covers settings
 * persistence with an encrypted agent token, SecretProtector refusing foreign or damaged values,
 * and ProcessRunner's output, exit code and timeout. It also covers MIME lookup, unique file
 * names, and the Json readers on nodes built in code.
 */
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Chat;
using Xunit;

namespace JalnoRo.Tests;

public class FoundationTests
{
    [Fact]
    public void Settings_keep_a_protected_token_across_a_save_and_load()
    {
        SettingsStore.Update(s => { s.DeviceId = "dev-1"; s.AgentTokenProtected = SecretProtector.Protect("gizli-jeton"); });
        var raw = File.ReadAllText(SettingsStore.FilePath);
        // Reading the raw settings file after Update shows the token was written only in protected
        // form.
        Assert.DoesNotContain("gizli-jeton", raw);
        var back = SettingsStore.Load();
        Assert.Equal("gizli-jeton", back.GetAgentToken());
        Assert.True(back.IsSignedIn);
        // Clearing only the protected token is enough to make IsSignedIn false.
        SettingsStore.Update(s => s.AgentTokenProtected = null);
        Assert.False(SettingsStore.Load().IsSignedIn);
    }

    [Fact]
    public void Unprotect_refuses_values_it_did_not_protect()
    {
        Assert.Null(SecretProtector.Unprotect("düz metin"));
        var p = SecretProtector.Protect("x")!;
        // Changing the last four characters damages the protected value, so Unprotect returns null
        // instead of throwing.
        Assert.Null(SecretProtector.Unprotect(p[..^4] + "AAAA"));
        Assert.Null(SecretProtector.Unprotect("v1:AAAA")); // cut short: shorter than nonce and tag
    }

    [Fact]
    public async Task A_process_run_returns_its_output_exit_code_and_timeout()
    {
        var r = await ProcessRunner.RunAsync("sh", ["-c", "echo $JR_X; echo err >&2; exit 3"], new Dictionary<string, string?> { ["JR_X"] = "merhaba" });
        Assert.Equal(("merhaba", "err", 3, false), (r.StdOut.Trim(), r.StdErr.Trim(), r.ExitCode, r.TimedOut));
        // A 300 ms limit against a 5 s sleep must end with TimedOut set.
        var slow = await ProcessRunner.RunAsync("sleep", ["5"], timeout: TimeSpan.FromMilliseconds(300));
        Assert.True(slow.TimedOut);
    }

    [Fact]
    public void Mime_types_and_unique_paths()
    {
        Assert.Equal("image/png", MimeTypes.FromPath("a/B.PNG"));
        Assert.Equal("application/octet-stream", MimeTypes.FromPath("x.unknownext"));
        Assert.False(MimeTypes.IsClaudeImage("image/svg+xml"));
        var dir = Path.Combine(TestEnv.DataDir, "uniq");
        var first = AppPaths.UniquePath(dir, "a:b.txt");
        File.WriteAllText(first, "");
        // The ':' is replaced by '_', and a name already taken gets " (2)" before the extension.
        Assert.Equal(Path.Combine(dir, "a_b (2).txt"), AppPaths.UniquePath(dir, "a:b.txt"));
    }

    [Fact]
    public void Json_readers_take_numbers_built_in_code_as_well_as_parsed_ones()
    {
        var o = new JsonObject { ["status"] = 426, ["rev"] = "7", ["ok"] = 1 };
        // Num reads both a number and a numeric string, Bool takes 1 as true, and Str gives a
        // number's text.
        Assert.Equal((426.0, 7.0, true, "426"), (Json.Num(o, "status"), Json.Num(o, "rev"), Json.Bool(o, "ok"), o.Str("status")));
        Assert.Null(Json.Num(o, "yok"));
        Assert.Equal("a b", Json.OneLine(" a\n\t b "));
    }
}
