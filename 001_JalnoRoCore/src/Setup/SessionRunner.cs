using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace JalnoRo.Core.Setup;

/// <summary>
/// <c>--session-run [--env-keys a,b] -- komut argümanlar…</c>: the service (SYSTEM) starts a tool in
/// the signed-in user's desktop session, handing it this process's stdio and the named variables,
/// and returns its exit code. Outside a SYSTEM process on Windows the command simply runs here.
/// </summary>
public static class SessionRunner
{
    public sealed class DesktopSession
    {
        public uint Id { get; init; }
        /// <summary>A user is signed in at the console (locked counts), so a process can be started there.</summary>
        public bool Usable { get; init; }
    }

    public static bool IsSystem => OperatingSystem.IsWindows() && WindowsIdentity.GetCurrent().IsSystem;

    public static DesktopSession Desktop()
    {
        if (!OperatingSystem.IsWindows()) return new DesktopSession();
        var id = WTSGetActiveConsoleSessionId();
        if (id == 0xFFFFFFFF || !WTSQueryUserToken(id, out var token)) return new DesktopSession { Id = id };
        CloseHandle(token);
        return new DesktopSession { Id = id, Usable = true };
    }

    public static int Main(string[] args)
    {
        var sep = Array.IndexOf(args, "--");
        if (sep < 0 || sep == args.Length - 1)
        {
            Console.Error.WriteLine("Kullanım: --session-run [--env-keys a,b] -- komut [argümanlar]");
            return 2;
        }
        var k = Array.IndexOf(args, "--env-keys");
        var keys = k >= 0 && k + 1 < sep ? args[k + 1].Split(',', StringSplitOptions.RemoveEmptyEntries) : [];
        var cmd = args[(sep + 1)..];
        try
        {
            if (IsSystem && Desktop() is { Usable: true } d) return RunInSession(d.Id, cmd, keys);
            // Not SYSTEM: this process already has the user's session and environment.
            var psi = new ProcessStartInfo(cmd[0]);
            foreach (var a in cmd[1..]) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Oturumda başlatılamadı: " + e.Message);
            Log.Warn("--session-run: " + e.Message);
            return 1;
        }
    }

    // Windows only: user token → user's environment + the passed keys → CreateProcessAsUser with our stdio.
    static int RunInSession(uint session, string[] cmd, string[] keys)
    {
        IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, envBlock = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(session, out token)) throw new Win32Exception(Marshal.GetLastWin32Error(), "WTSQueryUserToken");
            if (!DuplicateTokenEx(token, 0xF01FF, IntPtr.Zero, 2, 1, out primary)) throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");
            var env = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (CreateEnvironmentBlock(out envBlock, primary, false))
                for (var p = envBlock; Marshal.PtrToStringUni(p) is { Length: > 0 } line; p += (line.Length + 1) * 2)
                    if (line.IndexOf('=', 1) is > 0 and var eq) env[line[..eq]] = line[(eq + 1)..];
            foreach (var key in keys)
                if (Environment.GetEnvironmentVariable(key) is { } v) env[key] = v;
            var block = string.Concat(env.Select(kv => kv.Key + "=" + kv.Value + "\0")) + "\0";

            var std = new[] { GetStdHandle(-10), GetStdHandle(-11), GetStdHandle(-12) };
            foreach (var h in std) SetHandleInformation(h, 1, 1);   // inheritable, so the child gets our pipes
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default",
                dwFlags = 0x100 /* STARTF_USESTDHANDLES */, hStdInput = std[0], hStdOutput = std[1], hStdError = std[2] };
            var line2 = new StringBuilder(string.Join(' ', cmd.Select(Quote)));
            if (!CreateProcessAsUser(primary, null, line2, IntPtr.Zero, IntPtr.Zero, true,
                    0x400 | 0x08000000 /* UNICODE_ENVIRONMENT | NO_WINDOW */, block, null, ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");
            WaitForSingleObject(pi.hProcess, 0xFFFFFFFF);
            GetExitCodeProcess(pi.hProcess, out var code);
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return (int)code;
        }
        finally
        {
            if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    // Windows command-line quoting (CommandLineToArgvW rules).
    static string Quote(string a)
    {
        if (a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0) return a;
        var sb = new StringBuilder("\"");
        var bs = 0;
        foreach (var c in a)
        {
            if (c == '\\') { bs++; continue; }
            sb.Append('\\', c == '"' ? bs * 2 + 1 : bs).Append(c);
            bs = 0;
        }
        return sb.Append('\\', bs * 2).Append('"').ToString();
    }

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
    struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attrs, int level, int type, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessAsUser(IntPtr token, string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, string env, string? cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int which);
    [DllImport("kernel32.dll")] static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
}
