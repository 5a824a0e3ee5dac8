/*
 * Defines six check states, from pending and running through the outcomes to skipped.
 */
namespace JalnoRo.Core.Setup;

/// <summary>
/// Pending is first, so it is the enum's default value.
/// </summary>
public enum CheckState { Pending, Running, Ok, Warning, Failed, Skipped }
