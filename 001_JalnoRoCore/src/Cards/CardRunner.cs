using System.Text.Json.Nodes;
using JalnoRo.Core.Onboard;
using JalnoRo.Core.Setup;

namespace JalnoRo.Core.Cards;

/// <summary>
/// Kart çalıştırıcı (ARCHITECTURE §34.3): Servis hesabında çalışır; betik buradan başlatılır.
/// Çalıştırmalar sırayla (semafor) yapılır: aynı durum dosyasına eşzamanlı yazma yok,
/// otomasyon döngüsüyle el yenilemesi çakışmaz.
/// </summary>
public static class CardRunner
{
    /// <summary>Kart sırlarının betiğe verildiği ortam değişkeni öneki.</summary>
    public const string SecretPrefix = "JALNORO_SECRET_";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Single-slot gate shared by runs and deletes, so only one of them touches card state at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<CardRunResult> RunAsync(string uid, CancellationToken ct)
    {
        // Cancellation while waiting throws before the gate is taken, so the finally block never
        // releases a slot it does not hold.
        await Gate.WaitAsync(ct);
        try
        {
            var def = CardStore.Get(uid);
            if (def is null) return new CardRunResult(null, "Kart bulunamadı.", null);
            // Deep-cloned before the run, because SetValue below replaces the stored state this
            // would otherwise point to.
            var previous = CardStore.State(uid)?["value"]?.DeepClone() as JsonObject;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (value, error) = await ExecuteAsync(def, ct);
            // Errors are stored too, together with the elapsed time, so a failed run replaces the
            // previous result.
            CardStore.SetValue(uid, value, error, sw.ElapsedMilliseconds);
            if (error is not null) Log.Warn($"Kart {uid} ({def.Title}) çalışmadı: {error}");
            return new CardRunResult(value, error, previous);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Kart kalıcı silinir; süren bir çalıştırmayla çakışmaz.</summary>
    public static async Task DeleteAsync(string uid, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try { CardStore.Delete(uid); }
        finally { Gate.Release(); }
    }

    private static async Task<(JsonObject? value, string? error)> ExecuteAsync(CardDef def, CancellationToken ct)
    {
        var script = CardStore.ScriptPath(def.Uid);
        if (!File.Exists(script)) return (null, "Kart betiği bulunamadı.");
        var python = PythonRuntime.PythonExe;
        if (!File.Exists(python)) return (null, "Python ortamı henüz hazır değil; birkaç dakika sonra yeniden denenecek.");
        var env = new Dictionary<string, string>();
        PythonRuntime.ApplyTo(env);
        var cardSecrets = CardStore.Secrets(def.Uid);
        foreach (var (k, v) in cardSecrets) env[SecretPrefix + k] = v;
        // Tümleştirme secret'ları (ARCHITECTURE §31).
        var integrationSecrets = new List<IntegrationSecret>();
        // An integration store that cannot be read leaves the list empty, and the card still runs
        // without those secrets.
        try { integrationSecrets = IntegrationStore.Secrets(SettingsStore.Load()); } catch { }
        var secretsPath = integrationSecrets.Count > 0 ? IntegrationSecrets.Write(integrationSecrets): null;
        // Always set, even to an empty string, so the script sees the variable in both cases.
        env["JALNORO_SECRETS"] = secretsPath ?? "";
        // Çıktı temizlemesi (§31.5): bilinen secret değerlerini maskele. The card's own secrets
        // are all masked, whatever their names.
        var scrub = SecretScrubber.ForTurn(integrationSecrets, cardSecrets.Values);
        ProcessResult r;
        try
        {
            r = await ProcessRunner.RunAsync(python, ["-X", "utf8", script], env, CardStore.CardDir(def.Uid), Timeout, ct);
        }
        catch (OperationCanceledException)
        {
            // Shutdown cancellation must reach the caller; catching it below would record it as a
            // card error.
            throw; // Hizmet durmak istedi: hata değil, sessizce yay.
        }
        catch (Exception ex)
        {
            return (null, "Betik başlatılamadı: " + scrub.Scrub(Brand.Scrub(ex.Message)));
        }
        finally
        {
            // The secrets file is removed whether the process finished, failed to start or was
            // cancelled.
            IntegrationSecrets.Delete(secretsPath);
        }
        if (r.TimedOut) return (null, $"Betik {(int)Timeout.TotalSeconds} sn içinde bitmedi (sorguyu hafiflet).");
        if (r.ExitCode != 0)
        {
            var e = scrub.Scrub((r.StdErr ?? "").Trim());
            // Keeps only the last 400 characters of stderr, where the final exception line usually
            // sits.
            if (e.Length > 400) e = "…" + e[^400..];
            // Masking of known secret values runs before branding is scrubbed, and both run on the
            // exit-code fallback as well.
            return (null, "Betik hata verdi: " + Brand.Scrub(e.Length > 0 ? e : "çıkış kodu " + r.ExitCode));
        }
        return CardValue.Parse(r.StdOut, def.Template);
    }
}

/// <summary>Çalıştırıcı sonucu: yeni değer + (varsa) eşik değerlendirmesi için önceki değer.</summary>
public sealed record CardRunResult(JsonObject? Value, string? Error, JsonObject? Previous);
