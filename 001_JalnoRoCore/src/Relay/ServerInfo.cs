using System.Text.Json.Nodes;

namespace JalnoRo.Core.Relay;

/// <summary>
/// Bir makinenin (sunucu) ana sayfadaki durumu. <see cref="Machine"/> sunucu
/// kayıtlarında null'dır.
/// </summary>
public sealed record ServerInfo(string Id, string Name, bool Online, bool Active, string? LastSeenAt, string? Machine)
{
    /// <summary>GET /servers dizisinden listeyi ayrıştırır.</summary>
    public static List<ServerInfo> ParseList(JsonNode arr)
    {
        // Anything that is not an array yields an empty list rather than throwing.
        var a = arr as JsonArray ?? new JsonArray();
        // Entries without an id get "" and are then dropped by the Where filter, so every returned
        // item has a non-empty Id. A missing name falls back to "Sunucu".
        return a.Select(x => new ServerInfo(
                Json.Str(x, "id") ?? "",
                Json.Str(x, "name") ?? "Sunucu",
                Json.Bool(x, "online"),
                Json.Bool(x, "active"),
                Json.Str(x, "last_seen_at"),
                Json.Str(x, "machine")))
            .Where(x => x.Id.Length > 0)
            .ToList();
    }

    /// <summary>Harici araçlar için (UE) düz JSON.</summary>
    public JsonObject ToJson() => new JsonObject
    {
        ["id"] = Id, ["name"] = Name, ["online"] = Online, ["active"] = Active,
        ["lastSeenAt"] = LastSeenAt, ["machine"] = Machine,
    };
}
