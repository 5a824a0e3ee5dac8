/*
 * Builds Signature objects from a JSON array of entries, keeping each entry that has a slug and a
 * name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

public sealed record DetectRule(string Type, string Pattern);   // type lower-cased at parse

public sealed class Signature
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? McpSlug { get; set; }
    public string? DbType { get; set; }
    public string? AnalysisPrompt { get; set; }
    public List<DetectRule> Rules { get; set; } = new();

    /// <summary>Parse signature entries, skipping malformed ones (missing slug/name dropped;
    /// rules with empty type/pattern dropped).</summary>
    public static List<Signature> Parse(JsonNode? arr)
    {
        var list = new List<Signature>();
        // Input that is null or not an array yields an empty list rather than an error.
        if (arr is not JsonArray ja) return list;
        foreach (JsonNode? e in ja)
        {
            if (e is not JsonObject) continue;
            string? slug = Json.Str(e, "slug")?.Trim();
            string? name = Json.Str(e, "name")?.Trim();
            // Slug and name are trimmed first, so whitespace-only values count as missing. Kind
            // defaults to "", and the other optional fields stay null and untrimmed.
            if (string.IsNullOrEmpty(slug) || string.IsNullOrEmpty(name)) continue;
            var s = new Signature
            {
                Slug = slug, Name = name,
                Kind = Json.Str(e, "kind") ?? "",
                McpSlug = Json.Str(e, "mcp_slug"),
                DbType = Json.Str(e, "db_type"),
                AnalysisPrompt = Json.Str(e, "analysis_prompt"),
            };
            // A missing or non-array "detect" keeps the signature with no rules.
            if (e["detect"] is JsonArray detect)
            {
                foreach (JsonNode? r in detect)
                {
                    // Type is lower-cased while the pattern keeps its case.
                    string t = (Json.Str(r, "type") ?? "").Trim().ToLowerInvariant();
                    string p = (Json.Str(r, "pattern") ?? "").Trim();
                    if (t.Length > 0 && p.Length > 0) s.Rules.Add(new DetectRule(t, p));
                }
            }
            list.Add(s);
        }
        return list;
    }
}
