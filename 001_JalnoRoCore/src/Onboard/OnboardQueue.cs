using System.Text.Json;

namespace JalnoRo.Core.Onboard;

/// <summary>Yapı analizi bekleyen entegrasyonlar (onboard-queue.json, QueueItem dizisi); dosya yoksa ya da okunamazsa boş.</summary>
public sealed class OnboardQueue(string path)
{
    public IReadOnlyList<QueueItem> Items { get; } = Load(path);

    static List<QueueItem> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<List<QueueItem?>>(File.ReadAllText(path), Json.Options) ?? []).OfType<QueueItem>().ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }
}
