using System.Text.Json.Nodes;

namespace JalnoRo.Core.Relay;

/// <summary>
/// Sunucudan gelen bir komut. Otoriter durum sunucuda; ajan komutu alır, çalıştırır
/// ve sonucu geri gönderir. <see cref="Payload"/> komut tipine göre şekillenir.
/// </summary>
public sealed class RelayCommand
{
    public long Id { get; set; }
    public string Type { get; set; } = "";
    /// <summary>
    /// Defaults to an empty object so handlers can read fields without a null check; which fields
    /// exist depends on Type.
    /// </summary>
    public JsonObject Payload { get; set; } = new JsonObject();
}

/// <summary>Komut dizisi + yeni config revizyonu (fetch etiketi) birlikte.</summary>
public sealed record PollResult(List<RelayCommand> Commands, long? ConfigRev);
