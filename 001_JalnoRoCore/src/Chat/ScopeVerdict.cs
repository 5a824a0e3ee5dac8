namespace JalnoRo.Core.Chat;

/// <summary>The scope guard's answer for one request.</summary>
public sealed record ScopeVerdict(bool Allow, string Reason);
