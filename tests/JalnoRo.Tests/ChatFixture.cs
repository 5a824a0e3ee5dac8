using JalnoRo.Core;
using JalnoRo.Core.Account;

namespace JalnoRo.Tests;

/// <summary>
/// What a chat turn needs here: the real Claude Code CLI linked where AppPaths.CliExe points
/// (scripts/install.sh puts it in /opt/jalnoro/claude-code), the model stand-in (in-process) behind
/// ANTHROPIC_BASE_URL, and this data folder signed in to a paid account on the relay stand-in.
/// </summary>
public static class ChatFixture
{
    static readonly Lazy<string> ModelUrl = new(() => JalnoRo.ModelStub.ModelStub.StartAsync().GetAwaiter().GetResult().Url);

    public static async Task ReadyAsync()
    {
        var bin = Environment.GetEnvironmentVariable("JALNORO_ENGINE_BIN") ?? "/opt/jalnoro/claude-code/claude";
        if (!File.Exists(bin)) throw new InvalidOperationException($"Claude Code CLI bulunamadı ({bin}): önce scripts/install.sh çalıştırın.");
        Directory.CreateDirectory(AppPaths.CliDir);
        if (new FileInfo(AppPaths.CliExe).LinkTarget != bin) { File.Delete(AppPaths.CliExe); File.CreateSymbolicLink(AppPaths.CliExe, bin); }
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", ModelUrl.Value);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "stand-in");
        var s = SettingsStore.Load();
        if (s.AuthMode == "jalnoro" && s.IsSignedIn && s.ConfigActive) return;
        await SignInAsync(paid: true);
    }

    /// <summary>Signs this data folder in to a fresh account, paid through the stand-in's test route or not.</summary>
    public static async Task SignInAsync(bool paid)
    {
        RelayStubHost.Start();
        var email = RelayStubHost.AddAccount("Sohbet Testi");
        if (paid) RelayStubHost.Pay(email);
        var r = await JalnoRoAccount.LoginAsync(email, RelayStubHost.Password, null, "sohbet-test", "1.0.0");
        if (!r.Ok) throw new InvalidOperationException("Giriş olmadı: " + r.Error);
    }
}
