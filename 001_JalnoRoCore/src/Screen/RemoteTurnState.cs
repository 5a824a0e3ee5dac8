using System.Collections.Generic;

namespace JalnoRo.Core.Screen;

/// <summary>
/// İstemci tarafı gönderimin durumu: başlayan tur, konuşma kimliğinin
/// yayında ortaya çıkması, kimlik gelmeden basılan (bekletilen) İptal ve
/// terk edilen turlar. Kimlik gelince bekletilen İptal çalışır; terk
/// edilmiş bir turun kimliği sonradan gelirse yalnız iptal istenir.
/// Bölgesiz iş parçacığı çekirdeği.
/// </summary>
public sealed class RemoteTurnState
{
    private readonly object _g = new();
    // Terk edilen turların etiketleri: kimlikleri sonradan yayında ortaya
    // çıkarsa iptal istenir (en fazla 32).
    private readonly LinkedList<string> _abandoned = new();
    private string? _ref, _conv;
    private bool _active, _cancelWanted;

    /// <summary>Etkin bir gönderim olup olmadığı.</summary>
    public bool Active { get { lock (_g) return _active; } }

    /// <summary>Etkin gönderimin konuşma kimliği; etkin gönderim yoksa ya
    /// da kimlik henüz gelmediyse null.</summary>
    public string? ConversationId { get { lock (_g) return _active ? _conv : null; } }

    /// <summary>
    /// A new turn drops the previous turn's id and any deferred cancel. The abandoned list is kept,
    /// so late ids from older tabs are still recognised.
    /// </summary>
    public void Begin(string clientRef)
    {
        lock (_g)
        {
            _ref = clientRef;
            _conv = null;
            _active = true;
            _cancelWanted = false;
        }
    }

    /// <summary>Konuşma kimliği yayında ortaya çıktı: etiket etkin
    /// gönderimle eşleşirse kimlik benimsenir (Adopt) ve kimlik gelmeden
    /// basılan İptal bildirilir (CancelNow). Terk edilmiş bir turun
    /// kimliği gelirse yalnız iptal istenir. İlgisiz yayın etkiyi bozmaz.</summary>
    public StartResult Started(string convId, string clientRef)
    {
        // An empty tag or id returns here without taking the lock. The default result is Adopt
        // false and CancelNow false.
        if (string.IsNullOrEmpty(clientRef) || string.IsNullOrEmpty(convId)) return default;
        lock (_g)
        {
            // This is checked before the active-turn match, so a late id for an abandoned turn
            // only asks for a cancel, even while a newer turn is active. Removing the tag makes a
            // repeated id for it return default.
            if (_abandoned.Remove(clientRef)) return new StartResult(false, true);
            if (!_active || clientRef != _ref) return default;
            _conv = convId;
            // Taking the deferred cancel also clears it, so CancelNow is reported only once per
            // turn.
            var now = _cancelWanted;
            _cancelWanted = false;
            return new StartResult(true, now);
        }
    }

    /// <summary>İptal isteği. Etkin gönderim yoksa null. Kimlik biliniyorsa
    /// o döner; bilinmiyorsa İptal bekletilir (kimlik yayına çıkınca
    /// Started bildirir) ve null döner.</summary>
    public string? RequestCancel()
    {
        lock (_g)
        {
            if (!_active) return null;
            if (_conv != null) return _conv;
            _cancelWanted = true;
            return null;
        }
    }

    /// <summary>Çağrının sonucu geldi: konuşma kimliği ya da etiket
    /// karşılığı eşleşiyorsa gönderim bitti.</summary>
    public bool Finished(string convId, string? clientRef)
    {
        lock (_g)
        {
            if (!_active) return false;
            // Before the id arrives, only the tag can match. An empty tag never matches, so a
            // result without a tag ends the turn only by id.
            if (!((_conv != null && convId == _conv)
                  || (!string.IsNullOrEmpty(clientRef) && clientRef == _ref))) return false;
            _active = false;
            _cancelWanted = false;
            return true;
        }
    }

    /// <summary>Çağrı aktarım hatasıyla düştü: konuşma kimliği henüz
    /// gelmemişse yalnız etiket eşleşmesiyle biter; kimlik geldikten
    /// sonraki hata bu yola girmez.</summary>
    public bool Failed(string? clientRef)
    {
        lock (_g)
        {
            // Once the id is known, this path never ends the turn. Only Finished or Abandon can.
            if (!_active || _conv != null || string.IsNullOrEmpty(clientRef) || clientRef != _ref) return false;
            _active = false;
            _cancelWanted = false;
            return true;
        }
    }

    /// <summary>Sekme kapatıldı: tur terk edildi. Konuşma kimliği
    /// biliniyorsa iptal için döner; bilinmiyorsa etiket terk listesine
    /// yazılır ve null döner. Etkin gönderim yoksa null.</summary>
    public string? Abandon()
    {
        lock (_g)
        {
            if (!_active) return null;
            _active = false;
            _cancelWanted = false;
            if (_conv != null) return _conv;
            // Only a turn that has no id yet is remembered. With 32 kept, the 33rd pushes out the
            // oldest.
            if (_ref != null)
            {
                _abandoned.AddLast(_ref);
                while (_abandoned.Count > 32) _abandoned.RemoveFirst();
            }
            return null;
        }
    }

    public readonly record struct StartResult(bool Adopt, bool CancelNow);
}
