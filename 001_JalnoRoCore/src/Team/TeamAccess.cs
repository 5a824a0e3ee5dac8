/*
 * TeamAccess is built from a team JSON object and decides which conversations this device may see
 * or edit. It first maps each conversation's stored owner to an effective user id: an empty owner
 * becomes DefaultOwner, and a legacy key is swapped for the user id it maps to. The same mapping
 * labels summaries and conversation nodes as mine, shared or read-only. TeamStore keeps the raw
 * team JSON in a disk file behind one lock. MigrateOwners rewrites stored conversations whose
 * owner does not start with 'u' to their effective owner.
 */
using JalnoRo.Core.Chat;

namespace JalnoRo.Core.Team;

/// <summary>v1.13.0: Ekip üyesi bilgisi.</summary>
public sealed class TeamMember
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public bool Owner { get; set; }
    public bool ShareAll { get; set; }
}

/// <summary>v1.13.0: Bu cihazın ekip görünürlüğü (yalnızca kendi + izin verenler).</summary>
public sealed class TeamAccess : ISessionAccess
{
    public string Self { get; set; } = "";
    public bool All { get; set; }
    public HashSet<string> Owners { get; set; } = new();
    public HashSet<string> Convs { get; set; } = new();
    /// <summary>
    /// Only EffectiveOwner reads this map, and it applies it once, so a mapped value is never
    /// looked up again.
    /// </summary>
    public Dictionary<string, string> Legacy { get; set; } = new();   // cihaz-XX → uid
    public string? DefaultOwner { get; set; }
    public List<TeamMember> Members { get; set; } = new();

    public static TeamAccess? FromJson(System.Text.Json.Nodes.JsonNode? n)
    {
        // A non-object node or a missing or empty "self" yields null, which callers get instead of
        // a half-filled access object.
        if (n is not System.Text.Json.Nodes.JsonObject o || string.IsNullOrEmpty(Json.Str(o, "self"))) return null;
        var a = new TeamAccess { Self = Json.Str(o, "self")!, All = Json.Bool(o, "all"), DefaultOwner = Json.Str(o, "default_owner") };
        // A missing or non-array "owners" falls back to an empty array, and entries for which
        // Json.AsStr gives null are skipped; "convs" and "legacy" values are read the same way.
        foreach (System.Text.Json.Nodes.JsonNode? x in o["owners"] as System.Text.Json.Nodes.JsonArray ?? new())
            if (Json.AsStr(x) is { } v) a.Owners.Add(v);
        foreach (System.Text.Json.Nodes.JsonNode? x in o["convs"] as System.Text.Json.Nodes.JsonArray ?? new())
            if (Json.AsStr(x) is { } v) a.Convs.Add(v);
        if (o["legacy"] is System.Text.Json.Nodes.JsonObject lg)
            foreach (var kv in lg) if (Json.AsStr(kv.Value) is { } v) a.Legacy[kv.Key] = v;
        foreach (System.Text.Json.Nodes.JsonNode? x in o["members"] as System.Text.Json.Nodes.JsonArray ?? new())
        {
            var id = Json.Str(x, "id");
            // Members without an id are dropped, and a missing name falls back to the id.
            if (id is null) continue;
            a.Members.Add(new TeamMember
            {
                Id = id, Name = Json.Str(x, "name") ?? id, Email = Json.Str(x, "email"),
                Owner = Json.Bool(x, "owner"), ShareAll = Json.Bool(x, "shareAll")
            });
        }
        return a;
    }

    /// <summary>Bu ekip düzeni: sahipsiz sohbetler ekip varsayılanına aittir.</summary>
    public string? EffectiveOwner(string? owner)
    {
        // DefaultOwner may itself be null, so the result can stay null. For example, with Legacy
        // mapping "d1" to "u7", owner "d1" gives "u7", and an unmapped "u3" is returned unchanged.
        if (string.IsNullOrEmpty(owner)) return DefaultOwner;
        return Legacy.TryGetValue(owner, out var uid) ? uid : owner;
    }

    public bool CanSee(string convId, string? owner)
    {
        var o = EffectiveOwner(owner);
        // A conversation whose effective owner is null can still be visible, but only through All
        // or an explicit entry for its id in Convs.
        return All || o == Self || (o is not null && Owners.Contains(o)) || Convs.Contains(convId);
    }

    public bool CanSee(Conversation c) => CanSee(c.Id, c.Owner);
    /// <summary>
    /// All widens reading only: writing needs the effective owner to be Self.
    /// </summary>
    public bool CanWrite(Conversation c) => EffectiveOwner(c.Owner) == Self;
    /// <summary>
    /// A null or unknown uid gets the fixed label "Ekip üyesi".
    /// </summary>
    public string NameOf(string? uid) => Members.FirstOrDefault(m => m.Id == uid)?.Name ?? "Ekip üyesi";

    public System.Text.Json.Nodes.JsonObject Decorate(ConversationSummary s)
    {
        var o = Json.ToNode(s).AsObject();
        var eff = EffectiveOwner(s.Owner);
        o["owner"] = eff;
        o["ownerName"] = NameOf(eff);
        // mine and shared are always opposites, both derived from the effective owner.
        o["mine"] = eff == Self;
        o["shared"] = eff != Self;
        return o;
    }

    public void DecorateConversation(System.Text.Json.Nodes.JsonObject node, Conversation c)
    {
        var eff = EffectiveOwner(c.Owner);
        node["owner"] = eff;
        node["ownerName"] = NameOf(eff);
        node["mine"] = eff == Self;
        // readOnly is exactly the negation of CanWrite for the same conversation.
        node["readOnly"] = eff != Self;
    }

    /// <summary>
    /// isOwner reports the All flag, while shareAll comes from the caller rather than from any
    /// member entry.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject MembersNode(bool shareAll) => new()
    {
        ["me"] = Self,
        ["isOwner"] = All,
        ["shareAll"] = shareAll,
        ["members"] = new System.Text.Json.Nodes.JsonArray(Members.Select(m => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = m.Id, ["name"] = m.Name, ["email"] = m.Email,
            ["owner"] = m.Owner, ["shareAll"] = m.ShareAll, ["me"] = m.Id == Self
        }).ToArray())
    };
}

/// <summary>v1.13.0: Ekip bilgisi diskte önbelleğe alınır — merkez geçici olarak ulaşılamasa bile görünürlük gerçek kalır.</summary>
public static class TeamStore
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "team.json");
    private static readonly object Gate = new();

    public static void Save(System.Text.Json.Nodes.JsonNode team, bool shareAll)
    {
        lock (Gate)
        {
            try
            {
                AppPaths.EnsureDataDirs();
                var o = new System.Text.Json.Nodes.JsonObject
                {
                    ["team"] = team.DeepClone(), ["share_all"] = shareAll, ["at"] = DateTime.UtcNow
                };
                // The JSON goes to a temporary file first and is then moved over the old one, so
                // Load never reads a half-written file.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, o.ToJsonString());
                File.Move(tmp, FilePath, true);
            }
            catch (Exception ex) { Log.Warn("Ekip bilgisi kaydedilemedi: " + ex.Message); }
        }
    }

    public static (TeamAccess? access, bool shareAll) Load()
    {
        lock (Gate)
        {
            try
            {
                // A missing file, a read error or bad JSON all give (null, false). A stored team
                // that FromJson rejects gives a null access with the saved share flag.
                if (!File.Exists(FilePath)) return (null, false);
                var o = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(FilePath));
                return (TeamAccess.FromJson(o?["team"]), Json.Bool(o, "share_all"));
            }
            catch { return (null, false); }
        }
    }

    public static void Clear()
    {
        // Deletion errors are ignored, and the lock keeps deletion from overlapping with Save or
        // Load.
        lock (Gate) { try { File.Delete(FilePath); } catch { } }
    }

    /// <summary>Eski düzenden (cihaz kimliği sahip) kalan sohbetlerin sahibini ekip kullanıcısı yapar.</summary>
    public static int MigrateOwners(TeamAccess access)
    {
        // With no default owner, empty owners would stay null, so nothing is migrated.
        if (access.DefaultOwner is null) return 0;
        var n = 0;
        foreach (ConversationSummary s in ConversationStore.List(null, false))
        {
            // The summary check is a quick filter. The owner is checked again after locking,
            // because the stored conversation may have changed.
            if (s.Owner is not null && s.Owner.StartsWith('u')) continue;
            using var lock_ = ConversationStore.TryLock(s.Id);
            // Conversations already locked elsewhere are skipped and remain for a later run.
            if (lock_ is null) continue;
            var c = ConversationStore.Get(s.Id);
            if (c is null || (c.Owner is not null && c.Owner.StartsWith('u'))) continue;
            // An owner that is neither empty nor in Legacy stays as it is, but the conversation is
            // still saved and counted.
            c.Owner = access.EffectiveOwner(c.Owner);
            c.OwnerName = access.NameOf(c.Owner);
            ConversationStore.Save(c);
            n++;
        }
        if (n > 0) Log.Info($"Ekip: {n} eski sohbetin sahibi kullanıcıya taşındı.");
        return n;
    }
}
