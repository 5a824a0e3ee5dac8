/*
 * Holds screen-session values; the default Pid of 0 never passes ServerPidMatches.
 */
namespace JalnoRo.Core.Screen;

public sealed record ScreenSessionInfo(string Token, string Pipe, string Exe, string TargetLabel, int Pid = 0, bool Remote = false);
