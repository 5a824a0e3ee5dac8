using System.Text.Json.Nodes;

namespace JalnoRo.Core.Chat;

/// <summary>What a CLI run ended with, read from its final "result" event.</summary>
public sealed class ClaudeTurnResult
{
    public string? SessionId { get; set; }
    public string? ResultText { get; set; }
    public bool IsError { get; set; }
    public double? CostUsd { get; set; }
    public long? DurationMs { get; set; }
    /// <summary>The last rate_limit_info the CLI reported (subscription usage), if any.</summary>
    public JsonNode? RateLimitInfo { get; set; }
    public int ExitCode { get; set; }
    public string? StdErr { get; set; }
    public bool Cancelled { get; set; }
    public bool Stalled { get; set; }
}
