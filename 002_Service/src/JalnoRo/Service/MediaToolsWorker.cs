/*
 * Retries setting up the Python environment and downloading FFmpeg and Whisper in the background.
 * Python is set up whenever the machine is not in client mode, even without sign-in, while the
 * media tools need sign-in as well. A Python failure is caught locally, so the media tool check
 * still runs in the same pass. Any failure shortens the next wait from six hours to one.
 */
using JalnoRo.Core;
using JalnoRo.Core.Media;
using JalnoRo.Core.Setup;

namespace JalnoRo.Service;

/// <summary>
/// Python ortamı, Whisper ve FFmpeg yokken kurmayı/indirmeyi yeniden dener. Açılıştan 5 dakika sonra,
/// ardından her 6 saatte bir (hata olursa 1 saat sonra) kontrol eder — yalnızca eksik biri varsa indirir.
/// </summary>
public sealed class MediaToolsWorker : BackgroundService
{
    static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(5);
    static readonly TimeSpan RetryDelay = TimeSpan.FromHours(1);
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(FirstDelay, ct); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Each pass starts at the 6-hour interval, and a failure lowers the wait to RetryDelay
            // for that pass only.
            var wait = CheckInterval;
            try
            {
                var s = SettingsStore.Load();

                // Python ortamı — ilk kurulum her zaman aktif oturum açmadan yapılır.
                if (!s.IsClient && !PythonRuntime.IsReady)
                {
                    try
                    {
                        Log.Info("Python ortamı arka planda kuruluyor…");
                        // The exception filter lets cancellation through to the outer handler,
                        // which ends the loop.
                        await PythonRuntime.EnsureAsync(null, ct);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        Log.Warn("Python ortamı kurulamadı (1 saat sonra yeniden denenecek): " + e.Message);
                        wait = RetryDelay;
                    }
                }

                // Video araçları yalnızca oturum açıkken
                if (s.IsSignedIn && !s.IsClient)
                {
                    if (!MediaTools.HasFfmpeg || !MediaTools.HasWhisper)
                    {
                        Log.Info("Video analiz araçları arka planda indiriliyor…");
                        // Both calls run, in this order, when either tool is missing. An FFmpeg
                        // failure skips Whisper until the retry an hour later.
                        await MediaTools.EnsureFfmpegAsync(ct);
                        await MediaTools.EnsureWhisperAsync(ct);
                        Log.Info("Video analiz araçları hazır.");
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                Log.Warn("Video analiz araçları indirilemedi (1 saat sonra yeniden denenecek): " + e.Message);
                wait = RetryDelay;
            }

            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
        }
    }
}
