using System.Diagnostics;
using System.Security.Principal;

namespace JalnoRo.Core;

public static class ProcessRunner
{
    /// <summary>Runs a program to its end and collects its output; past <paramref name="timeout"/> the process tree is killed.</summary>
    public static async Task<ProcessResult> RunAsync(string exe, IEnumerable<string> args, IDictionary<string, string?>? env = null,
        string? cwd = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = cwd ?? "",
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env is not null)
            foreach (var (k, v) in env)
                if (v is null) psi.Environment.Remove(k); else psi.Environment[k] = v;

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("İşlem başlatılamadı: " + exe);
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t) limit.CancelAfter(t);
        bool timedOut = false;
        try { await p.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            ct.ThrowIfCancellationRequested();
            timedOut = true;
        }
        await p.WaitForExitAsync(CancellationToken.None);
        return new ProcessResult { ExitCode = p.ExitCode, StdOut = await stdout, StdErr = await stderr, TimedOut = timedOut };
    }

    /// <summary>Whether this process runs with administrator (root) rights.</summary>
    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return Environment.UserName == "root";
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
