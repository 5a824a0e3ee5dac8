using System;
using System.Collections.Generic;

namespace JalnoRo.Core.Screen;

/// <summary>
/// Ekran katmanının çağrı hafızası: en son ilan edilen kart çağrısı ve
/// iptal edilmiş çağrılar (sınırlı küme). Bölgesiz çekirdek.
/// </summary>
public sealed class PanelCardCalls
{
    /// <summary>İptal kümesinin üst sınırı: aşılınca en eski kayıt düşer,
    /// böylece uzun oturumda bellek büyümez.</summary>
    public const int MaxCanceled = 256;

    private readonly object _g = new();
    private string? _announced;
    private readonly LinkedList<string> _canceled = new();

    /// <summary>İptal kümesindeki çağrı sayısı.</summary>
    public int CanceledCount { get { lock (_g) return _canceled.Count; } }

    /// <summary>Panele basılan kartın çağrısını ilan et.</summary>
    public void Announce(string? call)
    {
        lock (_g) _announced = call;
    }

    /// <summary>İlan edilen çağrıyı al ve ilanı temizle; ilan yoksa null.</summary>
    public string? TakeAnnounced()
    {
        lock (_g)
        {
            // Reading and clearing under one lock means two callers never both take the same
            // announcement.
            var c = _announced;
            _announced = null;
            return c;
        }
    }

    /// <summary>Çağrıyı iptal kümesine ekle; zaten varsa bir şey yapma.
    /// Küme sınırı aşılınca en eski kayıt düşer.</summary>
    public void Cancel(string call)
    {
        lock (_g)
        {
            // The duplicate check keeps one entry per call, so a repeated cancel never pushes
            // older entries out. Contains scans up to 256 entries.
            if (_canceled.Contains(call)) return;
            _canceled.AddLast(call);
            while (_canceled.Count > MaxCanceled) _canceled.RemoveFirst();
        }
    }

    /// <summary>Bu çağrı iptal edilmiş mi.</summary>
    public bool IsCanceled(string? call)
    {
        // A null call is answered without taking the lock.
        if (call == null) return false;
        lock (_g) return _canceled.Contains(call);
    }

    /// <summary>Kartın çağrısı yeni çağrıdan farklı mı (ikisi de doluysa).</summary>
    public static bool IsStale(string? cardCall, string newCall)
    {
        // A null on either side counts as not stale.
        return cardCall != null && newCall != null && cardCall != newCall;
    }

    /// <summary>İlanı ve iptal kümesini temizle.</summary>
    public void Reset()
    {
        lock (_g)
        {
            _announced = null;
            _canceled.Clear();
        }
    }
}
