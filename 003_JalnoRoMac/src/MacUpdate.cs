using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using JalnoRo.Core;

namespace JalnoRo.Mac;

// Güncelleme: sunucu manifesti (update.php?channel=mac-stable) -> DMG indir ->
// doğrula (Developer ID codesign + Team ID + SHA-256) -> yerine kur -> yeniden aç.
//
// Windows'tan farkı: uygulama dosyalarını (tüm .app) DEĞİŞTİRİR. Salt okunur/yazılamaz
// yerlerde kurulum başlamadan reddedilir.
public sealed record MacUpdateInfo(
    string Current, string Latest, string? MinRequired, bool Available,
    bool Mandatory, string? Notes, string DmgUrl, string Sha256, long SizeBytes);

public static class MacUpdater
{
    public const string Channel = "mac-stable";
    public const string TeamId = "YOUR_APPLE_TEAM_ID";
    public const string BundleId = "com.peltalor.jalnoro";
    const string ManifestUrl = "https://www.peltalor.com/jalnoro/update.php?channel=mac-stable";
    static readonly string[] AllowedHosts = ["www.peltalor.com", "peltalor.com", "cdn.peltalor.com"];

    public static string UpdatesDir => Path.Combine(AppPaths.DataDir, "updates");

    // Testlerde HTTPS zorunluluğu sunucuya erişimi imkansızlaştırır (bkz. Windows'taki
    // JALNORO_UPDATE_MANIFEST notu). Değer yalnızca loopback olabilir.
    static string? TestManifest()
    {
        var v = Environment.GetEnvironmentVariable("JALNORO_UPDATE_MANIFEST");
        return !string.IsNullOrWhiteSpace(v) && Uri.TryCreate(v, UriKind.Absolute, out var u) && IsLoopback(u)
            ? v : null;
    }

    static bool IsLoopback(Uri u) => u.Scheme == Uri.UriSchemeHttp && u.Host is "127.0.0.1" or "localhost";

    // İndirilecek dosya güvenilen bir peltalor alanında olmalı (manifest ele geçirilse
    // bile başka sunucuya çekilemesin). Test modunda yalnızca loopback.
    static bool IsTrustedUrl(string url, bool test)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && ((u.Scheme == Uri.UriSchemeHttps && AllowedHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase))
               || (test && IsLoopback(u)));

    public static Version ParseVersion(string? v)
        => Version.TryParse((v ?? "").Trim(), out var p) ? new Version(p.Major, p.Minor, Math.Max(0, p.Build), Math.Max(0, p.Revision)) : new Version(0, 0, 0, 0);

    public static async Task<MacUpdateInfo?> CheckAsync(string current, CancellationToken ct = default)
    {
        var test = TestManifest();
        var manifestUrl = test ?? ManifestUrl;
        using var http = Http.Create(TimeSpan.FromSeconds(30), apiDefaults: true);
        using var resp = await http.GetAsync(manifestUrl, ct);
        // A 404 means the channel has no release and is reported as "no update" rather than as an
        // error.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null; // kanalda sürüm yok
        resp.EnsureSuccessStatusCode();
        var j = System.Text.Json.Nodes.JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A missing body or an "ok" that is not true also means no update.
        if (j is null || j["ok"]?.GetValue<bool>() != true) return null;

        var latest = Json.Str(j, "latest_version") ?? "0";
        // When the manifest omits a minimum, it defaults to latest, so any available update
        // becomes mandatory. Example: current 1.2, latest 1.3, no minimum gives mandatory = true.
        var minReq = Json.Str(j, "min_required_version") ?? latest;
        var inst = j["installer"];
        var url = Json.Str(inst, "url") ?? "";
        var sha = (Json.Str(inst, "sha256") ?? "").ToLowerInvariant();
        // Lowercasing here lets later hash checks compare against lowercase hex. Only an https URL
        // on an allowed host, or http loopback in test mode, ending in .dmg with a 64-character
        // hash, is accepted.
        if (!IsTrustedUrl(url, test is not null) || sha.Length != 64 || !url.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Güncelleme manifesti geçersiz.");

        var cur = ParseVersion(current);
        var latestV = ParseVersion(latest);
        var available = latestV > cur;
        // The manifest's "mandatory" flag counts only when a newer version exists. A minimum above
        // the current version forces mandatory on its own.
        var mandatory = ParseVersion(minReq) > cur || (available && (j["mandatory"]?.GetValue<bool>() ?? false));
        return new(current, latest, minReq, available, mandatory,
            Json.Str(j, "release_notes"), url, sha, (long?)Json.Num(inst, "size_bytes") ?? 0);
    }

    // Çalışan uygulamanın .app paketi. Dev/terminal çalıştırmada null.
    public static string? CurrentBundle()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // AppContext.BaseDirectory inside a bundle ends in "X.app/Contents/MacOS/", so the bundle
        // is two levels above MacOS. Any other layout, such as a terminal run, yields null.
        var macos = d.Name == "MacOS" && d.Parent?.Name == "Contents" ? d.Parent?.Parent : null;
        return macos is not null && macos.Name.EndsWith(".app") ? macos.FullName : null;
    }

    // DMG'yi indirip doğrular, geçici pakete çıkarır, kurucuyu başlatır. Çağıran sonra
    // uygulamayı sonlandırır; kurucu eskisinin kapanmasını (pid) bekleyip swap eder.
    public static async Task PrepareAndLaunchAsync(MacUpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        var bundle = CurrentBundle()
            ?? throw new InvalidOperationException("Uygulama bir .app paketinden çalışmıyor; güncelleme kurulamaz.");
        // Taşınmış (translocated) veya salt okunur kurulumlarda swap'ın anlamı yok.
        if (bundle.StartsWith("/Volumes/", StringComparison.Ordinal)
            || bundle.Contains("/AppTranslocation/", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "jalnoRo'yi önce Uygulamalar klasörüne taşıyın (DMG'deki simgeyi Uygulamalar'a sürükleyin), oradan açıp yeniden deneyin.");
        // Swapping means renaming inside this folder, so write access to it is required, not just
        // to the bundle.
        var parent = Path.GetDirectoryName(bundle)!;
        if (!CanWrite(parent))
            throw new InvalidOperationException($"\"{parent}\" klasörüne yazma izniniz yok. Yönetici hesabıyla açın veya yeni sürümü peltalor.com'dan indirip kurun.");
        // Leftovers are removed before a new staging copy is added, so repeated interrupted
        // updates don't pile up full bundles.
        CleanLeftovers(parent);

        // İndir — gerçek SHA-256'ya göre doğrula.
        Directory.CreateDirectory(UpdatesDir);
        // Earlier downloads and swap scripts are removed. Files that are locked are skipped.
        foreach (var old in Directory.GetFiles(UpdatesDir))
        {
            try { File.Delete(old); } catch { }
        }
        // A GUID in the name keeps a download from colliding with a file that could not be deleted
        // above.
        var dmg = Path.Combine(UpdatesDir, $"jalnoRo-{info.Latest}-{Guid.NewGuid():N}.dmg");
        using (var http = Http.Create(TimeSpan.FromMinutes(30), apiDefaults: true))
        {
            var got = await Http.DownloadFileAsync(http, info.DmgUrl, dmg, progress, ct);
            if (!string.Equals(got, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(dmg); } catch { }
                throw new InvalidOperationException("İndirilen güncelleme doğrulanamadı (SHA-256 uyuşmuyor).");
            }
        }
        Log.Info($"Güncelleme indirildi: {info.Latest} ({new FileInfo(dmg).Length:N0} bayt)");

        // DMG'yi bağla -> paketi çıkar -> ÖNCE kendi imzamızı doğrula -> sonra Gatekeeper.
        var mnt = Path.Combine(UpdatesDir, "mnt-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(mnt);
        // Staging goes in the same folder as the installed bundle so the script's mv is a rename
        // on one volume. The dot prefix hides it, and the name matches CleanLeftovers'
        // ".jalnoRo-update-*.app" pattern.
        var staged = Path.Combine(parent, $".jalnoRo-update-{Guid.NewGuid():N}.app");
        try
        {
            await using (var fs = new FileStream(dmg, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file is hashed again right before mounting, so a file altered in UpdatesDir
                // after the download check is rejected. Info.Sha256 is already lowercase (see
                // CheckAsync), which is why this comparison can be exact.
                if (Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant() != info.Sha256)
                    throw new InvalidOperationException("Güncelleme dosyası değiştirilmiş; kurulum iptal edildi.");
            }
            await RunAsync("/usr/bin/hdiutil", ct, "attach", "-nobrowse", "-readonly", "-noautoopen", "-mountpoint", mnt, dmg);
            var src = Path.Combine(mnt, "jalnoRo.app");
            if (!Directory.Exists(src)) throw new InvalidOperationException("Güncelleme paketinde jalnoRo.app bulunamadı.");
            // The first verification runs on the read-only mounted image, so nothing is copied
            // next to the app unless the signature, team, id and version pass.
            await VerifyBundleAsync(src, info.Latest, ct);
            await RunAsync("/usr/bin/ditto", ct, src, staged); // ditto: xattr/izinleri korur
        }
        catch
        {
            try { if (Directory.Exists(staged)) Directory.Delete(staged, true); } catch { }
            throw;
        }
        finally
        {
            // CancellationToken.None lets the image be detached even when the operation was
            // cancelled.
            try { await RunAsync("/usr/bin/hdiutil", CancellationToken.None, "detach", mnt, "-force"); }
            catch (Exception ex) { Log.Warn("DMG ayrılamadı: " + ex.Message); }
            try { Directory.Delete(mnt); } catch { }
            try { File.Delete(dmg); } catch { }
        }
        // The copy is verified again, because the ditto result is what the swap script will move
        // into place.
        try { await VerifyBundleAsync(staged, info.Latest, ct); }
        catch { try { Directory.Delete(staged, true); } catch { } throw; }

        var script = Path.Combine(UpdatesDir, "swap.sh");
        await File.WriteAllTextAsync(script, SwapScript, ct);
        var psi = new System.Diagnostics.ProcessStartInfo("/bin/bash") { UseShellExecute = false };
        // The order must match the swap script's positional parameters: after the script path come
        // $1 PID, $2 OLD (current bundle), $3 NEW (staged bundle) and $4 LOG.
        foreach (var a in (string[])
                 [script, Environment.ProcessId.ToString(), bundle, staged, Path.Combine(AppPaths.LogsDir, "update-swap.log")])
            psi.ArgumentList.Add(a);
        // The script is started detached and not awaited. It polls the PID for up to 150 × 0.2 s =
        // 30 s, so the caller must exit within that time or the staged bundle is discarded.
        System.Diagnostics.Process.Start(psi);
        Log.Info($"Güncelleme hazır: {info.Latest}; uygulama kapanınca paket değiştirilecek ({bundle}).");
    }

    // Kurulacak paketi açmadan doğrula: imza + bizim TeamID + bizim
    // bundle id + sürüm, ve (imza varsa) Gatekeeper ön-onayı. Başarısızlıkta hiçbir
    // şey çalıştırılmaz.
    static async Task VerifyBundleAsync(string app, string expectedVersion, CancellationToken ct)
    {
        await RunAsync("/usr/bin/codesign", ct, "--verify", "--deep", "--strict", app);
        var (_, cs) = await RunAsync("/usr/bin/codesign", ct, "-dv", "--verbose=2", app);
        // Lines are compared whole, so a TeamIdentifier or Identifier that only starts with the
        // expected value does not pass.
        if (!cs.Split('\n').Any(l => l.Trim() == $"TeamIdentifier={TeamId}"))
            throw new InvalidOperationException("Güncelleme paketi ÖRNEK YAZILIM imzasını taşımıyor; kurulmadı.");
        if (!cs.Split('\n').Any(l => l.Trim() == $"Identifier={BundleId}"))
            throw new InvalidOperationException("Güncelleme paketi jalnoRo değil; kurulmadı.");
        // defaults read takes the plist path without its ".plist" extension.
        var (verOut, _) = await RunAsync("/usr/bin/defaults", ct, "read", Path.Combine(app, "Contents", "Info"), "CFBundleShortVersionString");
        if (ParseVersion(verOut.Trim()) != ParseVersion(expectedVersion))
            throw new InvalidOperationException($"Güncelleme paketinin sürümü ({verOut.Trim()}) beklenenden ({expectedVersion}) farklı; kurulmadı.");
        try
        {
            // A Gatekeeper rejection is only logged. Codesign, team, id and version remain the
            // blocking checks.
            await RunAsync("/usr/sbin/spctl", ct, "-a", "-t", "exec", app);
            Log.Info("Güncelleme Gatekeeper onaylı.");
        }
        catch (Exception ex)
        {
            Log.Warn("Güncelleme Gatekeeper onayı yok (notarize edilmemiş olabilir): " + ex.Message);
        }
    }

    // Önceki (zorla kapatılmış) kurulumlardan kalan .old-/staging paketleri dev boyutta
    // yer kaplar. Her kuruluştan önce temizlenir (Windows'un bootstrap temizliği gibi).
    static void CleanLeftovers(string parent)
    {
        try
        {
            foreach (var dir in Directory.GetDirectories(parent, ".jalnoRo-update-*.app")
                         .Concat(Directory.GetDirectories(parent, "jalnoRo.app.old-*")))
            {
                try { Directory.Delete(dir, true); Log.Info("Eski güncelleme artığı silindi: " + dir); }
                catch { }
            }
        }
        catch { }
    }

    // Salt okunur hedefler (translocation, DMG yanında açma) sonsuza kadar takılmasın:
    // kurulum başlamadan paket dizininin yazılabilir olduğu doğrulanır.
    static bool CanWrite(string dir)
    {
        try
        {
            var t = Path.Combine(dir, $".jalnoro-write-{Guid.NewGuid():N}");
            // The check writes a real file because permission bits alone do not show whether a
            // location is read-only or translocated.
            File.WriteAllText(t, "");
            File.Delete(t);
            return true;
        }
        catch { return false; }
    }

    // ArgumentList arayüzlü alt süreç çağrıları — indirilen içerik asla kabuk
    // string'ine birleştirilmez. Çıktı + stderr döner; başarısızlıkta özetli hata.
    static async Task<(string Out, string Err)> RunAsync(string exe, CancellationToken ct, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException(exe + " başlatılamadı.");
        // Both pipes are drained before waiting for exit. If the tool fills one pipe buffer while
        // nothing reads it, it blocks and WaitForExitAsync never returns.
        var so = p.StandardOutput.ReadToEndAsync(ct);
        var se = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        var o = await so;
        var e = await se;
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(exe)} başarısız ({p.ExitCode}): {e.Trim().Split('\n').LastOrDefault()}");
        return (o, e);
    }

    // Uygulama kapandıktan sonra çalışır: paket süreci kapanana dek bekler, eskiyi
    // .old'a çeker, yeniyi yerleştirir, başarısızlıkta geri alır, yenisini açar.
    const string SwapScript = """
        #!/bin/bash
        PID="$1"; OLD="$2"; NEW="$3"; LOG="$4"
        exec >>"$LOG" 2>&1
        echo "$(date '+%F %T') güncelleme: pid $PID bekleniyor"
        for i in $(seq 1 150); do kill -0 "$PID" 2>/dev/null || break; sleep 0.2; done
        if kill -0 "$PID" 2>/dev/null; then echo "uygulama kapanmadı; iptal"; rm -rf "$NEW"; exit 1; fi
        BAK="$OLD.old-$$"
        if mv "$OLD" "$BAK" && mv "$NEW" "$OLD"; then
          rm -rf "$BAK"; echo "paket değiştirildi"
        else
          echo "değiştirilemedi; geri alınıyor"
          [ -d "$OLD" ] || mv "$BAK" "$OLD"
          rm -rf "$NEW"
        fi
        open "$OLD"
        """;
}
