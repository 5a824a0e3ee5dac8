/*
 * Converts a stored content item's metadata to and from the JSON object kept in meta.json. ToJson
 * writes the creation time as a round-trip UTC string and can leave out recipients. FromJson
 * returns null for anything that is not an object or has an invalid uid, and fills defaults for
 * missing fields.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Content;

/// <summary>
/// Bir müşteri içeriğinin kalıcı kimliği + görünürlüğü.
/// 32 hex'lik <see cref="Uid"/>, içeriğin klasör adıdır; meta.json'da da saklanır.
/// </summary>
public sealed class ContentMeta
{
    public string Uid { get; init; } = "";
    public string Name { get; init; } = "";          // dosya adı
    public string? Title { get; init; }              // bildirim metni (en fazla 160 krk)
    public string Mime { get; init; } = "application/octet-stream";
    public long Size { get; init; }
    public List<long> Recipients { get; set; } = [];
    public string? ConversationId { get; init; }
    public DateTime CreatedAt { get; init; }         // UTC

    // ── JSON ────────────────────────────────────────────────────────────────────

    public JsonObject ToJson(bool includeRecipients = true)
    {
        var o = new JsonObject
        {
            ["uid"] = Uid,
            ["name"] = Name,
            ["title"] = Title,
            ["mime"] = Mime,
            ["size"] = Size,
            ["conversation_id"] = ConversationId,
            ["created_at"] = CreatedAt.ToUniversalTime().ToString("o"),
        };
        // When false, the recipients key is absent, and FromJson reads that back as an empty list.
        if (includeRecipients)
        {
            o["recipients"] = new JsonArray(Recipients.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray());
        }

        return o;
    }

    public static ContentMeta? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }

        var uid = Json.Str(o, "uid");
        // Rejecting a malformed uid here keeps it from ever reaching a path combine in
        // ContentStore.
        if (uid is null || !ContentStore.IsValidUid(uid))
        {
            return null;
        }

        // If parsing fails, at stays default(DateTime). RoundtripKind keeps a trailing Z, so the
        // value remains UTC.
        DateTime.TryParse(Json.Str(o, "created_at"), null, DateTimeStyles.RoundtripKind, out var at);
        // Entries that are not numeric, or not positive, become 0 and are filtered out, so [5,
        // "x", -2, 7] yields [5, 7].
        var recips = (o["recipients"] as JsonArray) ?? new JsonArray();
        return new ContentMeta
        {
            Uid = uid,
            Name = Json.Str(o, "name") ?? "dosya",
            Title = Json.Str(o, "title"),
            Mime = Json.Str(o, "mime") ?? "application/octet-stream",
            Size = (long)(Json.Num(o, "size") ?? 0),
            ConversationId = Json.Str(o, "conversation_id"),
            CreatedAt = at,
            Recipients = recips.Select(x => x is JsonValue v && v.TryGetValue<long>(out var id) ? id : (long)0)
                .Where(x => x > 0).ToList(),
        };
    }
}
