/*
 * Reads the administrator's policy from a JSON object into typed fields, then answers questions
 * from it: whether a scope guard applies, which permission mode wins, and which tools are
 * disallowed.
 */
using System.Text.Json.Nodes;

namespace JalnoRo.Core;

/// <summary>The administrator's rules from the relay's device config (<c>policy</c>).</summary>
public sealed class AdminPolicy
{
    public string? Scope { get; set; }
    public bool ScopeGuard { get; set; }
    public bool HideTech { get; set; }
    public bool DataTools { get; set; }
    public bool LockPrompt { get; set; }
    public string? PermissionMode { get; set; }
    public List<string>? Dirs { get; set; }
    public List<string>? Disallowed { get; set; }

    /// <summary>
    /// True only when the flag is on and Scope has non-whitespace text, so a guard with an empty
    /// scope counts as off.
    /// </summary>
    public bool HasScopeGuard => ScopeGuard && !string.IsNullOrWhiteSpace(Scope);

    /// <summary>An administrator-set mode wins over the one the settings ask for.</summary>
    public string EffectivePermissionMode(string? requested)
        => !string.IsNullOrWhiteSpace(PermissionMode) ? PermissionMode! : requested ?? "default";

    /// <summary>
    /// Returns a fresh list each call, so a caller may add to it without changing Disallowed. A
    /// null Disallowed gives an empty list.
    /// </summary>
    public List<string> DisallowedTools() => Disallowed is null ? new() : new(Disallowed);

    public static AdminPolicy? FromJson(JsonNode? node)
    {
        // Anything but a JSON object, including null or an array, gives no policy at all rather
        // than an empty one.
        if (node is not JsonObject o) return null;
        // Items that Json.AsStr turns into null are dropped by OfType, and empty strings are
        // removed too. A missing or non-array value gives null, not an empty list.
        static List<string>? List(JsonNode? n) => (n as JsonArray)?.Select(Json.AsStr).OfType<string>().Where(x => x.Length > 0).ToList();
        // Both the snake_case and the camelCase hide_tech keys are read, and either one being true
        // turns HideTech on.
        return new AdminPolicy
        {
            Scope = Json.Str(o, "scope"),
            ScopeGuard = Json.Bool(o, "scope_guard"),
            HideTech = Json.Bool(o, "hide_tech") || Json.Bool(o, "hideTech"),
            DataTools = Json.Bool(o, "data_tools"),
            LockPrompt = Json.Bool(o, "lock_prompt"),
            PermissionMode = Json.Str(o, "permission_mode"),
            Dirs = List(o["dirs"]),
            Disallowed = List(o["disallowed_tools"]),
        };
    }
}
