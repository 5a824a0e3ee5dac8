/*
 * Holds what the list shows for one conversation, filled by Conversation.ToSummary, which cuts
 * Preview to 120 characters.
 */
namespace JalnoRo.Core.Chat;

/// <summary>A conversation as the list shows it.</summary>
public sealed class ConversationSummary
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Owner { get; set; }
    public string? OwnerName { get; set; }
    public string? Source { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? Preview { get; set; }
    public bool Running { get; set; }
}
