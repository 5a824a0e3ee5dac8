using System.Security.Cryptography;
using System.Text;

namespace JalnoRo.Core;

/// <summary>
/// Encrypts secrets kept in settings with a key that never leaves this machine's data folder
/// (AES-GCM; the key file is created on first use).
/// </summary>
public static class SecretProtector
{
    const string Prefix = "v1:";
    static string KeyPath => Path.Combine(AppPaths.DataDir, "secret.key");

    public static string? Protect(string? plain)
    {
        if (plain is null) return null;
        var data = Encoding.UTF8.GetBytes(plain);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(Key(), 16)) aes.Encrypt(nonce, data, cipher, tag);
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>The plain text, or null when the value is empty or was not protected on this machine.</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            var all = Convert.FromBase64String(stored[Prefix.Length..]);
            var plain = new byte[all.Length - 28];
            using var aes = new AesGcm(Key(), 16);
            aes.Decrypt(all.AsSpan(0, 12), all.AsSpan(28), all.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    static readonly object Gate = new();

    static byte[] Key()
    {
        lock (Gate)
        {
            if (File.Exists(KeyPath)) return Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
            Directory.CreateDirectory(AppPaths.DataDir);
            var key = RandomNumberGenerator.GetBytes(32);
            var tmp = KeyPath + "." + Environment.ProcessId;
            File.WriteAllText(tmp, Convert.ToBase64String(key));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Another process may have written its key first; the one that landed is the one used.
            try { File.Move(tmp, KeyPath, false); } catch (IOException) { File.Delete(tmp); }
            return Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
        }
    }
}
