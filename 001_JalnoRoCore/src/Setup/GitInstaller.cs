/*
 * Finds a Git Bash executable on Windows and, when asked, downloads and silently installs Git for
 * Windows from the latest GitHub release. FindBash builds an ordered candidate list and returns
 * the first one that exists on disk, so the order of the additions is the priority. InstallAsync
 * picks an installer from the release metadata, checks its SHA-256 when the release supplies one,
 * runs it, and then calls FindBash to locate the new bash.exe.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalnoRo.Core.Setup;

/// <summary>Windows: agensin ihtiyacı olan Git Bash'ı (bash.exe) bulur / sessiz kurar.
/// Arama öncelik sırası: CLAUDE_CODE_GIT_BASH_PATH → HKLM/HKCU registry →
/// Git'in PATH'teki git.exe'sinden türetim → olağan kurulum yolları.</summary>
public static class GitInstaller
{
    /// <summary>Git Bash'ı otomatik keşfet. Bulunamazsa null.</summary>
    public static string? FindBash()
    {
        // A null or blank entry, such as an unset environment variable, is kept here and skipped
        // by the final filter.
        var candidates = new List<string?>();

        // 1) CLAUDE_CODE_GIT_BASH_PATH ortam değişkeni
        candidates.Add(Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH"));

        // 2) Git for Windows registry anahtarları
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            // A failure to read a registry hive only drops that candidate; the search goes on.
            try
            {
                using var k = root.OpenSubKey(@"SOFTWARE\GitForWindows");
                if (k?.GetValue("InstallPath") is string install)
                    candidates.Add(Path.Combine(install, "bin", "bash.exe"));
            }
            catch { /* erişim yoksa geç */ }
        }

        // 3) PATH'teki git.exe'den türetim (…\Git\cmd\git.exe → …\Git\bin\bash.exe)
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';',
                 StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                if (!File.Exists(Path.Combine(dir.Trim(), "git.exe"))) continue;
                // The parent of the git.exe folder is taken as the Git root. For example,
                // "…\Git\cmd\" is trimmed to "…\Git\cmd", and its parent "…\Git" gives
                // "…\Git\bin\bash.exe".
                var gitRoot = Directory.GetParent(Path.TrimEndingDirectorySeparator(dir.Trim()))?.FullName;   // …\Git
                if (gitRoot != null) candidates.Add(Path.Combine(gitRoot, "bin", "bash.exe"));
            }
            catch { }
        }

        // 4) olağan kurulum yolları
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    "Git", "bin", "bash.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Programs", "Git", "bin", "bash.exe"));

        // Returns the first candidate that is non-blank and exists. If no candidate exists, the
        // result is null.
        return candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && File.Exists(c!));
    }

    /// <summary>Git for Windows'un güncel kurulum dosyasını GitHub'dan indirip sessizce kurar:
    ///  • GitHub release API'si bir "digest" (sha256) veriyorsa inen dosyanın
    ///    SHA-256'sı onunla karşılaştırılır,
    ///  • yönetici haklarıyla çalışıyorsak /ALLUSERS, değilsek /CURRENTUSER modu kullanılır.
    /// ARM64 bilgisayarlarda arm64 kurucu seçilir; bulunamazsa 64-bit kurucuya düşülür.
    /// Başarıyla kurulduğunda bash.exe'nin tam yolu döner.</summary>
    public static async Task<string> InstallAsync(IProgress<string>? log, IProgress<double>? progress,
                                                   CancellationToken ct)
    {
        // One client with a 20-minute timeout serves both the API call and the installer download.
        using var http = Http.Create(TimeSpan.FromMinutes(20));

        log?.Report("Git for Windows son sürüm bilgisi alınıyor…");
        using var apiReq = new HttpRequestMessage(HttpMethod.Get,
            "https://api.github.com/repos/git-for-windows/git/releases/latest");
        apiReq.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var resp = await http.SendAsync(apiReq, ct);
        // A non-success status throws here, so no installer is chosen or downloaded.
        resp.EnsureSuccessStatusCode();
        var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));

        // ARM64 bilgisayarda arm64 kurucuyu, yoksa 64-bit kurucuyu kullan.
        var want = SystemRequirements.Platform == "win32-arm64" ? "arm64" : "64-bit";
        // The anchors and "[\d.]+" accept only names like "Git-2.47.1-64-bit.exe". Portable or
        // other variant assets do not match.
        var assetRe = new Regex("^Git-[\\d.]+-" + Regex.Escape(want) + "\\.exe$", RegexOptions.IgnoreCase);
        JsonNode? asset = null;
        foreach (var a in root?["assets"]?.AsArray() ?? new JsonArray())
            if (assetRe.IsMatch(Json.Str(a, "name") ?? ""))
            {
                asset = a;
                break;
            }
        
        // The 64-bit fallback is tried only when the arm64 search found nothing. Its pattern has
        // no IgnoreCase option, unlike the first one.
        if (asset == null && want == "arm64")
            foreach (var a in root?["assets"]?.AsArray() ?? new JsonArray())
                if (Regex.IsMatch(Json.Str(a, "name") ?? "", @"^Git-[\d.]+-64-bit\.exe$"))
                {
                    asset = a;
                    break;
                }
                
        if (asset == null) throw new InvalidOperationException("Uygun Git for Windows kurulum dosyası bulunamadı.");

        // The name must be non-null here because the asset matched on its name.
        var name = Json.Str(asset, "name")!;
        var url = Json.Str(asset, "browser_download_url")!;
        // API'nin "digest" alanı ("sha256:…") inen dosyanın hash'iyle karşılaştırılır.
        var expectedHash = Json.Str(asset, "digest");

        // The folder name takes the first 8 of the 32 hex characters of a new GUID, so each run
        // gets its own folder.
        var tmpDir = Path.Combine(Path.GetTempPath(), "jalnoRo-setup-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmpDir);
        var file = Path.Combine(tmpDir, name);
        try
        {
            log?.Report($"{name} indiriliyor…");
            var actualHash = await Http.DownloadFileAsync(http, url, file, progress, ct);
            // The check runs only when a digest starting with "sha256:" is present. The
            // 7-character prefix is removed, and the rest is compared with the computed hash,
            // ignoring case.
            if (expectedHash != null
                && expectedHash.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(expectedHash["sha256:".Length..], actualHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Git kurulum dosyası SHA-256 doğrulaması başarısız.");

            // An elevated process installs for all users; otherwise the install is for the current
            // user only.
            var elevated = ProcessRunner.IsElevated();
            log?.Report("Git sessiz kuruluyor (" + (elevated ? "tüm kullanıcılar" : "geçerli kullanıcı") + ")…");
            var args = new List<string>
            {
                "/VERYSILENT", "/NORESTART", "/NOCANCEL", "/SP-",
                "/SUPPRESSMSGBOXES", "/CLOSEAPPLICATIONS",
                "/o:PathOption=Cmd",
                elevated ? "/ALLUSERS" : "/CURRENTUSER",
            };

            // The installer is given 15 minutes, and only its exit code is checked.
            var result = await ProcessRunner.RunAsync(file, args, timeout: TimeSpan.FromMinutes(15), ct: ct);
            if (result.ExitCode != 0)
                throw new InvalidOperationException($"Git kurulumu başarısız (çıkış kodu {result.ExitCode}).");
        }
        finally
        {
            // The download folder is removed whether or not the install succeeded. A failed delete
            // is ignored so it cannot hide the real error.
            try { Directory.Delete(tmpDir, true); } catch { }
        }

        // After install, the same search order runs again. If nothing is found, this throws.
        var bash = FindBash()
                   ?? throw new InvalidOperationException("Git kuruldu ancak bash.exe bulunamadı.");
        log?.Report($"Git Bash: {bash}");
        return bash;
    }
}
