using System.Text.Json.Nodes;

namespace JalnoRo.Core.Update;

/// <summary>
/// Files in <see cref="UpdateService.UpdatesDir"/> through which the apps and the service's UpdateWorker
/// share update state: status.json (service → apps), request (an app asks for an update now),
/// relaunch.json (sessions to reopen after the installer), tray-&lt;session&gt; (the app sits idle in
/// that session's tray; written by the app, removed when it becomes active or closes).
/// </summary>
public static class UpdateCoordinator
{
    static string StatusFile => Path.Combine(UpdateService.UpdatesDir, "status.json");
    static string RequestFile => Path.Combine(UpdateService.UpdatesDir, "request");
    static string RelaunchFile => Path.Combine(UpdateService.UpdatesDir, "relaunch.json");
    static string TrayFile(int session) => Path.Combine(UpdateService.UpdatesDir, $"tray-{session}");

    public static void WriteStatus(string stage, string? version, double? percent, string message) => Write(StatusFile,
        new JsonObject { ["stage"] = stage, ["version"] = version, ["percent"] = percent, ["message"] = message, ["at"] = DateTime.UtcNow });

    public static JsonNode? ReadStatus() => Read(StatusFile);

    public static bool IsRequested() => File.Exists(RequestFile);
    public static void ClearRequest() => Delete(RequestFile);

    public static bool IsTrayIdle(int session) => File.Exists(TrayFile(session));

    /// <summary>Sessions whose app is in use (not idle in the tray).</summary>
    public static List<int> OpenSessions(IEnumerable<int> sessions, Func<int, bool> isTrayIdle)
        => sessions.Where(s => !isTrayIdle(s)).ToList();

    public static void WriteRelaunch(IEnumerable<int> sessions)
        => Write(RelaunchFile, new JsonObject { ["sessions"] = new JsonArray(sessions.Select(s => (JsonNode)s).ToArray()) });

    /// <summary>Reads and removes the sessions saved before the installer ran.</summary>
    public static List<int> TakeRelaunch()
    {
        var list = (Read(RelaunchFile)?["sessions"] as JsonArray ?? [])
            .Select(n => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0).Where(s => s > 0).ToList();
        Delete(RelaunchFile);
        return list;
    }

    /// <summary>True once when the app sat idle in that session's tray: it is reopened with --tray.</summary>
    public static bool TakeTraySession(int session)
    {
        var idle = IsTrayIdle(session);
        Delete(TrayFile(session));
        return idle;
    }

    static void Write(string path, JsonObject o)
    {
        try
        {
            Directory.CreateDirectory(UpdateService.UpdatesDir);
            File.WriteAllText(path + ".tmp", o.ToJsonString());
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception e) { Log.Warn("Güncelleme durumu yazılamadı: " + e.Message); }
    }

    static JsonNode? Read(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    static void Delete(string path) { try { File.Delete(path); } catch { } }
}
