namespace JalnoRo.Core.Chat;

/// <summary>A user or assistant message; an assistant reply is made of blocks.</summary>
public sealed class ChatMessage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Role { get; set; } = "user";        // user | assistant
    public string? Text { get; set; }
    public string? Source { get; set; }
    public string Status { get; set; } = "done";      // running | done | error | cancelled
    public string? Error { get; set; }
    public List<Attachment> Attachments { get; set; } = new();
    public List<MessageBlock> Blocks { get; set; } = new();
    public double? CostUsd { get; set; }
    public long? DurationMs { get; set; }
}
