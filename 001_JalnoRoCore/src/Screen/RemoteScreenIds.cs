using System;
using System.Security.Cryptography;

namespace JalnoRo.Core.Screen;

/// <summary>
/// Uzak ekran köprüsünün kimlikleri. Oturum kimliği, anahtar ve çağrı
/// etiketi rastgele küçük harfli hex olarak üretilir; şekil denetimi:
/// kimlik/anahtar/çağrı etiketi 32/64/32 hex. Karşılaştırma
/// ScreenToken.Equal ile yapılır.
/// </summary>
public static class RemoteScreenIds
{
    public static string NewSid() => Hex(16);
    public static string NewKey() => Hex(32);
    public static string NewCall() => Hex(16);

    public static bool IsSid(string? v) => IsHex(v, 32);
    public static bool IsKey(string? v) => IsHex(v, 64);
    public static bool IsCall(string? v) => IsHex(v, 32);

    public static bool Equal(string? a, string? b) => ScreenToken.Equal(a, b);

    /// <summary>
    /// Each byte becomes two hex characters: 16 bytes give 32 and 32 bytes give 64, matching the
    /// shape checks. The result is lowercased because IsHex rejects upper case.
    /// </summary>
    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static bool IsHex(string? v, int len)
    {
        if (v == null || v.Length != len) return false;
        // Upper-case hex fails this check, so ids must arrive in lower case.
        foreach (var c in v)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }
}
