using System.Text;

namespace JalnoRo.Core.Onboard;

/// <summary>
/// Script-transport sideband: a generated script's code is spilled under the integration dir.
/// Paths are derived from the integration id alone and every operation is best-effort — a missing
/// file is a missing measurement, never an error.
/// </summary>
public static class VerificationCode
{
    /// <summary>Spills older than this are removed by Sweep.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(15);
    public const string FileName = "code.txt";

    public static string PathFor(long id)
        => Path.Combine(IntegrationStore.Dir(id), "scripts", FileName);

    /// <summary>Atomic spill: temp file + move-over. Returns the written path, or null on failure —
    /// a missing sideband is a missing measurement everywhere downstream, never an error.</summary>
    public static string? Write(long id, string code) => WriteTo(PathFor(id), code);

    internal static string? WriteTo(string path, string code)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a sibling .tmp then moving over the target means readers see either the
            // old file or the complete new one, never a partial write.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, code, new UTF8Encoding(false));
            // Overwrite is required because an earlier spill for the same id may still be present.
            File.Move(tmp, path, true);
            return path;
        }
        catch { return null; }
    }

    public static void Clear(long id)
    {
        try { File.Delete(PathFor(id)); } catch { }
    }

    public static void Sweep() => SweepIn(AppPaths.IntegrationsDir, DateTime.UtcNow);

    /// <summary>Bounded-lifetime sweep: deletes every integration's spill whose last write is older
    /// than MaxAge, so spills do not accumulate.</summary>
    internal static void SweepIn(string root, DateTime nowUtc)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var spill = Path.Combine(dir, "scripts", FileName);
                // Each spill is handled in its own try so one locked or vanished file does not
                // stop the sweep of the rest.
                try { if (File.Exists(spill) && nowUtc - File.GetLastWriteTimeUtc(spill) > MaxAge) File.Delete(spill); }
                catch { }
            }
        }
        catch { }
    }
}
