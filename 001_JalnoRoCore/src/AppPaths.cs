/*
 * Derives every folder from two roots: DataDir (environment override or an app-data folder) and
 * InstallDir (the running binary's folder). Each path is recomputed on every access, so nothing is
 * cached. EnsureDataDirs and EnsureWorkDirs create the folders before use. SafeFileName and
 * UniquePath turn a supplied name into a non-colliding path inside a folder.
 */
namespace JalnoRo.Core;

/// <summary>
/// Every folder the app uses. The data root is shared by the service and the apps
/// (%ProgramData%\jalnoRo on Windows); JALNORO_DATA_DIR points it elsewhere.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// An empty variable counts as unset, and a relative value is resolved against the current
    /// directory. Windows uses the machine-wide app data folder; other systems use the per-user
    /// local one.
    /// </summary>
    public static string DataDir => Environment.GetEnvironmentVariable("JALNORO_DATA_DIR") is { Length: > 0 } d
        ? Path.GetFullPath(d)
        : Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData), "jalnoRo");

    /// <summary>
    /// Trims the trailing separator so that combined paths and comparisons see a single form.
    /// </summary>
    public static string InstallDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    public static string UiDir => Path.Combine(InstallDir, "ui");
    public static string LogsDir => Path.Combine(DataDir, "logs");
    public static string CliDir => Path.Combine(DataDir, "engine");
    public static string CliExe => Path.Combine(CliDir, "jalnoRo.Engine.exe");
    public static string LegacyCliExe => Path.Combine(CliDir, "claude.exe");
    public static string ConversationsDir => Path.Combine(DataDir, "conversations");
    public static string IntegrationsDir => Path.Combine(DataDir, "integrations");
    public static string OnboardQueueFile => Path.Combine(DataDir, "onboard-queue.json");
    public static string StagingDir => Path.Combine(DataDir, "staging");
    public static string WorkDir => Path.Combine(DataDir, "work");
    public static string OutboxRoot => Path.Combine(WorkDir, "outbox");
    public static string OutboxDir(string conversationId) => Path.Combine(OutboxRoot, conversationId);
    public static string UploadsDir(string conversationId) => Path.Combine(WorkDir, "uploads", conversationId);

    public static void EnsureDataDirs()
    {
        // Creates only the data folders. WorkDir and its children come from EnsureWorkDirs.
        foreach (var d in new[] { DataDir, LogsDir, CliDir, ConversationsDir, IntegrationsDir, StagingDir })
            Directory.CreateDirectory(d);
    }

    public static void EnsureWorkDirs()
    {
        // Calling EnsureWorkDirs alone is enough, because it also creates every data folder first.
        EnsureDataDirs();
        foreach (var d in new[] { WorkDir, OutboxRoot, Path.Combine(WorkDir, "uploads") })
            Directory.CreateDirectory(d);
    }

    /// <summary>A file name with the characters no file system accepts replaced.</summary>
    public static string SafeFileName(string name)
    {
        // The Windows-reserved characters are added explicitly, since GetInvalidFileNameChars
        // lists only a few characters on other platforms.
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        // Backslashes become slashes before GetFileName, so only the last segment survives on
        // every platform. For example, "..\x/a:b.txt" gives "a_b.txt". Spaces and dots are trimmed
        // from both ends, so ".." becomes empty.
        var safe = new string(Path.GetFileName(name.Replace('\\', '/')).Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        // A name that cleans to nothing falls back to a fixed default.
        return safe.Length == 0 ? "dosya" : safe;
    }

    /// <summary>A path in <paramref name="dir"/> that does not exist yet: "a.txt", "a (2).txt", …</summary>
    public static string UniquePath(string dir, string fileName)
    {
        // Creates the folder first, so the existence checks below run against a real directory.
        Directory.CreateDirectory(dir);
        var name = SafeFileName(fileName);
        var path = Path.Combine(dir, name);
        // Counting starts at 2 and also skips names taken by folders. With a.txt and "a (2).txt"
        // present, it returns "a (3).txt".
        for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }
}
