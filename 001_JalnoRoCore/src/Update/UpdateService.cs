/*
 * UpdateService checks for, downloads and starts installer updates through three calls meant to
 * run in order: CheckAsync, then DownloadAsync, then RunInstaller with the same SHA-256.
 * CheckAsync reads a JSON manifest from an allowed HTTPS host, or from an http loopback address
 * set in an environment variable for tests. It validates the installer link and hash and works out
 * whether the update is available and whether it is mandatory. DownloadAsync stores the installer
 * under a unique name and rejects a hash mismatch. RunInstaller hashes the file again before
 * starting a silent install, either elevated or not.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Update;

public sealed record UpdateInfo(
    string CurrentVersion, string LatestVersion, string MinRequiredVersion,
    bool Available, bool Mandatory, string? Notes,
    string InstallerUrl, string Sha256, long SizeBytes);

/// <summary>v1.13: Tek kanala, tek kaynaga bağlı sürüm denetimi ve güvenli kurulum.</summary>
public static class UpdateService
{
    public const string Channel = "stable";
    // Yalnızca aşağıdaki ana makineler kabul edilir.
    public static readonly string[] AllowedHosts = {"www.updates.example", "updates.example", "cdn.updates.example"};

    public static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    public static string ManifestUrl(AppSettings s)
    {
        var relay = string.IsNullOrWhiteSpace(s.RelayUrl) ? "https://www.updates.example/jalnoro/relay.php" : s.RelayUrl;
        var slash = relay.LastIndexOf('/');
        // The relay path up to its last slash is kept, and update.php with the channel query is
        // appended. For example, a relay ending in /a/relay.php gives a link ending in
        // /a/update.php?channel=stable. A slash at index 8 or lower can only be part of the
        // scheme, so a relay with no path uses the built-in base instead.
        return (slash > 8 ? relay.AsSpan(0, slash + 1).ToString() : "https://www.updates.example/jalnoro/") + $"update.php?channel={Channel}";
    }

    public static Version ParseVersion(string v) => Version.TryParse((v ?? "").Trim(), out var ver)
        ? new Version(ver.Major, ver.Minor, Math.Max(0, ver.Build), Math.Max(0, ver.Revision))
        : new Version(0, 0, 0, 0);

    public static bool IsTrustedUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && AllowedHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);

    // Testlerde HTTPS zorunluluğu sunucuya erişimi imkansızlaştırır: JALNORO_UPDATE_MANIFEST /
    // JALNORO_RELAY_URL yalnızca http loopback (127.0.0.1, localhost, [::1]) olabilir.
    public static bool IsLoopback(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;

    /// <summary>The environment variable's value when it is an http loopback address, else null.</summary>
    public static string? LoopbackSetting(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { } v && IsLoopback(v) ? v : null;

    /// <summary>Null: güncelleme yok / çevrimdışı (sessizce atla).</summary>
    public static async Task<UpdateInfo?> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        // A loopback setting replaces the manifest link and skips the host check.
        var test = LoopbackSetting("JALNORO_UPDATE_MANIFEST");
        var url = test ?? ManifestUrl(SettingsStore.Load());
        if (test is null && !IsTrustedUrl(url)) throw new InvalidOperationException("Güncelleme adresi güvenilir değil.");
        using var http = Http.Create(TimeSpan.FromSeconds(30));
        using var resp = await http.GetAsync(url, ct);
        // Only 404 means no manifest; any other failure status throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null; // sunucuda manifest yok
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        var root = System.Text.Json.Nodes.JsonNode.Parse(json);
        // The manifest counts only when "ok" is the JSON literal true.
        if (root is null || root["ok"]?.GetValueKind() != System.Text.Json.JsonValueKind.True) return null;

        var latest = Json.Str(root, "latest_version") ?? "0";
        // When min_required_version is absent it equals latest, so any available update then also
        // counts as mandatory.
        var minReq = Json.Str(root, "min_required_version") ?? latest;
        var installer = root["installer"];
        var dlUrl = Json.Str(installer, "url") ?? "";
        var sha = (Json.Str(installer, "sha256") ?? "").ToLowerInvariant();
        // The hash must be 64 characters long. The installer link must be on an allowed host, or
        // be loopback only in test mode.
        if (!(IsTrustedUrl(dlUrl) || (test is not null && IsLoopback(dlUrl))) || sha.Length != 64) throw new InvalidOperationException("Güncelleme manifesti geçersiz.");

        var cur = ParseVersion(currentVersion);
        var available = ParseVersion(latest) > cur;
        return new UpdateInfo(
            currentVersion, latest, minReq,
            available,
            ParseVersion(minReq) > cur || (available && (bool?)root["mandatory"] == true),
            Json.Str(root, "release_notes"),
            dlUrl, sha,
            (long)(Json.Num(installer, "size_bytes") ?? 0));
    }

    /// <summary>Kurulum dosyasını indirir ve SHA-256 doğrular. Dönüş: yerel yol (doğrulanmış).</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdatesDir);
        // Earlier downloaded installers are removed first, and failures such as a file in use are
        // ignored.
        foreach (var old in Directory.GetFiles(UpdatesDir, "*.exe"))
        {
            try { File.Delete(old); } catch { }
        }
        // The random suffix keeps a new download from colliding with an old file that could not be
        // deleted.
        var dest = Path.Combine(UpdatesDir, $"jalnoRo-Setup-{info.LatestVersion}-{Guid.NewGuid():N}.exe");
        using var http = Http.Create(TimeSpan.FromMinutes(30));
        var hash = await Http.DownloadFileAsync(http, info.InstallerUrl, dest, progress, ct);
        // The hash returned by the download helper is compared case-insensitively, and a
        // mismatched file is deleted before throwing.
        if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(dest); } catch { }
            throw new InvalidOperationException("İndirilen güncelleme doğrulanamadı (SHA-256 uyuşmuyor).");
        }
        Log.Info($"Güncelleme indirildi: {info.LatestVersion} ({new FileInfo(dest).Length:N0} bayt)");
        return dest;
    }

    /// <summary>Sessiz kurulumu başlatır (indirilmiş ve doğrulanmış dosya).</summary>
    /// <param name="elevate">true: kullanıcı otururken UAC ile yükseltilmiş kurulum.
    /// false: servis üzerinden kurulum.</param>
    /// <param name="relaunch">Kurulum bitince uygulamayı aç.</param>
    public static Process? RunInstaller(string path, string expectedSha256, bool elevate, bool relaunch)
    {
        // Son bir kez daha dosya bütünlüğü denetlenir; dosya kurulum başlayana dek açık tutulur (TOCTOU koruması).
        using (var fs = File.OpenRead(path))
        {
            // The hash is taken from the same open stream that stays open while the process
            // starts.
            var actual = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Güncelleme dosyası değiştirilmiş; kurulum iptal edildi.");
            // The log file name uses local time and sits in the logs folder. Relaunch appends one
            // more switch.
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /NOCANCEL "
                + $"/LOG=\"{Path.Combine(AppPaths.LogsDir, $"update-{DateTime.Now:yyyyMMdd-HHmmss}.log")}\"" + (relaunch ? " /RELAUNCH=1" : "");
            var psi = new ProcessStartInfo(path, args)
            {
                UseShellExecute = elevate,                 // runas verb'i için ShellExecute zorunlu
                WorkingDirectory = UpdatesDir
            };
            // The runas verb asks for elevation. Without it, the installer runs directly with the
            // current process's rights.
            if (elevate) psi.Verb = "runas";
            Log.Info("Güncelleme kurulumu başlatılıyor (" + (elevate ? "kullanıcı/UAC" : "servis") + "): " + Path.GetFileName(path));
            // Process.Start can return null when no new process is started.
            return Process.Start(psi);
        }
    }
}
