/*
 * Immutable record pairing a database server's type with its instance name.
 */
namespace JalnoRo.Core.Onboard;

public sealed record DbServer(string Type, string Instance);
