using System.Text.Json.Nodes;
using JalnoRo.Core.Screen;

namespace JalnoRo.Core.Chat;

public sealed class ChatEvent
{
    public required string Type { get; init; }          // turn.started, text.delta, block.added, tool.result, turn.finished, usage.updated
    public required string ConversationId { get; init; }
    public JsonObject Data { get; init; } = new();
}

public sealed class SendOptions
{
    public string? Model { get; set; }

    /// <summary>"local" (this machine's window) or "remote" (a client through the relay); "local" when the caller names none.</summary>
    public string Source { get; set; } = "local";

    public string? Owner { get; set; }          // remote: cihaz sohbetinin sahibi
    public string? OwnerName { get; set; }      // remote: yazanın adı (sohbet bilgisine eklenir)
    public string? OwnerToken { get; set; }

    /// <summary>Uzak ekip üyesinin kendi oturum açmış Windows kullanıcısındaki ekran oturumu; yok/eski istemcide boş.</summary>
    public ScreenSessionInfo? Screen { get; set; }

    public ISessionAccess? Access { get; set; }
    public bool Hidden { get; set; }            // true: sohbet listesinde görünmez
    public string? IntegrationTitle { get; set; } // sistem analizi turu: "🔌 {ad}" başlığı
    public string? IntegrationNote { get; set; }  // sistem bilgisi (kullanıcı geri bildirimi dahil)
    public long? IntegrationId { get; set; }       // analiz edilen tam sistem: yasak araçlar ve secret filtresi için
    public string? ScheduleTitle { get; set; } // zamanlanmış görev turu: sohbet başlığı "⏰ {ad}"; görev kimliği burada tutulmaz (modele ham değer verilmez)
    public bool Classify { get; set; }      // otomatik sınıflama turu: araçlar kapalı, JSON yanıtı bekler
    public bool Desktop { get; set; }       // kullanıcı masaüstü Sohbet ekranından yazıyor
    public string? ClientRef { get; set; }
    public string? ReplyToMessageId { get; set; }
    public string? ClientInstructions { get; set; } // uzaktan gelen kişiye özel talimatlar
    public IReadOnlyList<string>? RemoteFileIds { get; set; } // ek dosyaların gateway'deki kimlikleri (gateway assigned); bildirim eki işareti süreç dışı turda buradan okunur

    /// <summary>
    /// Optional callback that receives each outgoing file together with its conversation and
    /// message.
    /// </summary>
    public Func<Conversation, ChatMessage, Attachment, Task>? OnOutFile { get; set; }
}
