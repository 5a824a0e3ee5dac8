/*
 * Exercises setup checks, workspace preparation, the engine's version probe and legacy-name
 * migration, Git Bash lookup, the Python runtime environment and the pseudo console on a
 * non-Windows host. Each async test runs inside InOwnDataDir, so folders derived from AppPaths
 * start empty and the run-wide folder comes back afterwards. Executables are shell scripts written
 * by Script, so the suite relies on /bin/sh and Unix file modes. Tests that change PATH or
 * CLAUDE_CODE_GIT_BASH_PATH restore them in finally blocks because the process environment is
 * shared by every test.
 */
using JalnoRo.Core;
using JalnoRo.Core.Setup;
using Xunit;

namespace JalnoRo.Tests;

public class SetupTests
{
    /// <summary>Runs <paramref name="body"/> with a data folder of its own (the engine and work folders live there).</summary>
    static async Task InOwnDataDir(Func<Task> body)
    {
        // The GUID in "N" form keeps each call's folder distinct, and the finally restores the
        // run-wide folder even when the body throws.
        Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", Path.Combine(TestEnv.DataDir, "setup-" + Guid.NewGuid().ToString("N")));
        try { await body(); }
        finally { Environment.SetEnvironmentVariable("JALNORO_DATA_DIR", TestEnv.DataDir); }
    }

    /// <summary>
    /// Writes an executable shell script; the shebang plus owner read/write/execute mode lets it be
    /// started like a binary, and SetUnixFileMode throws on Windows.
    /// </summary>
    static void Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public Task System_checks_and_the_workspace() => InOwnDataDir(() =>
    {
        // On this host the OS check must fail with exactly this message, while the memory and disk
        // checks still report figures and the disk "pct" stays within 0 to 100.
        Assert.Equal(new CheckResult(CheckState.Failed, "Yalnızca Windows desteklenir."), SystemRequirements.CheckOperatingSystem());
        Assert.Contains("GB RAM", SystemRequirements.CheckMemory().Message);
        var disk = SystemRequirements.DiskSnapshot()!;
        Assert.InRange((double)disk["pct"]!, 0, 100);
        Assert.Contains("GB boş alan", SystemRequirements.CheckDisk().Message);
        // Platform keeps a win32- prefix whatever the host is.
        Assert.StartsWith("win32-", SystemRequirements.Platform);

        // Prepare reports Ok with the work folder as its message and writes CLAUDE.md with the
        // expected heading.
        Assert.Equal(new CheckResult(CheckState.Ok, AppPaths.WorkDir), Workspace.Prepare());
        var claudeMd = Path.Combine(AppPaths.WorkDir, "CLAUDE.md");
        Assert.StartsWith("# jalnoRo çalışma alanı", File.ReadAllText(claudeMd));
        // Preparing again after overwriting CLAUDE.md must leave the user's text as it is.
        File.WriteAllText(claudeMd, "kendi notum");
        Workspace.Prepare();
        Assert.Equal("kendi notum", File.ReadAllText(claudeMd));
        Assert.Equal(AppPaths.WorkDir, SettingsStore.Load().WorkDir);
        Assert.Null(WebView2Installer.GetInstalledVersion());   // registry: Windows only
        return Task.CompletedTask;
    });

    [Fact]
    public Task Engine_version_and_legacy_name_migration() => InOwnDataDir(async () =>
    {
        // In an empty data folder no engine exists, so the version probe yields null instead of
        // throwing.
        Assert.False(ClaudeCliInstaller.IsInstalled);
        Assert.Null(await ClaudeCliInstaller.GetInstalledVersionAsync());
        // The engine here is a script that answers --version like the CLI.
        Script(AppPaths.LegacyCliExe, "echo \"2.1.3 (Claude Code) $CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC\"");
        // After migration the legacy file is gone and IsInstalled is true, so the engine now sits
        // under its current name.
        ClaudeCliInstaller.MigrateLegacy();
        Assert.False(File.Exists(AppPaths.LegacyCliExe));
        Assert.True(ClaudeCliInstaller.IsInstalled);
        Assert.Equal("2.1.3", await ClaudeCliInstaller.GetInstalledVersionAsync());
        // A legacy file that reappears is removed without replacing the installed engine, which
        // still answers 2.1.3.
        File.WriteAllText(AppPaths.LegacyCliExe, "eski");
        ClaudeCliInstaller.MigrateLegacy();
        Assert.False(File.Exists(AppPaths.LegacyCliExe));
        Assert.Equal("2.1.3", await ClaudeCliInstaller.GetInstalledVersionAsync());
    });

    [Fact]
    public Task Git_bash_is_found_from_the_setting_or_from_git_on_path() => InOwnDataDir(() =>
    {
        // A Git layout with cmd/git.exe and bin/bash.exe; empty files are enough for the lookup.
        var git = Path.Combine(AppPaths.DataDir, "Git");
        var bash = Path.Combine(git, "bin", "bash.exe");
        Directory.CreateDirectory(Path.Combine(git, "cmd"));
        Directory.CreateDirectory(Path.GetDirectoryName(bash)!);
        File.WriteAllText(Path.Combine(git, "cmd", "git.exe"), "");
        File.WriteAllText(bash, "");
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH", null);
            // Entries are split by ';' as on Windows: the first does not exist and the Git cmd
            // entry ends in a slash, yet bash under the sibling bin folder is still found.
            Environment.SetEnvironmentVariable("PATH", "/yok;" + Path.Combine(git, "cmd") + "/");
            Assert.Equal(bash, GitInstaller.FindBash());
            Environment.SetEnvironmentVariable("PATH", "/yok");
            Assert.Null(GitInstaller.FindBash());
            // The variable alone finds bash even when PATH holds nothing useful.
            Environment.SetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH", bash);
            Assert.Equal(bash, GitInstaller.FindBash());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH", null);
        }
        return Task.CompletedTask;
    });

    [Fact]
    public Task Python_runtime_environment_and_ready_marker() => InOwnDataDir(async () =>
    {
        // PYTHONHOME is preset to show what ApplyTo changes once a runtime exists.
        var env = new Dictionary<string, string?> { ["PATH"] = "/bin", ["PYTHONHOME"] = "/x" };
        PythonRuntime.ApplyTo(env);
        Assert.Equal("/x", env["PYTHONHOME"]);   // no runtime yet: untouched
        // A python.exe in the scripts folder is what ApplyTo treats as a present runtime.
        File.WriteAllText(Directory.CreateDirectory(PythonRuntime.ScriptsDir).FullName + "/python.exe", "");
        PythonRuntime.ApplyTo(env);
        // The scripts folder is prepended to PATH with ';', PYTHONHOME is set to null, MPLBACKEND
        // becomes Agg and VIRTUAL_ENV names the venv folder.
        Assert.Equal((PythonRuntime.ScriptsDir + ";/bin", null, "Agg", PythonRuntime.VenvDir), (env["PATH"], env["PYTHONHOME"], env["MPLBACKEND"], env["VIRTUAL_ENV"]));
        Assert.False(PythonRuntime.IsReady);
        // The marker's expected content is the version, a '|', then the package names joined by
        // commas; only then is the runtime ready.
        File.WriteAllText(Path.Combine(PythonRuntime.VenvDir, ".jalnoro-ready"), PythonRuntime.Version + "|" + string.Join(",", PythonRuntime.Packages));
        Assert.True(PythonRuntime.IsReady);
        // When ready, EnsureAsync must not call its install callback, which throws to fail the
        // test if it does.
        await PythonRuntime.EnsureAsync(_ => throw new InvalidOperationException("kurulmamalı"), CancellationToken.None);
    });

    [Fact]
    public void Pseudo_console_text_is_stripped_and_the_console_needs_windows()
    {
        // Colour codes, OSC titles and links ended by BEL or ESC \ and the cursor-hide code are
        // dropped; the text, CR LF and '>' stay, leaving two spaces where the title sat.
        Assert.Equal("red  ok\r\n>", ConPty.Strip("\e[31mred\e[0m \e]0;başlık\a ok\e[?25l\r\n\e]8;;x\e\\>"));
        // Off Windows the native console library cannot load, so the constructor throws
        // DllNotFoundException.
        Assert.Throws<DllNotFoundException>(() => new ConPty("cmd /c echo hi", TestEnv.DataDir, null));
    }
}
