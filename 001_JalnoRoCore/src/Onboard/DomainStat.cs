/*
 * Immutable per-domain record of a visit count, a day count and a login-trace flag.
 */
namespace JalnoRo.Core.Onboard;

public sealed record DomainStat(int Visits, int Days, bool LoginTrace);
