/*
 * Models a dashboard card, converts it to and from JSON, and turns tool arguments into a validated
 * card. FromJson applies limits while reading and ToJson writes the stored form. Clean starts from
 * a new card or from a copy of the existing one made by that round trip, then overwrites only the
 * fields present in args; CleanAlert validates the alert rule. IsValidUid and Number check values
 * that come from outside.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Cards;

/// <summary>Saat / telefon kartının tanımı (card.json): başlık, şablon, biçim, yenileme aralığı, uyarı kuralı.</summary>
public sealed class CardDef
{
    /// <summary>
    /// The only template names Clean accepts, compared case-sensitively. FromJson does not check
    /// the template.
    /// </summary>
    static readonly string[] Templates = { "number", "trend", "ring", "list", "status", "spark", "text" };

    /// <summary>
    /// Twelve hex digits for any card made by Clean or read by FromJson; the empty default fails
    /// IsValidUid.
    /// </summary>
    public string Uid { get; set; } = "";
    public string Title { get; set; } = "";
    public string Template { get; set; } = "number";
    public JsonObject Format { get; set; } = new();
    /// <summary>
    /// In seconds, so 900 is 15 minutes. FromJson clamps it to 60–86400.
    /// </summary>
    public int RefreshSec { get; set; } = 900;
    public int Sort { get; set; }
    public bool Enabled { get; set; } = true;
    public JsonObject? Alert { get; set; }
    public string? Owner { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>12 lower-case hex characters; checked before a uid is used as a folder name.</summary>
    public static bool IsValidUid([NotNullWhen(true)] string? uid) =>
        uid is { Length: 12 } && uid.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>A finite JSON number; strings, NaN and anything else give null.</summary>
    public static double? Number(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? d : null;

    /// <summary>
    /// Flattens the text with Json.OneLine, then drops any control characters left.
    /// </summary>
    public static string OneLine(string? text) => new(Json.OneLine(text).Where(c => !char.IsControl(c)).ToArray());

    public static CardDef? FromJson(JsonNode? node)
    {
        // A card with a missing or bad uid is dropped, so every loaded card passes IsValidUid.
        if (node is not JsonObject o || !IsValidUid(Json.Str(o, "uid"))) return null;
        // A refresh_sec of 30 becomes 60. A missing enabled key means enabled. An unparsable
        // created_at gives DateTime's default.
        return new CardDef
        {
            Uid = Json.Str(o, "uid")!,
            Title = Json.Str(o, "title") ?? "",
            Template = Json.Str(o, "template") ?? "number",
            Format = o["format"]?.DeepClone() as JsonObject ?? new JsonObject(),
            RefreshSec = (int)Math.Clamp(Json.Num(o, "refresh_sec") ?? 900, 60, 86400),
            Sort = (int)(Json.Num(o, "sort") ?? 0),
            Enabled = o["enabled"] is null || Json.Bool(o, "enabled"),
            Alert = o["alert"]?.DeepClone() as JsonObject,
            Owner = Json.Str(o, "owner"),
            CreatedAt = DateTime.TryParse(Json.Str(o, "created_at"), null, DateTimeStyles.RoundtripKind, out var at) ? at : default,
        };
    }

    /// <summary>
    /// format and alert are deep-cloned because a JsonNode can have only one parent.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["uid"] = Uid, ["title"] = Title, ["template"] = Template, ["format"] = Format.DeepClone(),
        ["refresh_sec"] = RefreshSec, ["sort"] = Sort, ["enabled"] = Enabled, ["alert"] = Alert?.DeepClone(),
        ["owner"] = Owner, ["created_at"] = CreatedAt.ToString("o"),
    };

    /// <summary>
    /// The card that save_watch_card asks for: a new one (title and template required) or the
    /// existing one with only the given fields changed. Bad input throws ArgumentException with
    /// the text the model sees.
    /// </summary>
    public static CardDef Clean(JsonObject args, CardDef? existing, string? owner)
    {
        // A new card gets 6 random bytes as 12 lower-case hex characters and sorts after the cards
        // CardStore lists now. An edit copies the existing card through ToJson and FromJson, so
        // the caller's object is left unchanged.
        var d = existing is null
            ? new CardDef { Uid = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(), Owner = owner, CreatedAt = DateTime.UtcNow, Sort = CardStore.List().Count }
            : FromJson(existing.ToJson())!;
        // On an edit, the title is checked again only when args includes it.
        if (existing is null || args["title"] is not null)
        {
            // Clipped to 40 characters before trimming, so the result can be shorter than 40.
            var title = Json.Clip(OneLine(Json.Str(args, "title")), 40).Trim();
            if (title.Length == 0) throw new ArgumentException("Kart başlığı (title) boş olamaz.");
            d.Title = title;
        }
        if (existing is null || args["template"] is not null)
        {
            var template = Json.Str(args, "template");
            if (template is null || !Templates.Contains(template))
                throw new ArgumentException("template şunlardan biri olmalı: " + string.Join(", ", Templates) + ".");
            d.Template = template;
        }
        // A given format replaces the old one whole, so any key it omits is dropped.
        if (args["format"] is JsonObject f)
        {
            var format = new JsonObject();
            foreach (var key in new[] { "currency", "unit" })
                if (Json.Str(f, key) is { Length: > 0 } s) format[key] = Json.Clip(OneLine(s), 12);
            // decimals is clamped to 0–4 and truncated, so 2.7 gives 2.
            if (Json.Num(f, "decimals") is { } dec) format["decimals"] = (int)Math.Clamp(dec, 0, 4);
            if (Number(f["target"]) is { } target) format["target"] = target;
            if (f["compact"] is not null) format["compact"] = Json.Bool(f, "compact");
            d.Format = format;
        }
        // Minutes are clamped to 1–1440 and turned into seconds: 0.5 gives 60 and 2000 gives
        // 86400. Both stay inside FromJson's range.
        if (Json.Num(args, "refresh_minutes") is { } minutes) d.RefreshSec = (int)Math.Round(Math.Clamp(minutes, 1, 1440) * 60);
        // "alert": null removes the rule; a missing key keeps the old one.
        if (args.ContainsKey("alert")) d.Alert = args["alert"] is null ? null : CleanAlert(args["alert"]);
        return d;
    }

    static JsonObject CleanAlert(JsonNode? node)
    {
        var op = Json.Str(node, "op");
        var value = Number(node?["value"]);
        // lt and gt need a finite numeric value; change may leave it out.
        if (op is not ("lt" or "gt" or "change") || (op != "change" && value is null))
            throw new ArgumentException("alert geçersiz: {op: 'lt' | 'gt' | 'change', value: sayı, cooldown_min: 15–1440} olmalı.");
        // cooldown_min defaults to 60 and is clamped to 15–1440, so 5 becomes 15.
        var alert = new JsonObject { ["op"] = op, ["cooldown_min"] = (int)Math.Clamp(Json.Num(node, "cooldown_min") ?? 60, 15, 1440) };
        // A value given with change is kept as well.
        if (value is not null) alert["value"] = value;
        return alert;
    }
}
