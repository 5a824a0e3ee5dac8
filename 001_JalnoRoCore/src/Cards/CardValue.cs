/*
 * Turns a card script's standard output into a card value and checks alert rules against that
 * value. Parse keeps only the last non-blank line, caps it at 8 KB of UTF-8, and requires it to be
 * a JSON object. It then builds a fresh object holding just the fields the template allows, with
 * numbers checked, lists and series cut down, and text flattened to one line and clipped. On
 * failure it returns a message that shows the script author the expected shape. AlertHit reads the
 * numeric "value" of both the current and the previous result.
 */
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Cards;

/// <summary>
/// Betik çıktısının ayrıştırılması (ARCHITECTURE §34.3). Çıktı yalnız veri olarak okunur,
/// asla komut olarak yorumlanmaz.
/// </summary>
public static class CardValue
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes of the last line, so non-ASCII letters take more than
    /// one byte each.
    /// </summary>
    public const int MaxBytes = 8 * 1024;
    public const int MaxItems = 6;
    /// <summary>
    /// When a series is cut down, the newest points are kept, not the oldest.
    /// </summary>
    public const int MaxSeries = 60;
    /// <summary>
    /// Also bounds the echoed input in error messages through Short.
    /// </summary>
    public const int MaxText = 120;
    public const int MaxNote = 80;

    /// <summary>
    /// Son dolu satırı JSON nesnesi olarak ayrıştırır; şablon şemasına göre boyutlandırır.
    /// Hata durumunda betik yazarına yol gösteren bir mesaj döner.
    /// </summary>
    public static (JsonObject? value, string? error) Parse(string stdout, string template)
    {
        // This schema guide is appended to the parse failures so the author sees every template's
        // expected fields.
        var err = "Betik çıktısının SON satırı tek satır JSON nesnesi olmalı. Şablona göre alanlar: "
            + "number → {\"value\": sayı} · trend → {\"value\": sayı, \"delta\": sayı (önceki döneme göre % değişim)} · "
            + "ring → {\"value\": sayı} (hedef format.target) · list → {\"items\": [{\"label\": \"…\", \"value\": \"…\"}]} (en çok 6) · "
            + "status → {\"status\": \"ok|warn|bad\", \"text\": \"…\"} · spark → {\"series\": [sayılar], \"value\": sayı} (en çok 60 nokta) · "
            + "text → {\"text\": \"…\"} (en çok 120 karakter). İsteğe bağlı her şablonda: \"note\" (kısa alt yazı), \"status\". "
            + "Sayılar JSON sayısı olmalı (tırnaksız, ondalık ayırıcı nokta, NaN / Infinity yok).";
        // Son dolu satır, boşluk kırpıldıktan sonra.
        var last = (stdout ?? "").Split('\n')
            .Select(l => (l ?? "").Trim())
            .LastOrDefault(l => l.Length > 0);
        // Splitting on '\n' and trimming also strips '\r', so Windows line endings work; output
        // that is empty or only whitespace ends up here.
        if (last is null) return (null, "Betik çıktı üretmedi. " + err);
        if (System.Text.Encoding.UTF8.GetByteCount(last) > MaxBytes)
            return (null, "Betik çıktısı çok büyük (en çok 8 KB). Yalnız özet değeri yazdır.");
        JsonObject src;
        try
        {
            // Arrays and scalars parse as valid JSON but are rejected, because only an object can
            // carry named fields.
            if (JsonNode.Parse(last) is not JsonObject o) return (null, "Son satır bir JSON nesnesi değil. " + err);
            src = o;
        }
        catch (System.Text.Json.JsonException)
        {
            return (null, "Son satır geçerli JSON değil (NaN / Infinity / tek tırnak olabilir): " + Short(last) + " — " + err);
        }
        var p = new JsonObject();
        var num = CardDef.Number(src["value"]);
        // A "value" that is present but not numeric is an error for numeric templates; list,
        // status and text ignore it.
        if (src["value"] is not null && num is null
            && template is "number" or "trend" or "ring" or "spark")
            return (null, "\"value\" JSON sayısı olmalı (tırnaksız, nokta ondalık). Gelen: " + Short(src["value"]!.ToJsonString()));
        switch (template)
        {
            case "number" or "trend" or "ring":
                if (num is null) return (null, template + " şablonu için \"value\" (sayı) gerekli.");
                p["value"] = num;
                // A non-numeric delta is dropped silently rather than failing the run.
                if (CardDef.Number(src["delta"]) is { } dlt) p["delta"] = dlt;
                break;
            case "list":
                var items = new JsonArray();
                // A missing or non-array "items" counts as empty, and non-object entries are
                // skipped.
                foreach (var it in (src["items"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    // The limit is checked before each item, so only the first six labelled items
                    // are kept.
                    if (items.Count >= MaxItems) break;
                    var label = Clip(CardDef.OneLine(Json.Str(it, "label")), 30);
                    // String values are used as they are, while other JSON values use their JSON
                    // text, so 42 becomes "42" and true becomes "true".
                    string v = it["value"] as JsonValue is { } jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
                        ? jv.GetValue<string>()
                        : it["value"]?.ToJsonString() ?? "";
                    var value = v;
                    // Rows with an empty label are dropped and do not count toward the six.
                    if (label.Length == 0) continue;
                    items.Add(new JsonObject { ["label"] = label, ["value"] = Clip(CardDef.OneLine(value), 20) });
                }
                if (items.Count == 0) return (null, "list şablonu için \"items\": [{\"label\", \"value\"}] gerekli (en az 1 satır).");
                p["items"] = items;
                break;
            case "status":
                // Either a status or a non-blank text is enough; both are copied in the shared
                // steps below the switch.
                if (src["status"] is null && string.IsNullOrWhiteSpace(Json.Str(src, "text")))
                    return (null, "status şablonu için \"status\" (ok|warn|bad) ve \"text\" gerekli.");
                break;
            case "spark":
                var series = (src["series"] as JsonArray ?? [])
                    .Select(CardDef.Number).Where(x => x is not null).Select(x => x!.Value).ToList();
                if (series.Count < 2) return (null, "spark şablonu için \"series\": [en az 2 sayı] gerekli.");
                // With 75 points, the first 15 are skipped and the last 60 are kept.
                var denser = series.Skip(Math.Max(0, series.Count - MaxSeries)).ToList();
                p["series"] = new JsonArray(denser.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
                // Without its own "value", a spark shows the last point it kept.
                p["value"] = num ?? denser[^1];
                break;
            case "text":
                if (string.IsNullOrWhiteSpace(Json.Str(src, "text")))
                    return (null, "text şablonu için \"text\" gerekli.");
                break;
            default:
                return (null, "Bilinmeyen şablon: " + template);
        }
        // Text is kept for every template, but only when it is a JSON string.
        if (src["text"] is JsonValue tv && tv.GetValueKind() == System.Text.Json.JsonValueKind.String)
        {
            var t = CardDef.OneLine(tv.GetValue<string>());
            if (t is { Length: > 0 }) p["text"] = Clip(t, MaxText);
        }
        if (src["note"] is JsonValue nv && nv.GetValueKind() == System.Text.Json.JsonValueKind.String)
        {
            var t = CardDef.OneLine(nv.GetValue<string>());
            if (t is { Length: > 0 }) p["note"] = Clip(t, MaxNote);
        }
        if (src["status"] is not null || template == "status")
            p["status"] = Json.Str(src, "status") is "ok" or "warn" or "bad" ? Json.Str(src, "status") : "ok";
        // Keys not copied above are dropped, so the stored value holds only normalized fields.
        return (p, null);
    }

    /// <summary>
    /// Eşik kuralı (ARCHITECTURE §34.2): lt/gt/change üçü.
    /// Bozuk kural hiçbir zaman tetiklemez.
    /// </summary>
    public static bool AlertHit(JsonObject alert, JsonObject? previous, JsonObject current)
    {
        // Without a numeric current value, no rule fires.
        if (CardDef.Number(current["value"]) is not { } v) return false;
        switch (Json.Str(alert, "op"))
        {
            case "lt":
                // Comparisons are strict, so a value equal to the threshold does not trigger; a
                // missing threshold never triggers.
                return CardDef.Number(alert["value"]) is { } lt && v < lt;
            case "gt":
                return CardDef.Number(alert["value"]) is { } gt && v > gt;
            case "change":
                // Changes below 1e-9 are ignored, so 5 against 5.0000000001 is not a hit; a
                // missing previous value never triggers.
                return previous is not null
                    && CardDef.Number(previous["value"]) is { } pv
                    && Math.Abs(pv - v) > 1e-9;
            default:
                return false;
        }
    }

    /// <summary>
    /// Cuts by UTF-16 characters and adds no ellipsis.
    /// </summary>
    private static string Clip(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>
    /// Unlike Clip, this marks the cut with an ellipsis for error messages.
    /// </summary>
    private static string Short(string s) => s.Length > MaxText ? s[..MaxText] + "…" : s;
}
