/*
 * Holds one subscription's id, package, status and device counts.
 */
namespace JalnoRo.Core.Account;

public sealed record SubscriptionChoice(long Id, string Package, string Status, int Devices, int MaxDevices);
