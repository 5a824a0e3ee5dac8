namespace JalnoRo.Core.Chat;

/// <summary>One chat, stored as one JSON file by <see cref="ConversationStore"/>.</summary>
public sealed class Conversation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? Title { get; set; }
    public string? Source { get; set; }
    public string? Owner { get; set; }
    public string? OwnerName { get; set; }
    public bool Hidden { get; set; }
    public string? Model { get; set; }
    /// <summary>The CLI's session id; the next turn resumes it.</summary>
    public string? SessionId { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public double TotalCostUsd { get; set; }
    public List<ChatMessage> Messages { get; set; } = new();

    /// <summary>The list entry; <paramref name="running"/> marks a turn in progress.</summary>
    public ConversationSummary ToSummary(bool running = false)
    {
        var last = Messages.LastOrDefault(m => !string.IsNullOrWhiteSpace(m.Text) || m.Blocks.Any(b => b.Type == "text"));
        var preview = last?.Text ?? string.Join(" ", last?.Blocks.Where(b => b.Type == "text").Select(b => b.Text) ?? []);
        return new ConversationSummary
        {
            Id = Id, Title = Title, Owner = Owner, OwnerName = OwnerName, Source = Source, UpdatedAt = UpdatedAt,
            Preview = Json.Truncate(Json.OneLine(preview), 120),
            Running = running || Messages.LastOrDefault()?.Status == "running",
        };
    }
}
