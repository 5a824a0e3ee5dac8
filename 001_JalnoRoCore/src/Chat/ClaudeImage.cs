namespace JalnoRo.Core.Chat;

/// <summary>An image sent inline with the prompt.</summary>
public sealed class ClaudeImage
{
    public string MediaType { get; set; } = "image/png";
    public string Base64 { get; set; } = "";
}
