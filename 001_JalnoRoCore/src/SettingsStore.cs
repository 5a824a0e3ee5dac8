using System.Text.Json;

namespace JalnoRo.Core;

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON; a cross-process mutex keeps updates whole.</summary>
public static class SettingsStore
{
    public static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json.Options) ?? new AppSettings();
        }
        catch (Exception ex) { Log.Warn("Ayarlar okunamadı: " + ex.Message); }
        return new AppSettings();
    }

    /// <summary>Loads the settings for a turn; the turn itself puts the work folders in place (AppPaths.EnsureWorkDirs).</summary>
    public static AppSettings LoadAndApply() => Load();

    public static void Update(Action<AppSettings> change)
    {
        using var m = new Mutex(false, "jalnoRo-settings-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(FilePath)))[..16]);
        try { m.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { }
        try
        {
            var s = Load();
            change(s);
            Directory.CreateDirectory(AppPaths.DataDir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json.Indented));
            File.Move(tmp, FilePath, true);
        }
        finally { try { m.ReleaseMutex(); } catch (ApplicationException) { } }
    }
}
