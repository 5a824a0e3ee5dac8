namespace JalnoRo.Core.Setup;

/// <summary>
/// Environment changes for every CLI run (null removes a variable). Everything else, such as
/// ANTHROPIC_BASE_URL, comes from this process's environment unchanged.
/// </summary>
public static class ClaudeEnvironment
{
    public static IDictionary<string, string?> Build(AppSettings s)
    {
        var env = new Dictionary<string, string?>
        {
            // The app installs and updates the engine itself and sends nothing else out.
            ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1",
            ["DISABLE_AUTOUPDATER"] = "1",
            // Sessions live in the shared data folder, so the app and the service resume each other's.
            ["CLAUDE_CONFIG_DIR"] = Path.Combine(AppPaths.DataDir, "claude"),
        };
        // The subscription's managed key (device config "anthropic_key") wins over any key in the environment.
        if (SecretProtector.Unprotect(s.ManagedApiKeyProtected) is { Length: > 0 } key) env["ANTHROPIC_API_KEY"] = key;
        return env;
    }
}
