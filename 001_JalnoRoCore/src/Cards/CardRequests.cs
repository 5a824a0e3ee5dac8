/*
 * Hands a card run from the desktop interface to the Windows service through files, because only
 * the service runs card scripts. Outside the system account, RunViaServiceAsync drops a request
 * file in CardStore.RequestsDir and polls for its result. The service lists new requests with
 * Pending, runs each one and answers through Complete. The caller deletes both files when it
 * finishes, and Prune clears whatever is left after five minutes.
 */
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Cards;

/// <summary>
/// Arayüzden hizmete betik istekleri (ARCHITECTURE §34.3): Arayüz hizmet hesabı değildir
/// ve betik çalıştırmaz. İstek RequestsDir altına *.json olarak düşürülür; hizmet onu alır,
/// sonucu .result.json olarak yazar. Dosya adı uid değil, 32-hex rastgeledir.
/// </summary>
public static class CardRequests
{
    /// <summary>Arayüz beklemesi: betik zaman aşımı + sıra/ısınma payı.</summary>
    public static readonly TimeSpan WaitLimit = CardRunner.Timeout + CardRunner.Timeout + TimeSpan.FromSeconds(20);

    /// <summary>Çalışan süreç servis hesabı mı?</summary>
    public static bool IsService
    {
        get
        {
            // Any exception here yields false, so the process is treated as the interface and
            // takes the request-file route.
            try { using var id = WindowsIdentity.GetCurrent(); return id.IsSystem; }
            catch { return false; }
        }
    }

    /// <summary>
    /// A request and its result share one id, and Pending tells them apart only by the
    /// ".result.json" suffix.
    /// </summary>
    private static string RequestPath(string id) => Path.Combine(CardStore.RequestsDir, id + ".json");
    private static string ResultPath(string id) => Path.Combine(CardStore.RequestsDir, id + ".result.json");

    /// <summary>Hizmetten ise doğrudan çalıştırır; arayüzden ise hizmete istek yollar.</summary>
    public static async Task<CardRunResult> RunViaServiceAsync(string uid, CancellationToken ct)
    {
        if (IsService) return await CardRunner.RunAsync(uid, ct);
        // The "N" format gives exactly 32 hex digits without hyphens, which matches the length
        // check in Pending.
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(CardStore.RequestsDir);
        // The request is written under a .tmp name and then renamed, so it only appears under its
        // .json name once fully written.
        var tmp = RequestPath(id) + ".tmp";
        await File.WriteAllTextAsync(tmp, new JsonObject { ["uid"] = uid, ["at"] = DateTime.UtcNow.ToString("o") }.ToJsonString(), ct);
        File.Move(tmp, RequestPath(id), overwrite: true);
        try
        {
            var until = DateTime.UtcNow + WaitLimit;
            while (DateTime.UtcNow < until)
            {
                // The wait comes before the first check, since no result can exist yet; cancelling
                // throws here, and the finally block still deletes both files.
                await Task.Delay(250, ct);
                if (!File.Exists(ResultPath(id))) continue;
                JsonNode? r = null;
                // An unreadable or unparsable result is retried on the next 250 ms tick rather
                // than reported.
                try { r = JsonNode.Parse(await File.ReadAllTextAsync(ResultPath(id), ct)); }
                catch (IOException) { continue; }
                catch (System.Text.Json.JsonException) { continue; }
                // No previous value crosses the file boundary, so Previous is always null on this
                // route.
                return new CardRunResult(
                    r?["value"]?.DeepClone() as JsonObject,
                    Json.Str(r, "error"),
                    null);
            }
            // Running out of WaitLimit returns an error result instead of throwing.
            return new CardRunResult(null, "jalnoRo servisi yanıt vermedi. Servis çalışmıyor olabilir; bilgisayarı yeniden başlatıp tekrar deneyin.", null);
        }
        finally
        {
            // Deletion failures are ignored; Prune removes anything left behind.
            try { File.Delete(RequestPath(id)); } catch { }
            try { File.Delete(ResultPath(id)); } catch { }
        }
    }

    /// <summary>Bekleyen istekler: (istek no, kart uid). Hizmet her turda tarar.</summary>
    public static List<(string id, string uid)> Pending()
    {
        var list = new List<(string, string)>();
        if (!Directory.Exists(CardStore.RequestsDir)) return list;
        foreach (var f in Directory.EnumerateFiles(CardStore.RequestsDir, "*.json"))
        {
            var name = Path.GetFileName(f);
            // Result files also match "*.json" and are skipped here.
            if (name.EndsWith(".result.json", StringComparison.Ordinal)) continue;
            var id = name[..^".json".Length];
            // A request that already has a result is skipped, so a finished request is never run
            // twice even if its deletion failed.
            if (id.Length != 32 || File.Exists(ResultPath(id))) continue;
            try
            {
                var r = JsonNode.Parse(File.ReadAllText(f));
                var uid = Json.Str(r, "uid");
                // A request with an invalid uid is dropped from the list but stays on disk until
                // Prune.
                if (CardDef.IsValidUid(uid)) list.Add((id, uid));
            }
            catch { /* bozuk istek yoksayılır; Prune temizler */ }
        }
        return list;
    }

    public static void Complete(string id, JsonObject? value, string? error)
    {
        try
        {
            // The result is written through a temp file, so the polling reader never sees a
            // half-written result, and the request is deleted only afterwards.
            var tmp = ResultPath(id) + ".tmp";
            File.WriteAllText(tmp, new JsonObject { ["value"] = value?.DeepClone(), ["error"] = error }.ToJsonString());
            File.Move(tmp, ResultPath(id), overwrite: true);
            File.Delete(RequestPath(id));
        }
        catch (Exception ex) { Log.Warn("Kart isteği sonucu yazılamadı: " + ex.Message); }
    }

    /// <summary>5 dk'dan eski istek/sonuç artıkları temizlenir (arayüz hiç toplamayabilir).</summary>
    public static void Prune()
    {
        if (!Directory.Exists(CardStore.RequestsDir)) return;
        foreach (var f in Directory.EnumerateFiles(CardStore.RequestsDir))
            try
            {
                // Age is taken from the last write time and covers every file in the folder,
                // including stray .tmp files.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromMinutes(5))
                    File.Delete(f);
            }
            catch { }
    }
}
