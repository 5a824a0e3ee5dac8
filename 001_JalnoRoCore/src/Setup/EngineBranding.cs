namespace JalnoRo.Core.Setup;

/// <summary>
/// Stamps the brand icon on the engine executable. This build ships no icon resource, so there
/// is nothing to stamp: the stamp is empty (callers then skip branding) and Apply changes nothing.
/// </summary>
public static class EngineBranding
{
    public static string IconStamp() => "";

    /// <summary>True when the file was branded.</summary>
    public static bool Apply(string exePath) => false;
}
