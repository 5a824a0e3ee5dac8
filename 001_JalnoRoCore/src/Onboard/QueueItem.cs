namespace JalnoRo.Core.Onboard;

/// <summary>Kuyruk öğesi.</summary>
public sealed record QueueItem(
    long Id, string Label, string Kind,
    string? Signature, string? Mcp, string? Prompt,
    string Owner, string OwnerName, string State, DateTime? NotBeforeUtc, int Attempts);
