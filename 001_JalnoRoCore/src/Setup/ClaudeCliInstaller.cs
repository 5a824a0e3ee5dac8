/*
 * Fetches a version string for a release channel, downloads that version's Windows executable,
 * checks it against the SHA-256 checksum in the version's manifest, brands it and installs it
 * under a fixed name in the CLI directory, then records the version in settings. A separate
 * migration path moves an engine file from its legacy location to the same fixed name. It is
 * guarded by a named system mutex and a process-local lock, and rebrands only when the icon stamp
 * has changed. The installed version is read back by running the executable with --version.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalnoRo.Core.Setup;

/// <summary>
/// Claude Code'un (claude.exe) indirilmesi ve doğrulanması. Sürüm kanalından alınan
/// manifest'teki SHA-256 değeriyle indirilen dosya doğrulanır.
/// </summary>
public static class ClaudeCliInstaller
{
    public const string BaseUrl = "https://downloads.claude.ai/claude-code-releases";
    /// <summary>
    /// Accepts three dot-separated numbers with an optional suffix, e.g. "1.2.3" or "1.2.3-beta.1";
    /// the channel response must match before it is built into download URLs.
    /// </summary>
    static readonly Regex VersionRx = new(@"^\d+\.\d+\.\d+([-.+][\w.]+)?$", RegexOptions.Compiled);

    public static bool IsInstalled => File.Exists(AppPaths.CliExe);

    public static async Task<string> GetChannelVersionAsync(string channel, CancellationToken ct)
    {
        // Any channel other than "latest" falls back to "stable", so "beta" or null both query the
        // stable channel.
        channel = channel == "latest" ? "latest" : "stable";
        using var http = Http.Create(TimeSpan.FromSeconds(20));
        var v = (await http.GetStringAsync($"{BaseUrl}/{channel}", ct)).Trim();
        // A response that is not a bare version, such as an HTML page, is rejected here instead of
        // producing broken URLs later.
        if (!VersionRx.IsMatch(v))
            throw new InvalidOperationException("Sürüm bilgisi alınamadı (beklenmeyen yanıt). Bölge desteklenmiyor olabilir.");
        return v;
    }

    public static async Task<string?> GetInstalledVersionAsync(CancellationToken ct = default)
    {
        // Returns null without starting a process when the file is missing; any failure while
        // running it also yields null, logged as a warning.
        if (!IsInstalled) return null;
        try
        {
            var env = ClaudeEnvironment.Build(SettingsStore.Load());
            var r = await ProcessRunner.RunAsync(AppPaths.CliExe, ["--version"], env, AppPaths.DataDir, TimeSpan.FromSeconds(30), ct);
            // Takes the first x.y.z in stdout, so "2.0.14 (build)" gives "2.0.14"; output with no
            // such triple gives null.
            var m = Regex.Match(r.StdOut, @"(\d+\.\d+\.\d+)");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch (Exception ex)
        {
            Log.Warn("claude --version çalışmadı: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Eski ad altındaki motor dosyasını markalanmış bir kopya üzerinden yeni ada taşır.
    /// Yeni dosya zaten varsa eski dosyalar silinir ve gerekirse simge yenilenir.
    /// Süreçler arası bir mutex ile korunur; hata olursa taşıma ertelenir.
    /// </summary>
    public static void MigrateLegacy()
    {
        try
        {
            // The named mutex serializes migration across processes; if it is not acquired within
            // 30 seconds the call returns without doing anything.
            using var cross = new Mutex(false, @"Global\jalnoRo-engine-migrate");
            if (!cross.WaitOne(TimeSpan.FromSeconds(30))) return;
            try
            {
                lock (MigrateLock)
                {
                    var legacy = AppPaths.LegacyCliExe;
                    var current = Path.Combine(AppPaths.CliDir, "jalnoRo.Engine.exe");

                    // When the new file already exists, only the legacy cleanup and a
                    // stamp-checked rebrand are done.
                    if (File.Exists(current))
                    {
                        RemoveLegacy();
                        Rebrand(current);
                        return;
                    }

                    if (!File.Exists(legacy)) return;

                    // The legacy file is copied, not moved, so it stays in place until the branded
                    // copy has replaced the target. If branding or the move throws, the legacy
                    // file is left untouched and the outer catch defers the migration.
                    var stage = current + ".migrate";
                    File.Copy(legacy, stage, true);
                    EngineBranding.Apply(stage);
                    File.Move(stage, current, true);
                    Log.Info("Yapay zeka motoru yeni dosya adına taşındı.");
                    RemoveLegacy();
                }
            }
            finally
            {
                // Released on every exit from the critical section, including the early returns
                // and exceptions.
                cross.ReleaseMutex();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Motor taşıma ertelendi: " + ex.Message);
        }
    }

    /// <summary>
    /// Marka simgesi değiştiyse motor dosyasına yeniden basılır; basılamazsa damga
    /// yazılmaz ve bir sonraki çağrıda yeniden denenir.
    /// </summary>
    static void Rebrand(string target)
    {
        var stamp = Path.Combine(AppPaths.CliDir, ".brand");
        var icon = EngineBranding.IconStamp();
        // An empty stamp gives nothing to compare or store, so no branding is attempted.
        if (icon.Length == 0) return;
        try
        {
            // A matching stamp skips the rewrite; a read failure is ignored and treated as a
            // mismatch.
            if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == icon) return;
        }
        catch { }
        // The stamp is written only when Apply reports success; if writing the stamp fails, the
        // next call brands again.
        if (EngineBranding.Apply(target))
        {
            try { File.WriteAllText(stamp, icon); } catch { }
            Log.Info("Yapay zeka motoru yeni marka simgesiyle güncellendi.");
        }
    }

    static void RemoveLegacy()
    {
        // Each deletion failure is ignored, so the other file is still tried.
        foreach (var f in new[] { AppPaths.LegacyCliExe, AppPaths.LegacyCliExe + ".old" })
        {
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }
    }

    static readonly object MigrateLock = new();

    /// <returns>Kurulan sürüm.</returns>
    public static async Task<string> InstallAsync(string channel, IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        AppPaths.EnsureDataDirs();
        var version = await GetChannelVersionAsync(channel, ct);
        var platform = SystemRequirements.Platform;

        log?.Report($"Yapay zeka motoru {version} indiriliyor…");
        using var http = Http.Create(TimeSpan.FromMinutes(30));
        var manifest = JsonNode.Parse(await http.GetStringAsync($"{BaseUrl}/{version}/manifest.json", ct));
        // The checksum for the current platform is lowercased; a null manifest or a missing
        // platform key ends in the exception below.
        var expected = manifest?["platforms"]?[platform]?["checksum"]?.GetValue<string>()?.ToLowerInvariant();
        if (string.IsNullOrEmpty(expected))
            throw new InvalidOperationException($"Manifest içinde {platform} platformu bulunamadı.");

        var tmp = Path.Combine(AppPaths.CliDir, $"claude-{version}.download");
        var actual = await Http.DownloadFileAsync(http, $"{BaseUrl}/{version}/{platform}/claude.exe", tmp, progress, ct);
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(tmp); } catch { }
            throw new InvalidOperationException("SHA-256 doğrulaması başarısız; indirilen dosya silindi.");
        }
        log?.Report("SHA-256 doğrulandı.");
        // Branding runs only after the checksum check, so the check sees the downloaded bytes
        // unmodified.
        var branded = EngineBranding.Apply(tmp);

        // Çalışan dosyayı doğrudan ezemeyiz (Windows kilidi): eskisi bir kez taşınır.
        var target = Path.Combine(AppPaths.CliDir, "jalnoRo.Engine.exe");
        if (File.Exists(target))
        {
            // Any earlier .old backup is cleared so the rename can succeed; if moving the current
            // file still fails, it is logged and the overwrite below is attempted anyway.
            var bak = target + ".old";
            try { if (File.Exists(bak)) File.Delete(bak); } catch { }
            try { File.Move(target, bak); } catch (Exception ex) { Log.Warn("Eski motor dosyası taşınamadı: " + ex.Message); }
        }
        File.Move(tmp, target, true);
        // As in Rebrand, the stamp is written only when branding succeeded, so a failure is retried.
        if (branded) try { File.WriteAllText(Path.Combine(AppPaths.CliDir, ".brand"), EngineBranding.IconStamp()); } catch { }
        RemoveLegacy();
        // Clears leftover *.download files, including those from other versions; the current temp
        // file has already been moved away.
        foreach (var t in Directory.GetFiles(AppPaths.CliDir, "*.download"))
            try { File.Delete(t); } catch { }

        // The version is stored only after the new file is in place.
        SettingsStore.Update(s => s.CliVersion = version);
        log?.Report($"Yapay zeka motoru {version} kuruldu.");
        return version;
    }
}
