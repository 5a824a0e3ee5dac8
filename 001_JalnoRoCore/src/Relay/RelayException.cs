/*
 * Carries a relay 4xx status with its message. Detail is the text after the first "): ", and
 * UserMessage swaps in fixed text when NotJson is set.
 */
namespace JalnoRo.Core.Relay;

/// <summary>Aracı sunucusu 4xx yanıt verdi. Detail sunucunun kullanıcıya gösterilebilir açıklaması.</summary>
public sealed class RelayException : Exception
{
    public const string UnexpectedText = "Sunucudan beklenmeyen bir yanıt geldi. Biraz sonra tekrar deneyin.";

    public int StatusCode { get; }

    public bool NotJson { get; init; }

    public RelayException(int status, string message) : base(message) => StatusCode = status;

    // İletideki ilk "): " sonrası açıklamadır
    public string Detail
    {
        get
        {
            var i = Message.IndexOf("): ", StringComparison.Ordinal);
            // For example, "POST /x (400): bad" gives "bad". Because i must be greater than 0, a
            // message starting with "): " stays whole.
            return i > 0 ? Message[(i + 3)..] : Message;
        }
    }

    public string UserMessage => NotJson ? UnexpectedText : Detail;
}
