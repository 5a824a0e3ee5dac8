/*
 * Runs setup-time environment checks and preparation steps, and most of them report a CheckResult
 * that pairs a state with a Turkish message for the user. SystemRequirements checks the Windows
 * version and architecture, memory, free disk space and network reachability, and gives a usage
 * snapshot of the fullest relevant drive. WebView2Installer finds an installed WebView2 runtime
 * through EdgeUpdate registry client keys, or downloads the bootstrapper and runs it silently.
 * Workspace creates the work folders, proves they can be written, seeds a CLAUDE.md and saves the
 * work folder in settings. The check methods turn most errors into Warning or Failed results, but
 * the network check lets user cancellation propagate.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace JalnoRo.Core.Setup;

public static class SystemRequirements
{
    public const int MinWindowsBuild = 17763; // Windows 10 1809
    /// <summary>
    /// CheckMemory accepts 95% of this, 4080218931 bytes, so a machine reporting about 3.9 GB still
    /// passes.
    /// </summary>
    public const long MinRamBytes = 4294967296L;
    /// <summary>
    /// CheckDisk returns Failed, not Warning, when the data drive has less than this free.
    /// </summary>
    public const long MinFreeDiskBytes = 1073741824L;

    /// <summary>
    /// Only Arm64 maps to the arm64 name; every other architecture falls through to win32-x64.
    /// </summary>
    public static string Platform => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win32-arm64" : "win32-x64";

    public static string OsDescription => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";

    public static CheckResult CheckOperatingSystem()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new CheckResult(CheckState.Failed, "Yalnızca Windows desteklenir.");
        }

        if (!Environment.Is64BitOperatingSystem)
        {
            return new CheckResult(CheckState.Failed, "jalnoRo 32-bit Windows'u desteklemez. 64-bit Windows gerekir.");
        }

        Version build = Environment.OSVersion.Version;
        // A major version above 10 passes whatever its build; for example 10.0.17134 fails because
        // 17134 is below 17763.
        if (build.Major < 10 || (build.Major == 10 && build.Build < MinWindowsBuild))
        {
            return new CheckResult(CheckState.Failed, $"Windows {build} tespit edildi. En az Windows 10 sürüm 1809 (build {MinWindowsBuild}) gerekir.");
        }

        // ProductName is often forced to "Windows 10" on 11 builds, and caption strings may be device-language dependent.
        Architecture arch = RuntimeInformation.OSArchitecture;
        switch (arch)
        {
            case Architecture.X64:
            case Architecture.Arm64:
                // The label comes from the build number alone, so 10.0.22631 is reported as
                // "Windows 11 build 22631".
                string marketing = build.Build >= 22000 ? "Windows 11" : "Windows 10";
                return new CheckResult(CheckState.Ok, $"{marketing} build {build.Build}, {arch} — uyumlu ({Platform})");
            default:
                return new CheckResult(CheckState.Failed, $"Desteklenmeyen işlemci mimarisi: {arch}");
        }
    }

    public static CheckResult CheckMemory()
    {
        try
        {
            long bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            double gb = bytes / 1024d / 1024d / 1024d;
            // Low memory is only a Warning, so it never blocks setup the way an OS or disk failure
            // does.
            return bytes >= MinRamBytes * 0.95 ? new CheckResult(CheckState.Ok, $"{gb:0.#} GB RAM")
                                               : new CheckResult(CheckState.Warning, $"{gb:0.#} GB RAM — en az 4 GB önerilir.");
        }
        catch (Exception ex)
        {
            return new CheckResult(CheckState.Warning, "RAM bilgisi okunamadı: " + ex.Message);
        }
    }

    /// <summary>Usage snapshot of the fullest drive among the Windows, work and data folders, or null.</summary>
    public static JsonObject? DiskSnapshot()
    {
        // worst stays null when no candidate drive is ready or readable, so callers must handle a
        // null snapshot.
        JsonObject? worst = null;      // most-used drive
        double worstPct = -1;
        // Roots are deduplicated case-insensitively, so a drive shared by the Windows, work and
        // data folders is measured once.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), AppPaths.WorkDir, AppPaths.DataDir }
                     .Where(p => !string.IsNullOrEmpty(p))
                     .Select(p => Path.GetPathRoot(p)!)
                     .Where(r => !string.IsNullOrEmpty(r))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // DriveInfo.TotalSize also THROWS for a ready drive whose filesystem info is unavailable (e.g. an empty A: floppy
            // or an unformatted volume) - not only IsReady.
            try
            {
                var d = new DriveInfo(root);
                if (!d.IsReady || d.TotalSize <= 0) { continue; }
                // Example: 500 GB total with 100 GB free gives (400 * 100 / 500) = 80.0 percent.
                double pct = Math.Round((d.TotalSize - d.AvailableFreeSpace) * 100.0 / d.TotalSize, 1);
                // The comparison is strict, so on a tie the drive met first, starting with the
                // Windows folder's drive, is kept.
                if (pct <= worstPct) { continue; }
                worstPct = pct;
                // Sizes are in GiB rounded to one decimal, and the trailing separator is trimmed
                // so "C:\" is reported as "C:".
                worst = new JsonObject
                {
                    ["drive"]      = root.TrimEnd('\\', '/'),
                    ["total_gb"]   = Math.Round(d.TotalSize / 1073741824.0, 1),
                    ["free_gb"]    = Math.Round(d.AvailableFreeSpace / 1073741824.0, 1),
                    ["pct"]        = pct
                };
            }
            catch { }
        }
        return worst;
    }

    public static CheckResult CheckDisk()
    {
        try
        {
            // Only the data folder's drive is checked here, unlike DiskSnapshot, which looks at
            // three folders.
            string root = Path.GetPathRoot(AppPaths.DataDir)!;
            var drive = new DriveInfo(root);
            double free = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
            return drive.AvailableFreeSpace >= MinFreeDiskBytes
                ? new CheckResult(CheckState.Ok, $"{root} üzerinde {free:0.#} GB boş alan")
                : new CheckResult(CheckState.Failed, $"{root} üzerinde yalnızca {free:0.##} GB boş alan var — en az 1 GB gerekir.");
        }
        catch (Exception ex)
        {
            return new CheckResult(CheckState.Warning, "Disk bilgisi okunamadı: " + ex.Message);
        }
    }

    public static async Task<CheckResult> CheckNetworkAsync(string channel, CancellationToken ct)
    {
        // Auth-independent probes only: the download host, then api.anthropic.com.
        try
        {
            // The download host is probed first; if this throws, the outer handler reports Failed
            // and the API is never tried.
            string version = await ClaudeCliInstaller.GetChannelVersionAsync(channel, ct);
            using var http = Http.Create(TimeSpan.FromSeconds(15));
            try
            {
                using HttpResponseMessage api = await http.GetAsync("https://api.anthropic.com/v1/models", ct);
                return new CheckResult(CheckState.Ok, "Yapay zeka sunucularına erişilebiliyor (motor " + version + ")");
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // The download host already answered, so an API timeout or HTTP error without user
                // cancellation is only a Warning.
                return new CheckResult(CheckState.Warning, "İndirme sunucusu erişilebilir (CLI " + version + ") ancak api.anthropic.com yanıt vermedi: " + ex.Message);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // User cancellation propagates to the caller instead of becoming a Failed result.
            throw;
        }
        catch (Exception ex)
        {
            return new CheckResult(CheckState.Failed, "Yapay zeka sunucularına erişilemedi. İnternet bağlantısını, proxy/güvenlik duvarını kontrol edin. Ayrıntı: " + ex.Message);
        }
    }
}

public static class WebView2Installer
{
    /// <summary>
    /// Machine-wide client key under the 32-bit registry view; the per-user key below has no
    /// WOW6432Node segment.
    /// </summary>
    private const string ClientKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private const string ClientKeyUser = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    // Evergreen online bootstrapper.
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static string? GetInstalledVersion()
    {
        // Tries the machine 32-bit view, then the current user, then the machine key without
        // WOW6432Node; the first valid hit wins.
        foreach ((RegistryKey hive, string key) in new[] { (Registry.LocalMachine, ClientKey), (Registry.CurrentUser, ClientKeyUser), (Registry.LocalMachine, ClientKey.Replace(@"WOW6432Node\", "")) })
        {
            try
            {
                using RegistryKey? k = hive.OpenSubKey(key);
                if (k?.GetValue("pv") is not string pv || pv.Length == 0 || pv == "0.0.0.0") { continue; }
                // The CLIENT key can outlive the runtime it points at (uninstall leftover, half-removed).
                if (k.GetValue("location") is string loc && loc.Length > 0 &&
                    !File.Exists(Path.Combine(loc, pv, "msedgewebview2.exe"))) { continue; }
                return pv;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Downloads and silently installs the WebView2 Evergreen Runtime.</summary>
    public static async Task InstallAsync(IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        using var http = Http.Create(TimeSpan.FromMinutes(10));
        // A random eight-hex-digit suffix keeps concurrent or leftover downloads from sharing a
        // temp file name.
        string file = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup-" + Guid.NewGuid().ToString("N")[..8] + ".exe");
        try
        {
            log?.Report("WebView2 Runtime indiriliyor…");
            await Http.DownloadFileAsync(http, BootstrapperUrl, file, progress, ct);
            log?.Report("WebView2 Runtime sessiz kuruluyor…");
            var result = await ProcessRunner.RunAsync(file, new[] { "/silent", "/install" }, cwd: null, env: null,
                timeout: TimeSpan.FromMinutes(10), ct: ct);
            // A nonzero exit code is tolerated when the runtime can be detected afterwards.
            if (result.ExitCode != 0 && GetInstalledVersion() == null)
            {
                throw new InvalidOperationException($"WebView2 kurulumu başarısız (çıkış kodu {result.ExitCode}).");
            }
        }
        finally
        {
            // The temporary bootstrapper is removed whatever the outcome, and a failed delete is
            // ignored.
            try { File.Delete(file); } catch { }
        }
    }
}

public static class Workspace
{
    /// <summary>Prepares the Claude CLI working directory (also used as the remote-bridge root).</summary>
    public static CheckResult Prepare()
    {
        try
        {
            // The folders must exist before the write probe below can create its test file.
            AppPaths.EnsureWorkDirs();
            // Real write probe: parent ACLs can differ from the folder's own permissions.
            string probe = Path.Combine(AppPaths.WorkDir, ".write-test");
            // Writing and deleting a real file turns missing permissions into the
            // UnauthorizedAccessException handled below.
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            string claudeMd = Path.Combine(AppPaths.WorkDir, "CLAUDE.md");
            // An existing CLAUDE.md is left untouched, so a user's edits to it survive a re-run.
            if (!File.Exists(claudeMd))
            {
                File.WriteAllText(claudeMd, """
# jalnoRo çalışma alanı

Bu klasör PeltaLor jalnoRo uygulamasının Claude CLI çalışma klasörüdür.
Hem masaüstü sohbet arayüzü hem de uzak bağlantı servisi Claude'u bu klasörde çalıştırır.

- `uploads/<sohbet-id>/` : kullanıcının sohbete eklediği dosyalar
- `outbox/<sohbet-id>/`  : kullanıcıya iletilecek çıktı dosyaları (tur sonunda ek olarak gönderilir)

Bu dosyayı kalıcı talimatlar/hafıza için düzenleyebilirsiniz.
""");
            }
            // Settings are updated only after every write above has succeeded.
            SettingsStore.Update(s => s.WorkDir = AppPaths.WorkDir);
            return new CheckResult(CheckState.Ok, AppPaths.WorkDir);
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial gets a reinstall hint; any other error reports the exception message
            // as is.
            return new CheckResult(CheckState.Failed, AppPaths.WorkDir + " klasörüne yazılamıyor. Uygulamayı kurulum paketiyle yeniden kurun (kurulum klasöre yazma izni verir).");
        }
        catch (Exception ex)
        {
            return new CheckResult(CheckState.Failed, ex.Message);
        }
    }
}
