using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Mcp;

/// <summary>A provider with its parsed spec, its files and any values.</summary>
public sealed class McpItem
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Every spec field that InstallHash reads decides reinstallation, so editing package, git,
    /// python, with, bin, version, module, extras or entry changes the fingerprint.
    /// </summary>
    public JsonObject Spec { get; set; } = new();
    public List<string> Files { get; set; } = new();
    public Dictionary<string, string> Values { get; set; } = new();

    /// <summary>
    /// A spec without a kind yields an empty string, never null.
    /// </summary>
    public string Kind => Json.Str(Spec, "kind") ?? "";
    /// <summary>
    /// A blank or whitespace-only version reads as null, so callers see no version rather than an
    /// empty string.
    /// </summary>
    public string? Version => string.IsNullOrWhiteSpace(Json.Str(Spec, "version")) ? null : Json.Str(Spec, "version");

    /// <summary>Changes whenever anything that decides how the runtime is provisioned changes.</summary>
    public string InstallHash => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|",
        Kind, Json.Str(Spec, "package"), Json.Str(Spec, "git"), Json.Str(Spec, "python"),
        Spec["with"]?.ToJsonString(), Json.Str(Spec, "bin"), Json.Str(Spec, "version"), Json.Str(Spec, "module"), Json.Str(Spec, "extras"), Json.Str(Spec, "entry")))))[..16];
}
