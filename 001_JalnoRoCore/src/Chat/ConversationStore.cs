using System.Collections.Concurrent;
using System.Text.Json;

namespace JalnoRo.Core.Chat;

/// <summary>
/// One JSON file per conversation in <see cref="AppPaths.ConversationsDir"/>. A turn holds
/// "&lt;id&gt;.lock" open exclusively, so the app and the service never run the same conversation.
/// </summary>
public static class ConversationStore
{
    static readonly ConcurrentDictionary<string, byte> HeldHere = new();
    static readonly object Gate = new();

    /// <summary>Ids are file names: letters, digits, '-' and '_' only (relay input reaches here).</summary>
    static bool ValidId(string? id) => id is { Length: > 0 and <= 80 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    static string FileOf(string id) => Path.Combine(AppPaths.ConversationsDir, id + ".json");
    static string LockOf(string id) => Path.Combine(AppPaths.ConversationsDir, id + ".lock");

    public static Conversation? Get(string id)
    {
        if (!ValidId(id) || !File.Exists(FileOf(id))) return null;
        try
        {
            lock (Gate) return JsonSerializer.Deserialize<Conversation>(File.ReadAllText(FileOf(id)), Json.Options);
        }
        catch (Exception e) { Log.Warn($"Sohbet okunamadı ({id}): {e.Message}"); return null; }
    }

    public static void Save(Conversation c)
    {
        if (!ValidId(c.Id)) throw new ArgumentException("Geçersiz sohbet kimliği.");
        Directory.CreateDirectory(AppPaths.ConversationsDir);
        lock (Gate)
        {
            // Write then replace, so a reader in another process never sees half a file.
            var tmp = FileOf(c.Id) + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(c, Json.Options));
            File.Move(tmp, FileOf(c.Id), true);
        }
    }

    /// <summary>Newest first; <paramref name="owner"/> null lists every owner.</summary>
    public static List<ConversationSummary> List(string? owner, bool includeHidden)
    {
        if (!Directory.Exists(AppPaths.ConversationsDir)) return new();
        return Directory.GetFiles(AppPaths.ConversationsDir, "*.json")
            .Select(f => Get(Path.GetFileNameWithoutExtension(f)))
            .OfType<Conversation>()
            .Where(c => (includeHidden || !c.Hidden) && (owner is null || c.Owner == owner))
            .OrderByDescending(c => c.UpdatedAt)
            .Select(c => c.ToSummary())
            .ToList();
    }

    /// <summary>Removes the conversation with its uploads and outbox; the caller holds its lock.</summary>
    public static void Delete(string id)
    {
        if (!ValidId(id)) return;
        lock (Gate) File.Delete(FileOf(id));
        foreach (var d in new[] { AppPaths.UploadsDir(id), AppPaths.OutboxDir(id) })
            try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch (IOException) { }
    }

    /// <summary>The conversation's cross-process lock, or null when someone else holds it.</summary>
    public static IDisposable? TryLock(string id)
    {
        if (!ValidId(id)) return null;
        Directory.CreateDirectory(AppPaths.ConversationsDir);
        if (!HeldHere.TryAdd(id, 0)) return null;
        try
        {
            var fs = new FileStream(LockOf(id), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new Held(id, fs);
        }
        catch (IOException) { HeldHere.TryRemove(id, out _); return null; }
        catch (UnauthorizedAccessException) { HeldHere.TryRemove(id, out _); return null; }
    }

    /// <summary>True when another process holds the lock of this conversation.</summary>
    public static bool IsLockedElsewhere(string id)
    {
        if (!ValidId(id) || HeldHere.ContainsKey(id) || !File.Exists(LockOf(id))) return false;
        try { using var fs = new FileStream(LockOf(id), FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (FileNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    sealed class Held(string id, FileStream fs) : IDisposable
    {
        int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            fs.Dispose();
            HeldHere.TryRemove(id, out _);
        }
    }
}
