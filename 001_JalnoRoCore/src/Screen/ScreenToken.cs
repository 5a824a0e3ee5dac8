namespace JalnoRo.Core.Screen;

/// <summary>Per-session random token identifying element-id observations that
/// belong to the current app instance, so element IDs spoofed by injected
/// text can be refused.</summary>
public static class ScreenToken
{
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters.
    /// </summary>
    public static string New() =>
        System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Empty or null tokens never match. The constant-time comparison avoids leaking how many
    /// leading characters agree.
    /// </summary>
    public static bool Equal(string a, string b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));
}
