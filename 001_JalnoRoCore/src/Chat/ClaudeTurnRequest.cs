namespace JalnoRo.Core.Chat;

/// <summary>One run of the CLI in print mode.</summary>
public sealed class ClaudeTurnRequest
{
    public string Prompt { get; set; } = "";
    public List<ClaudeImage> Images { get; set; } = new();
    public string? ResumeSessionId { get; set; }
    public string? Model { get; set; }
    public string? AppendSystemPrompt { get; set; }
    public string? PermissionMode { get; set; }
    public List<string> DisallowedTools { get; set; } = new();
    public List<string> AddDirs { get; set; } = new();
    public string? McpConfigPath { get; set; }
    /// <summary>Servers in the MCP config; their tools are allowed without a prompt.</summary>
    public List<string> McpServers { get; set; } = new();
    /// <summary>Extra environment for this run only.</summary>
    public Dictionary<string, string> Env { get; set; } = new();
}
