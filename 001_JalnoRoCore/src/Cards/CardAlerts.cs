/*
 * Decides after each card run whether to send an alert and records the time of the last sent alert
 * in the card's alert.json. It loads the card definition and tests its alert rule against the
 * previous and new values. It then skips the alert if the cooldown since the last alert has not
 * passed. Otherwise it formats the value and rule into a message, sends it through the account's
 * relay client, and writes the current UTC time. Any failure other than cancellation is logged and
 * swallowed.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using JalnoRo.Core.Relay;

namespace JalnoRo.Core.Cards;

/// <summary>
/// Yoklama sonucuna göre uyarı: kartın uyarı kuralı tutarsa hesaba bildirim gönderir. Aynı kart
/// için bekleme süresi (cooldown_min, en az 15 dk, varsayılan 60) dolmadan yeni uyarı gönderilmez.
/// </summary>
public static class CardAlerts
{
    public static async Task CheckAsync(string uid, CardRunResult run, CancellationToken ct)
    {
        try
        {
            var def = CardStore.Get(uid);
            // Returns silently when the card is missing, has no alert rule, has no new value, or
            // the rule does not match.
            if (def?.Alert is null || run.Value is null || !CardValue.AlertHit(def.Alert, run.Previous, run.Value)) return;

            // Yinelenmesin: son uyarıdan bu yana bekleme süresi dolmadıysa geçilir.
            var cooldown = TimeSpan.FromMinutes(Math.Max(15, Json.Num(def.Alert, "cooldown_min") ?? 60));
            // An unreadable or malformed state file falls through to sending, so a broken file
            // cannot block alerts.
            try
            {
                if (File.Exists(StatePath(uid)))
                {
                    var last = JsonNode.Parse(File.ReadAllText(StatePath(uid)));
                    // With the default 60-minute cooldown, an alert sent 20 minutes ago skips this
                    // one; a cooldown_min of 10 is raised to 15.
                    if (DateTime.TryParse(Json.Str(last, "at"), null, DateTimeStyles.RoundtripKind, out var at)
                        && DateTime.UtcNow - at.ToUniversalTime() < cooldown) return;
                }
            }
            catch { /* okunamadı — yine de uyar */ }

            // Without a client it returns before writing state, so the next matching run tries
            // again.
            using var client = RelayClient.ForAccount(SettingsStore.Load());
            if (client is null) return;

            var value = CardDef.Number(run.Value["value"]);
            // A missing number is shown as 0; tr-TR grouping turns 1234.5 into "1.234,5".
            var shown = (value ?? 0).ToString("#,0.##", new CultureInfo("tr-TR"));
            // A currency in the format takes precedence over a unit.
            var unit = Json.Str(def.Format, "currency") ?? Json.Str(def.Format, "unit");
            if (!string.IsNullOrEmpty(unit)) shown += " " + unit;
            // Only "lt" and "gt" name the threshold; any other op just says the value changed.
            var what = Json.Str(def.Alert, "op") switch
            {
                "lt" => $"{Json.Num(def.Alert, "value")?.ToString("#,0.##", new CultureInfo("tr-TR"))} altına düştü",
                "gt" => $"{Json.Num(def.Alert, "value")?.ToString("#,0.##", new CultureInfo("tr-TR"))} üstüne çıktı",
                _ => "değişti"
            };

            await client.NotifyAsync(new JsonObject
            {
                ["to"] = new JsonArray("me"),
                ["owner"] = def.Owner,
                ["title"] = def.Title,
                ["body"] = $"{shown} — {what}."
            }, ct);

            // The timestamp is written only after NotifyAsync returns, so a failed send does not
            // start the cooldown.
            File.WriteAllText(StatePath(uid), new JsonObject { ["at"] = DateTime.UtcNow.ToString("o") }.ToJsonString());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Warn("Kart " + uid + " uyarısı gönderilemedi: " + ex.Message); }
    }

    private static string StatePath(string uid) => Path.Combine(CardStore.CardDir(uid), "alert.json");
}
