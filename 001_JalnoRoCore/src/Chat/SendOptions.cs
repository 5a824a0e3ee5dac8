using System.Text.Json.Nodes;
using JalnoRo.Core.Screen;
using JalnoRo.Core.Team;

namespace JalnoRo.Core.Chat;

public sealed class ChatEvent
{
    public required string Type { get; init; }
    public required string ConversationId { get; init; }
    public JsonObject Data { get; init; } = new();
}

public sealed class SendOptions
{
    public string? Model { get; init; }

    public string? ClientRef { get; init; }

    public string? Owner { get; init; }

    public string? OwnerName { get; init; }

    public string? OwnerToken { get; init; }

    public TeamAccess? Access { get; init; }

    /// <summary>
    /// Defaults to "local" when the caller names no source.
    /// </summary>
    public string Source { get; init; } = "local";

    public string? ClientInstructions { get; init; }

    public IReadOnlyList<string>? RemoteFileIds { get; init; }

    /// <summary>
    /// Optional callback that receives each outgoing file together with its conversation and
    /// message.
    /// </summary>
    public Func<Conversation, ChatMessage, Attachment, Task>? OnOutFile { get; init; }

    public string? ScheduleTitle { get; init; }

    public string? IntegrationTitle { get; init; }

    public ScreenSessionInfo? Screen { get; init; }

    public string? IntegrationNote { get; init; }

    public bool Classify { get; init; }

    public bool Hidden { get; init; }

    public bool Desktop { get; init; }

    public long? IntegrationId { get; init; }
}
