using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

/// <summary>Yapı analizinde bağlantı kurulamadığının kaydı: integrations\{id}\problem.json (neden ve zaman).</summary>
public static class ConnectionProblem
{
    public static readonly string[] Reasons = { "invalid_credentials", "verification_code", "captcha", "unreachable", "other" };

    public static void Write(long integrationId, string reason)
    {
        if (Array.IndexOf(Reasons, reason) < 0) throw new ArgumentException("Geçersiz bağlantı sorunu: " + reason);
        Directory.CreateDirectory(IntegrationStore.Dir(integrationId));
        File.WriteAllText(Path.Combine(IntegrationStore.Dir(integrationId), "problem.json"),
            new JsonObject { ["reason"] = reason, ["at"] = DateTime.UtcNow.ToString("o") }.ToJsonString());
    }
}
