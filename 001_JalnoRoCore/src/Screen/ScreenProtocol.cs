using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Screen;

/// <summary>Ekran asistanı paneli ile MCP süreci arasındaki boru protokolü.</summary>
public static class ScreenProtocol
{
    public const string TokenEnv = "JALNORO_SCREEN_TOKEN";
    public const string PipeEnv = "JALNORO_SCREEN_PIPE";
    public const string PidEnv = "JALNORO_SCREEN_PID";
    /// <summary>
    /// Prefix of every pipe name; the rest is 16 random bytes as 32 lowercase hex characters.
    /// </summary>
    public const string PipePrefix = "jalnoro-screen-";

    /// <summary>Rastgele, tahmin edilemez bir boru adı üretir.</summary>
    public static string NewPipeName() => PipePrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Beklenen pid çözülemezse ya da 0 ise eşleşme yoktur.</summary>
    public static bool ServerPidMatches(string? expectedPid, uint actualPid)
        => uint.TryParse(expectedPid, out uint expected) && expected != 0 && expected == actualPid;

    /// <summary>
    /// The arguments are deep-cloned so the request owns its own nodes, and the caller's object can
    /// still be reused or attached elsewhere.
    /// </summary>
    public static JsonObject Request(string token, string tool, JsonObject args) => new()
    {
        ["token"] = token,
        ["tool"] = tool,
        ["args"] = (JsonObject)args.DeepClone(),
    };
}
