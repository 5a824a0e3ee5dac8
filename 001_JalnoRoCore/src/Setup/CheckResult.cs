namespace JalnoRo.Core.Setup;

/// <summary>The outcome of one set-up check: its state and the text shown beside it.</summary>
public sealed record CheckResult(CheckState State, string Message);
