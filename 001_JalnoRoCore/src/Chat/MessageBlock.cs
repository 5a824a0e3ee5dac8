namespace JalnoRo.Core.Chat;

/// <summary>A piece of an assistant reply: streamed text or one tool call with its result.</summary>
public sealed class MessageBlock
{
    public string Type { get; set; } = "text";        // text | tool
    public string? Text { get; set; }
    public string? ToolId { get; set; }
    public string? ToolName { get; set; }
    public string? ToolFriendly { get; set; }
    public string? ToolStatus { get; set; }           // running | done
    public string? ToolSummary { get; set; }
    public string? ToolInput { get; set; }
    public string? ToolResult { get; set; }
    public bool IsError { get; set; }
}
