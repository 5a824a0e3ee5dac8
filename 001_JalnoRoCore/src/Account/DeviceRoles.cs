/*
 * Keeps this computer's role and its setup name in a two-line file under the data directory: the
 * first line holds the role and the second holds the name. ReadFile parses that file under a lock
 * and caches the pair by the file's last write time, so later calls reuse it until the file
 * changes. Resolve and InstallerName read through that cache. Write normalizes the role, rewrites
 * the file and then stores the role in settings too.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Account;

/// <summary>
/// Bu bilgisayarın rolü (sunucu/istemci) ve kurulumda verilen adı; device-role.txt dosyasında tutulur.
/// </summary>
public static class DeviceRoles
{
    public const string Server = "server";
    public const string Client = "client";

    // Dosya değişmedikçe son okuma önbellekten döner.
    private static readonly object Gate = new();
    /// <summary>
    /// While this equals the file's LastWriteTimeUtc, ReadFile returns _cached without reading the
    /// file.
    /// </summary>
    private static DateTime _stamp;
    private static (string? Role, string? Name) _cached;

    public static string FilePath => System.IO.Path.Combine(JalnoRo.Core.AppPaths.DataDir, "device-role.txt");

    /// <summary>Bilinmeyen ya da boş <paramref name="role"/> yazımları sunucu sayılır.</summary>
    public static string Normalize(string? role) => role?.Trim().ToLowerInvariant() == Client ? Client : Server;

    public static (string? Role, string? Name) ReadFile()
    {
        // The lock covers the whole check-read-store sequence, so the stamp and the cached pair
        // always change together.
        lock (Gate)
        try
        {
            var fi = new FileInfo(FilePath);
            if (!fi.Exists) return (null, null);
            if (fi.LastWriteTimeUtc == _stamp) return _cached;

            var lines = File.ReadAllLines(FilePath);
            // A blank first line gives a null role; anything else goes through Normalize, so "
            // CLIENT " becomes client and "admin" becomes server.
            var role = lines.Length > 0 && lines[0].Trim().Length > 0 ? Normalize(lines[0]) : null;
            string? name = lines.Length > 1 && lines[1].Trim().Length > 0 ? lines[1].Trim() : null;
            _stamp = fi.LastWriteTimeUtc;
            _cached = (role, name);
            return _cached;
        }
        catch { return (null, null); }
    }

    /// <summary>Rol dosyası yoksa ayarlardaki DeviceRole'e düşer.</summary>
    public static string Resolve(AppSettings s)
    {
        // A missing file, a read failure or a blank first line all give a null role here, so the
        // settings value is used after normalizing.
        var role = ReadFile().Role ?? Normalize(s.DeviceRole);
        return role;
    }

    /// <summary>Rol dosyasındaki bilgisayar adı; yoksa null.</summary>
    public static string? InstallerName() => ReadFile().Name;

    public static void Write(string role, string? name)
    {
        role = Normalize(role);
        try
        {
            AppPaths.EnsureDataDirs();
            // Line breaks in the name become spaces, which keeps it on line two; a null name
            // writes an empty line that ReadFile reads back as null.
            File.WriteAllLines(FilePath, new[] { role, (name ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim() });
        }
        catch (Exception ex) { Log.Warn("Rol dosyası yazılamadı: " + ex.Message); }

        // This runs even when the file write failed and was only logged.
        JalnoRo.Core.SettingsStore.Update(x => x.DeviceRole = role);
    }

    /// <summary>Rolün Türkçe görünen adı.</summary>
    public static string Label(string role) => role == Client ? "İstemci" : "Sunucu";
}
