using JalnoRo.Core.Relay;

namespace JalnoRo.Core.Account;

/// <summary>
/// jalnoRo e-posta/şifre girişinin sonucu. Birden fazla paketli hesap varsa
/// <see cref="Choices"/> dolar; arayüz/CLI kullanıcıya paket seçtirip
/// seçimle yeniden çağırır.
/// </summary>
public sealed record LoginOutcome(bool Ok, string? Error,
    IReadOnlyList<SubscriptionChoice>? Choices = null,
    IReadOnlyList<ServerInfo>? Servers = null)
{
    /// <summary>Birden fazla hesap var: kullanıcı seçim yapacak.</summary>
    public bool NeedsChoice => Choices is { Count: > 0 };
}
