/*
 * Runs user cards in the background. After a 20-second start delay it loops about once a second,
 * re-reading settings every 30 seconds and doing work only when signed in and not in client mode.
 * Each pass first runs every pending card request and records its outcome. It then runs at most
 * one card whose schedule is due, stretching that schedule by four for cards with five or more
 * consecutive failures. RunNowAsync is the shared path that runs a card, updates the static
 * failure counts and checks alerts.
 */
using System.Collections.Concurrent;
using JalnoRo.Core;
using JalnoRo.Core.Cards;

namespace JalnoRo.Service;

// Kullanıcı Kartları: zamanı gelen görevi çalıştırır, bekleyen talepleri işler ve bildirimleri kontrol eder.
public sealed class CardWorker : BackgroundService
{
    private readonly ILogger<CardWorker> _logger;
    public CardWorker(ILogger<CardWorker> logger) => _logger = logger;

    // uid → ardışık başarısızlık sayısı (bellek; servis yeniden başlayınca sıfırlanır — yeterli korumadır).
    private static readonly ConcurrentDictionary<string, int> Failures = new();

    /// <summary>
    /// Public and static, so it can be called without the worker instance. A success removes the
    /// uid's count and a failure adds one, so five failures in a row reach 5 and trigger backoff.
    /// </summary>
    public static async Task<CardRunResult> RunNowAsync(string uid, CancellationToken ct)
    {
        var res = await CardRunner.RunAsync(uid, ct);
        if (res.Error is null) Failures.TryRemove(uid, out _);
        else Failures.AddOrUpdate(uid, 1, (_, n) => n + 1);
        // Alerts see the same result only after the failure count has been updated.
        await CardAlerts.CheckAsync(uid, res, ct);
        return res;
    }

    const int FailuresBeforeBackoff = 5, BackoffFactor = 4;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch (OperationCanceledException) { return; }
        DateTime lastPrune = DateTime.MinValue;
        DateTime lastSettings = DateTime.MinValue;
        // lastSettings starts at MinValue, so the first pass loads settings at once. Until then,
        // active stays false.
        bool active = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTime.UtcNow - lastSettings > TimeSpan.FromSeconds(30))
                {
                    var st = SettingsStore.Load();
                    active = st.IsSignedIn && !st.IsClient;
                    lastSettings = DateTime.UtcNow;
                }
                if (active)
                {
                    // 1) bekleyen talepler
                    foreach (var (id, uid) in CardRequests.Pending())
                    {
                        var res = await RunNowAsync(uid, ct);
                        CardRequests.Complete(id, res.Value, res.Error);
                    }
                    // 2) zamanı gelenler
                    var now = DateTime.UtcNow;
                    foreach (var d in CardStore.List())
                    {
                        // For example, a uid with 5 or more recorded failures passes factor 4 to
                        // IsDue. With 4 failures or none, it passes 1.
                        int factor = Failures.TryGetValue(d.Uid, out var f) && f >= FailuresBeforeBackoff ? BackoffFactor : 1;
                        if (!CardStore.IsDue(d, now, factor)) continue;
                        await RunNowAsync(d.Uid, ct);
                        break; // döngü başına bir run; sonraki tur yenisini alır
                    }
                    // Because lastPrune starts at MinValue, the first active pass prunes. After
                    // that, pruning happens at most every 5 minutes.
                    if (DateTime.UtcNow - lastPrune > TimeSpan.FromMinutes(5)) { CardRequests.Prune(); lastPrune = DateTime.UtcNow; }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { _logger.LogWarning("Kart çalışanı hatası: {m}", e.Message); }
            // This pause also follows a logged error, so a failing pass repeats at most once a
            // second instead of spinning.
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); } catch (OperationCanceledException) { break; }
        }
    }
}
