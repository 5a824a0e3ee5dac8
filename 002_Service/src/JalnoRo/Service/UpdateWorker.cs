/*
 * Runs as a hosted background service that keeps the installed app and, on a separate schedule,
 * the AI engine CLI up to date. ExecuteAsync polls every five seconds: when the engine deadline
 * passes it syncs MCP and calls TryUpdateEngineAsync, and when the app deadline passes or the app
 * has written a request it calls TryUpdateAsync; each returns the wait until its next check. An
 * install is put off while any conversation runs in this process or is locked by another one.
 * Unless the update is requested or mandatory, it is also put off while an app session is open,
 * for up to 24 hours. Before the installer runs, the sessions that have the app open are recorded
 * through UpdateCoordinator. RelaunchApps then reopens the app in those sessions through
 * UserSessionLauncher, either at the next service start or right after a failed install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JalnoRo.Core;
using JalnoRo.Core.Chat;
using JalnoRo.Core.Mcp;
using JalnoRo.Core.Setup;
using JalnoRo.Core.Update;
using Microsoft.Extensions.Hosting;

namespace JalnoRo.Service;

/// <summary>
/// Otomatik güncelleme sorumlusu. Bilgisayar açıkken uygulama ve arka plan servisi kendi kendine
/// günceller; yönetici/kök onay dili kalmaz. Karar vermeden önce uygulamanın etkileşimsiz güncelleme
/// talebi ve açık oturum bilgisi okunur; kurulum sonrası önceden açık uygulama aynı
/// Windows oturumunda yeniden başlatılır. Devam eden yapay zeka görevi varsa bitene dek bekler.
/// </summary>
public sealed class UpdateWorker : BackgroundService
{
    /// <summary>
    /// Timing: app checks start 90 s after start and repeat every 15 min, and busy deferrals retry
    /// after 5 min. An open app can postpone a non-mandatory install for at most 24 h. Engine
    /// checks start after 3 min and repeat every 6 h.
    /// </summary>
    static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(90);
    static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    static readonly TimeSpan BusyRetry = TimeSpan.FromMinutes(5);
    static readonly TimeSpan MaxDeferral = TimeSpan.FromHours(24);
    static readonly TimeSpan EngineFirstDelay = TimeSpan.FromMinutes(3);
    static readonly TimeSpan EngineInterval = TimeSpan.FromHours(6);

    static string Version =>
        typeof(UpdateWorker).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    static string AppExe => Path.Combine(AppPaths.InstallDir, "jalnoRo.exe");

    readonly ChatEngine _engine;
    /// <summary>
    /// The latest offered version and when it was first seen; the 24-hour deferral counts from
    /// _seenAt, which resets only when a different version is offered.
    /// </summary>
    string? _seenVersion;
    DateTime _seenAt;
    bool _installing;

    public UpdateWorker(ChatEngine engine) => _engine = engine;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Runs before the loop so that, when the service starts again after an install, the
        // install outcome is written and the app is reopened in the recorded sessions.
        RelaunchApps(afterUpdate: true);   // olası onarım sonrası açık oturumlar
        var next = DateTime.UtcNow + FirstDelay;
        var nextEngine = DateTime.UtcNow + EngineFirstDelay;
        // Passes are about five seconds apart plus the time of any check, so a request written by
        // the app is noticed within that time.
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;

            // Yapay zeka motoru: ayrı, kendi sürümü — uygulamadan bağımsız güncellenir.
            if (!_installing && DateTime.UtcNow >= nextEngine)
            {
                // A failed MCP sync is only logged and does not block the engine check;
                // cancellation is not caught here and ends ExecuteAsync.
                try
                {
                    await McpManager.SyncAsync(ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log.Warn($"MCP eşitleme: {e.Message}");
                }
                try
                {
                    // The next deadline counts from the start of the check, so a slow install does
                    // not shift the schedule; e.g. a check starting at 10:00 that returns 6 h is
                    // due again at 16:00.
                    var before = DateTime.UtcNow;
                    wait = await TryUpdateEngineAsync(ct);
                    nextEngine = before + wait;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    Log.Warn($"Yapay zeka motoru güncellemesi: {e.Message}");
                    // Any other engine failure is retried after 30 minutes.
                    nextEngine = DateTime.UtcNow + TimeSpan.FromMinutes(30);
                }
            }

            // Read on every pass; a pending request bypasses the 15-minute deadline.
            var requested = UpdateCoordinator.IsRequested();
            if (!_installing && (requested || DateTime.UtcNow >= next))
            {
                try
                {
                    var before = DateTime.UtcNow;
                    wait = await TryUpdateAsync(requested, ct);
                    next = before + wait;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    Log.Warn($"Servis güncellemesi: {e.Message}");
                    // For a requested update the request is cleared and the error published so the
                    // app stops waiting; scheduled failures just retry after 15 minutes.
                    if (requested)
                    {
                        UpdateCoordinator.ClearRequest();
                        UpdateCoordinator.WriteStatus("error", null, null, "Güncelleme yapılamadı: " + e.Message);
                    }
                    next = DateTime.UtcNow + TimeSpan.FromMinutes(15);
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Yapay zeka motorunu kontrol eder. İstemci modunda atlar.
    /// Kurulu değilse de atlar.
    /// Devam eden görev varsa ertelenir — yapay zeka asla yarıda kesilmez.
    /// </summary>
    async Task<TimeSpan> TryUpdateEngineAsync(CancellationToken ct)
    {
        var cfg = SettingsStore.Load();
        // Client-mode setups and machines without the CLI skip the engine check and look again
        // after 6 hours.
        if (cfg.IsClient || !ClaudeCliInstaller.IsInstalled)
            return EngineInterval;

        var latest = await ClaudeCliInstaller.GetChannelVersionAsync(cfg.CliChannel, ct);
        // Falls back to the version stored in settings when the installed version cannot be read.
        var installed = await ClaudeCliInstaller.GetInstalledVersionAsync(ct) ?? cfg.CliVersion;
        if (!IsNewer(latest, installed))
            return EngineInterval;

        if (IsBusy())
        {
            Log.Info($"Yapay zeka motoru {latest} ertelendi: devam eden görev var.");
            return TimeSpan.FromMinutes(10);
        }

        Log.Info($"Yapay zeka motoru güncelleniyor: {installed ?? "?"} → {latest}");
        var version = await ClaudeCliInstaller.InstallAsync(cfg.CliChannel, null, null, ct);
        Log.Info($"Yapay zeka motoru güncellendi: {version}");
        return EngineInterval;
    }

    static bool IsNewer(string? latest, string? installed)
    {
        var a = ParseLoose(latest);
        var b = ParseLoose(installed);
        // An unparseable latest version never counts as newer, while an unparseable installed
        // version makes any parseable latest newer. Example: latest "2.1.10-beta" gives 2.1.10 and
        // installed "2.1.9" gives 2.1.9, so the update is taken.
        return a is not null && (b is null || a > b);
    }

    internal static Version? ParseLoose(string? v)
    {
        // Only the three leading numeric parts count and suffixes are ignored; a two-part string
        // such as "2.1" gives null.
        var m = Regex.Match(v ?? "", @"^(\d+)\.(\d+)\.(\d+)");
        return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                                       int.Parse(m.Groups[3].Value)) : null;
    }

    /// <returns>Sonraki denetime kadar bekleme süresi.</returns>
    async Task<TimeSpan> TryUpdateAsync(bool requested, CancellationToken ct)
    {
        // Status stages are written only for requested checks, so the app can show progress for an
        // update the user asked for.
        if (requested)
            UpdateCoordinator.WriteStatus("check", null, null, "Güncelleme denetleniyor…");
        var info = await UpdateService.CheckAsync(Version, ct);
        // No update, or no answer from the check: a pending request is cleared and reported as up
        // to date.
        if (info is null || !info.Available)
        {
            if (requested)
            {
                UpdateCoordinator.ClearRequest();
                UpdateCoordinator.WriteStatus("done", Version, null, "jalnoRo güncel.");
            }
            return Interval;
        }

        if (_seenVersion != info.LatestVersion)
        {
            _seenVersion = info.LatestVersion;
            _seenAt = DateTime.UtcNow;
        }

        // Asla devam eden görevi kesme.
        if (IsBusy())
        {
            Log.Info($"Güncelleme {info.LatestVersion} ertelendi: devam eden görev var.");
            if (requested)
                UpdateCoordinator.WriteStatus("waiting", info.LatestVersion, null,
                    "Devam eden görev bitince güncelleme otomatik kurulacak.");
            return BusyRetry;
        }
        // Uygulamanın açık olduğu (tray'de boşta olmayan) Windows oturumlarını al.
        var runningSessions = AppSessions();
        // activeApp is true when OpenSessions returns any session out of the running ones,
        // filtered with IsTrayIdle.
        var traySessions = UpdateCoordinator.OpenSessions(runningSessions, UpdateCoordinator.IsTrayIdle);
        var activeApp = traySessions.Count > 0;

        // Zorunlu veya el ile istenmiş kurulum beklemez. Uygulama açıksa kurulum
        // en geç 24 saat ertelenir.
        if (!requested && !info.Mandatory && activeApp && DateTime.UtcNow - _seenAt <= MaxDeferral)
        {
            // Example: a version first seen at 09:00 is rechecked every 30 minutes while the app
            // stays active, and from 09:00 the next day it installs anyway.
            Log.Info($"Güncelleme {info.LatestVersion} mevcut; uygulama açık, kullanıcıya bildirildi (en geç 24 saat içinde kurulur).");
            return TimeSpan.FromMinutes(30);   // uygulama kapanınca temiz kuralım
        }

        await InstallAsync(info, ct);
        // InstallAsync returns normally only when a task started during the download; if the
        // installer exits while this process still runs, it throws.
        return Interval;        // normalde süreç kurulumda kapanır
    }

    async Task InstallAsync(UpdateInfo info, CancellationToken ct)
    {
        _installing = true;
        try
        {
            Log.Info($"Servis güncellemeyi kuruyor: {Version} → {info.LatestVersion} (zorunlu: {info.Mandatory})");

            // last starts at -10 so the first callback passes the 2-point throttle.
            var last = -10.0;
            var progress = new Progress<double>(p =>
            {
                // Progress writes are thinned to steps of at least 2 points, with 100 always
                // written; e.g. after 2.0 is written, 3.5 is skipped and 4.1 is written.
                if (p - last < 2 && p < 100) return;
                last = p;
                UpdateCoordinator.WriteStatus("download", info.LatestVersion, p, "İndiriliyor…");
            });
            UpdateCoordinator.WriteStatus("download", info.LatestVersion, 0, "İndiriliyor…");
            var path = await UpdateService.DownloadAsync(info, progress, ct);

            // İndirme sırasında yeni görev gelmiş olabilir.
            if (IsBusy())
            {
                UpdateCoordinator.WriteStatus("waiting", info.LatestVersion, null,
                    "Devam eden görev bitince güncelleme otomatik kurulacak.");
                return;
            }

            // Sessions are recorded before the installer starts so RelaunchApps can reopen them.
            // When there are any, the code then waits up to 20 s for those processes to exit,
            // polling every 500 ms.
            var terminalSessions = AppSessions();   // gerçek terminal uygulamasının Windows oturumları
            UpdateCoordinator.WriteRelaunch(terminalSessions);
            UpdateCoordinator.WriteStatus("install", info.LatestVersion, 100,
                "Kuruluyor… jalnoRo birazdan yeniden açılacak.");
            // The request is cleared once the install stage is published; the error path below
            // does not set it again.
            UpdateCoordinator.ClearRequest();

            // Oturum başına çalışanlar kendi trayını/uygulamasını kapatana kadar bekle.
            if (terminalSessions.Count > 0)
                await WaitAppsClosedAsync(TimeSpan.FromSeconds(20), ct);

            // The installer runs unelevated and without its own relaunch, because reopening goes
            // through the recorded sessions; info.Sha256 is passed along.
            using var p = UpdateService.RunInstaller(path, info.Sha256, elevate: false, relaunch: false);
            if (p is null) throw new InvalidOperationException("Kurulum başlatılamadı.");
            // Waits at most 20 minutes, and a timeout throws into the handler below. If the
            // installer exits while this process is still alive, that is reported as a failure.
            await p.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromMinutes(20), ct);
            throw new InvalidOperationException(
                $"Kurulum tamamlanamadı (çıkış kodu {p.ExitCode}). Ayrıntı: logs\\update-*.log");
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets cancellation from ct pass without status or relaunch, but catches
            // timeouts, other cancellations and every other failure.
            Log.Warn($"Güncelleme kurulamadı: {e.Message}");
            UpdateCoordinator.WriteStatus("error", info.LatestVersion, null, e.Message);
            // afterUpdate is false here, so no stage is finalized; the recorded sessions are
            // reopened on the current version.
            RelaunchApps(afterUpdate: false);   // çalışanları eski sürümle geri aç
            throw;
        }
        finally
        {
            // Reset on every exit path, including the rethrow.
            _installing = false;
        }
    }

    /// <summary>Devam eden yapay zeka görevi var mı? Arka plan işi, ön plandaki uygulamanın
    /// çalıştırdığı görevin kilitlerini de görür (aynı dizin, ayrı süreç).</summary>
    bool IsBusy()
    {
        // Conversations running in this process count first; otherwise each *.lock file name in
        // the conversations folder is checked with IsLockedElsewhere.
        if (_engine.RunningIds.Count > 0) return true;
        try
        {
            if (!Directory.Exists(AppPaths.ConversationsDir)) return false;
            foreach (var lk in Directory.GetFiles(AppPaths.ConversationsDir, "*.lock"))
                if (ConversationStore.IsLockedElsewhere(Path.GetFileNameWithoutExtension(lk))) return true;
        }
        catch { }
        // A missing folder or any error while scanning is treated as not busy.
        return false;
    }

    /// <summary>Çalışan tüm jalnoRo süreçlerinin oturum kimlikleri.</summary>
    static List<int> AppSessions()
    {
        var sessions = new List<int>();
        foreach (var p in Process.GetProcessesByName("jalnoRo"))
        {
            // Session 0 is skipped, errors reading the session id are ignored, and every Process
            // object is disposed.
            try { if (p.SessionId > 0) sessions.Add(p.SessionId); }
            catch { }
            finally { p.Dispose(); }
        }
        // Several processes in one session give one entry.
        return sessions.Distinct().ToList();
    }

    static async Task WaitAppsClosedAsync(TimeSpan max, CancellationToken ct)
    {
        var until = DateTime.UtcNow + max;
        // Returns as soon as no process remains or max has passed, whichever comes first.
        while (DateTime.UtcNow < until && AppSessions().Count > 0)
            await Task.Delay(500, ct);
    }

    /// <summary>Kurulumdan önce açık bulunan oturumlarda uygulamayı (varsa tray kipinde)
    /// yeniden açar — güncelleme sonrası her şey otomatik devam eder.</summary>
    static void RelaunchApps(bool afterUpdate)
    {
        var sessions = UpdateCoordinator.TakeRelaunch();
        var st = UpdateCoordinator.ReadStatus();
        // The outcome is decided only at startup and only when the last stage is "install". A
        // missing target or a target no newer than the running version means done; e.g. target
        // 1.4.0 while 1.3.2 runs gives an error.
        if (afterUpdate && (st is null ? null : Json.Str(st, "stage")) == "install")
        {
            var target = Json.Str(st!, "version");
            if (target is null || UpdateService.ParseVersion(target) <= UpdateService.ParseVersion(Version))
            {
                Log.Info($"Güncelleme tamamlandı: jalnoRo {Version}");
                UpdateCoordinator.WriteStatus("done", Version, 100, $"jalnoRo {Version} sürümüne güncellendi.");
            }
            else
            {
                Log.Warn($"Güncelleme {target} kurulamadı; {Version} çalışıyor.");
                UpdateCoordinator.WriteStatus("error", target, null,
                    "Güncelleme tamamlanamadı; bir sonraki denetimde yeniden denenecek.");
            }
        }
        // Nothing is launched without recorded sessions or when the app executable is missing.
        if (sessions.Count == 0 || !File.Exists(AppExe)) return;

        var running = AppSessions();
        // Skips sessions where jalnoRo already runs, so a user who reopened it by hand does not get a
        // second copy.
        foreach (var sid in sessions.Where(s => !running.Contains(s)))   // yeniden başlatılanlara dokunma
        {
            // TakeTraySession decides per session whether the app is started with --tray.
            var mode = UpdateCoordinator.TakeTraySession(sid) ? "--tray" : null;
            UserSessionLauncher.Launch(AppExe, sid, mode);
        }
    }
}

/// <summary>
/// SYSTEM hesabından oturum interaktif kullanıcısının masaüstüne süreç açar
/// (kullanıcı token'ı + o kullanıcının ortam bloğu → CreateProcessAsUser).
/// </summary>
static class UserSessionLauncher
{
    /// <summary>
    /// Gets the session user's token, duplicates it as a primary token, builds that user's
    /// environment and starts the process on the interactive desktop. Returns true on success, or
    /// logs and returns false on any failure; every acquired handle is released in finally.
    /// </summary>
    public static bool Launch(string exePath, int sessionId, string? args = null)
    {
        var token = IntPtr.Zero;
        var primary = IntPtr.Zero;
        var env = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken((uint)sessionId, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken");
            if (!DuplicateTokenEx(token, TOKEN_ALL_ACCESS, IntPtr.Zero,
                    2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out primary))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");
            // When no environment block can be built, env stays zero and CreateProcessAsUser
            // passes the calling process's environment to the child.
            if (!CreateEnvironmentBlock(out env, primary, inherit: false)) env = IntPtr.Zero;

            // cb must hold the marshaled struct size; lpDesktop targets the interactive desktop of
            // the session.
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
            };
            // The exe path is quoted so spaces survive, e.g. "...\app.exe" --tray.
            var cmd = new StringBuilder($"\"{exePath}\"" + (string.IsNullOrEmpty(args) ? "" : " " + args));
            // A StringBuilder is used because the Unicode CreateProcess may write into the
            // command-line buffer. CREATE_UNICODE_ENVIRONMENT matches the block from
            // CreateEnvironmentBlock, and the working directory is the exe's folder.
            if (!CreateProcessAsUser(primary, null, cmd, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | NORMAL_PRIORITY_CLASS,
                    env, Path.GetDirectoryName(exePath)!, ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");

            // The new process and thread handles are closed at once; the launched app is not
            // waited on.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            Log.Info($"Uygulama {sessionId} numaralı oturumda yeniden açıldı (pid {pi.dwProcessId}).");
            return true;
        }
        catch (Exception e)
        {
            Log.Warn($"Uygulama {sessionId} numaralı oturumda açılamadı: {e.Message}");
            return false;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    const uint TOKEN_ALL_ACCESS = 0xF01FF;
    const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
    const uint NORMAL_PRIORITY_CLASS = 0x20;

    /// <summary>
    /// Unicode marshaling so the string fields match the wide-character STARTUPINFO used by
    /// CreateProcessAsUser.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attrs,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool DestroyEnvironmentBlock(IntPtr env);

    /// <summary>
    /// CharSet.Unicode binds the wide-character entry point, matching the StringBuilder command
    /// line and the Unicode STARTUPINFO.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd,
        IntPtr procAttrs, IntPtr threadAttrs, bool inherit, uint flags, IntPtr env,
        string? cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);
}
