using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

/// <summary>
/// The per-run secrets file named by JALNORO_SECRETS: {"integrations":{"&lt;id&gt;":{label,kind,values}}}.
/// Scripts read it; it exists only while one turn or card run lasts.
/// </summary>
public static class IntegrationSecrets
{
    static string Dir => Path.Combine(AppPaths.DataDir, "secrets");

    /// <summary>Writes the file (only <paramref name="integrationId"/>'s entry when given); null when there is nothing to write.</summary>
    public static string? Write(IEnumerable<IntegrationSecret> secrets, long? integrationId = null)
    {
        var all = new JsonObject();
        foreach (var x in secrets.Where(x => integrationId is null || x.Id == integrationId))
            all[x.Id.ToString()] = new JsonObject
            {
                ["label"] = x.Label, ["kind"] = x.Kind,
                ["values"] = new JsonObject(x.Values.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            };
        if (all.Count == 0) return null;
        Directory.CreateDirectory(Dir);
        var path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".json");
        // Owner-only from the start on Unix; on Windows the data folder's ACL applies.
        using (var f = OperatingSystem.IsWindows() ? new FileStream(path, FileMode.CreateNew)
                   : new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
        using (var w = new StreamWriter(f)) w.Write(new JsonObject { ["integrations"] = all }.ToJsonString());
        return path;
    }

    public static void Delete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); } catch (Exception e) { Log.Warn("Bağlantı bilgisi dosyası silinemedi: " + e.Message); }
    }
}
