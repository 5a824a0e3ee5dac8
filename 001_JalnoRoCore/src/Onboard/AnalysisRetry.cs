using System.Globalization;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

public sealed record RetryDecision(string Action, DateTime? NotBeforeUtc);

// Analiz sonrası karar: kota tükenmişse sıfırlanmasından 60 sn sonrasına kadar bekle (sıfırlanma saati
// bilinmiyorsa 30 dk); aksi hâlde bir kez tekrar dene, ardından hata.
public static class AnalysisRetry
{
    /// <summary>
    /// attempts counts earlier tries: 0 gives one retry two minutes later, 1 or more gives "fail".
    /// A quota block is checked first and does not use up an attempt.
    /// </summary>
    public static RetryDecision Decide(string? usageJson, int attempts, DateTime nowUtc)
    {
        if (Parse(usageJson) is JsonObject u && Json.Bool(u, "blocked"))
        {
            // Blocked but with no readable reset time: wait 30 minutes.
            if (!TryReset(u, out var resetAt)) return new("pause", nowUtc.AddMinutes(30));
            // A reset time already in the past falls through to the normal retry or fail rule.
            // E.g. reset at 10:00 with now at 09:50 gives a pause until 10:01.
            if (resetAt > nowUtc) return new("pause", resetAt.AddSeconds(60));
        }
        return attempts >= 1 ? new("fail", null) : new("retry", nowUtc.AddMinutes(2));
    }

    // Kota tükendiyse beklenecek saat; yoksa null
    public static DateTime? BlockedUntil(string? usageJson, DateTime nowUtc)
        => Parse(usageJson) is JsonObject u && Json.Bool(u, "blocked") && TryReset(u, out var r) && r > nowUtc ? r.AddSeconds(60) : null;

    private static JsonNode? Parse(string? usageJson)
    {
        // Empty or malformed usage JSON counts as "not blocked" instead of throwing.
        try { return string.IsNullOrWhiteSpace(usageJson) ? null : JsonNode.Parse(usageJson); } catch { return null; }
    }

    // Invariant + AssumeUniversal: yerel kültürden bağımsız okunur
    private static bool TryReset(JsonNode u, out DateTime resetUtc)
    {
        // A reset time with no offset is read as UTC, not local time.
        var ok = DateTimeOffset.TryParse(Json.Str(u, "resets_at"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d);
        resetUtc = ok ? d.UtcDateTime : default;
        return ok;
    }
}
