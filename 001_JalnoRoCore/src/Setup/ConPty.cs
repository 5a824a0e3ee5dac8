/*
 * Starts a child process attached to a Windows pseudo console so that it behaves as if it ran in a
 * real terminal, and collects everything it draws. The constructor wires two anonymous pipes into
 * the console and hands the console handle to CreateProcess through a thread attribute list,
 * optionally with a merged environment block. It then starts a background thread that decodes
 * output into a lock-guarded buffer. Callers send keystrokes with Write, read Raw or Output or
 * poll with WaitForAsync, and must call Dispose to end the process and release the handles.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JalnoRo.Core.Setup;

/// <summary>
/// Windows Pseudo Console (ConPTY) üzerinden bir program çalıştırır: STDIN/STDOUT
/// ham baytlar halinde açık kalır, terminalde görünür olan <i>her şey</i> okunur ve
/// program uçtan uca TUI çalışıyormuş gibi davranır.
/// </summary>
public sealed class ConPty : IDisposable
{
    /// <summary>
    /// Left writable because Dispose sets it to zero after closing the console.
    /// </summary>
    nint _hpc;
    readonly SafeFileHandle _inWrite, _outRead;
    readonly FileStream _in, _out;
    readonly nint _process, _thread;
    readonly Thread _reader;
    /// <summary>
    /// Shared between the reader thread and the Raw and Output getters; every access locks on it.
    /// </summary>
    readonly StringBuilder _buf = new();

    public ConPty(string commandLine, string workDir, IDictionary<string, string?>? env,
        short cols = 200, short rows = 50)
    {
        // The console reads input from inRead and writes output to outWrite, while this object
        // keeps _inWrite and _outRead.
        if (!CreatePipe(out var inRead, out _inWrite, 0, 0)) throw new Win32Exception();
        if (!CreatePipe(out _outRead, out var outWrite, 0, 0)) throw new Win32Exception();

        var size = new COORD { X = cols, Y = rows };
        var hr = CreatePseudoConsole(size, inRead, outWrite, 0, out _hpc);
        if (hr != 0) throw new Win32Exception(hr);
        // The pseudo console holds its own references to these ends, so the local copies are
        // closed.
        inRead.Dispose(); outWrite.Dispose();

        var si = new STARTUPINFOEX();
        si.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
        si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
        nint size0 = 0;
        // This first call passes no list and only reports the required buffer size into size0; its
        // false result is expected.
        InitializeProcThreadAttributeList(0, 1, 0, ref size0);
        si.lpAttributeList = Marshal.AllocHGlobal(size0);
        if (!InitializeProcThreadAttributeList(si.lpAttributeList, 1, 0, ref size0))
            throw new Win32Exception();
        // The attribute value is the console handle itself, with the size of a pointer.
        if (!UpdateProcThreadAttribute(si.lpAttributeList, 0, (nint)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                _hpc, IntPtr.Size, 0, 0))
            throw new Win32Exception();

        // Ortam bloğu: KULLANICININ tüm ortamı + verilen ek/override'lar + verilen anahtarların silinmesi.
        string? envBlock = null;
        // With env null the child inherits this process's environment unchanged.
        if (env is not null)
        {
            var merged = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string?)(string?)e.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in env)
            {
                // A null value deletes the key and any other value adds or overrides it; keys
                // compare case-insensitively, so "path" replaces "PATH".
                if (kv.Value is null) merged.Remove(kv.Key);
                else merged[kv.Key] = kv.Value;
            }
            var sb = new StringBuilder();
            // Entries are written sorted as KEY=VALUE followed by \0, and the block ends with an
            // extra \0, e.g. A=1\0B=2\0\0.
            foreach (var kv in merged.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\0');
            sb.Append('\0');
            envBlock = sb.ToString();
        }
        // The block is marshalled as UTF-16, which is why CREATE_UNICODE_ENVIRONMENT is passed
        // below.
        var envPtr = envBlock is null ? 0 : Marshal.StringToHGlobalUni(envBlock);

        try
        {
            // CreateProcess may write into the command-line buffer, so a mutable StringBuilder is
            // passed instead of a string.
            var cmd = new StringBuilder(commandLine);
            if (!CreateProcess(null, cmd, 0, 0, false,
                    EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT,
                    envPtr, workDir, ref si, out var pi))
                throw new Win32Exception();
            _process = pi.hProcess; _thread = pi.hThread;
        }
        finally
        {
            // Frees the environment block and the attribute list whether or not the process
            // started.
            if (envPtr != 0) Marshal.FreeHGlobal(envPtr);
            DeleteProcThreadAttributeList(si.lpAttributeList);
            Marshal.FreeHGlobal(si.lpAttributeList);
        }

        _in = new FileStream(_inWrite, FileAccess.Write);
        _out = new FileStream(_outRead, FileAccess.Read);
        _reader = new Thread(() =>
        {
            var buf = new byte[8192];
            // The stateful decoder carries an incomplete UTF-8 sequence over to the next read, so
            // a multibyte character split across two chunks is not garbled.
            var dec = Encoding.UTF8.GetDecoder();
            var chars = new char[8192];
            try
            {
                int n;
                // The loop ends when Read returns 0 or throws; exceptions are swallowed and only
                // stop the thread.
                while ((n = _out.Read(buf, 0, buf.Length)) > 0)
                {
                    var m = dec.GetChars(buf, 0, n, chars, 0);
                    var s = new string(chars, 0, m);
                    // DSR (imleç konumu) sorgusuna her seferinde sanal (1,1) yanıtı veriyoruz.
                    if (s.Contains("\x1B[6n"))
                        try { Write("\x1B[1;1R"); } catch { }
                    // Chunks, escape sequences included, accumulate for the life of the object.
                    lock (_buf) { _buf.Append(s); }
                }
            }
            catch { }
        }) { IsBackground = true };
        _reader.Start();
    }

    /// <summary>Ham çıktı (ANSI kodlarıyla).</summary>
    public string Raw { get { lock (_buf) return _buf.ToString(); } }
    /// <summary>ANSI kodları ayıklanmış düz metin — terminalde görünen tam olarak bu.</summary>
    public string Output
    {
        get { lock (_buf) return Strip(_buf.ToString()); }
    }

    /// <summary>
    /// Removes CSI sequences, OSC strings ended by BEL or ESC \, and two-character escapes; e.g.
    /// ESC[31mHi ESC[0m becomes Hi.
    /// </summary>
    public static string Strip(string s) => System.Text.RegularExpressions.Regex.Replace(
        s, @"\x1B(\[[0-9;?]*[ -/]*[@-~]|\][^\x07\x1B]*(\x07|\x1B\\)|[@-Z\\-_])", "");

    public void Write(string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        _in.Write(b, 0, b.Length);
        // The flush makes each write reach the child at once.
        _in.Flush();
    }

    /// <summary>
    /// A zero timeout only polls; a return of 0 means the process handle is signalled, meaning it
    /// has exited.
    /// </summary>
    public bool HasExited => WaitForSingleObject(_process, 0) == 0;

    /// <summary>Düz metin çıktısında <paramref name="match"/> bulunana ya da süreç çıkana dek bekler.</summary>
    public async Task<string?> WaitForAsync(Func<string, string?> match, TimeSpan timeout, CancellationToken ct)
    {
        // Polls every 250 ms and strips the whole buffer again each time; a non-null result from
        // match ends the wait.
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            var snap = Output;
            if (match(snap) is { } hit) return hit;
            // After exit it waits 300 ms more so the reader can append trailing output, then
            // matches once more and returns that result, possibly null.
            if (HasExited) { await Task.Delay(300, ct); return match(Output); }
            await Task.Delay(250, ct);
        }
        // A timeout returns null, while cancellation throws from ThrowIfCancellationRequested or
        // Task.Delay.
        return null;
    }

    public void Dispose()
    {
        // A child still running is terminated with exit code 1 before its console and pipes are
        // closed.
        try { if (!HasExited) TerminateProcess(_process, 1); } catch { }
        // Zeroing the handle keeps a second Dispose from closing the console again.
        if (_hpc != 0) { ClosePseudoConsole(_hpc); _hpc = 0; }
        try { _in.Dispose(); } catch { }
        try { _out.Dispose(); } catch { }
        if (_process != 0) CloseHandle(_process);
        if (_thread != 0) CloseHandle(_thread);
    }

    #region Win32
    /// <summary>
    /// Flag values defined by the Windows API for CreateProcess, STARTUPINFO and
    /// UpdateProcThreadAttribute.
    /// </summary>
    const uint EXTENDED_STARTUPINFO_PRESENT = 0x80000;
    const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    const int STARTF_USESTDHANDLES = 0x00000100;
    const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    [StructLayout(LayoutKind.Sequential)]
    struct COORD { public short X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>
    /// Field order and types must match the native structure; Unicode marshalling matches the
    /// wide-character CreateProcess.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb; public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// cb is set to the size of this extended structure, and EXTENDED_STARTUPINFO_PRESENT tells
    /// CreateProcess to read lpAttributeList.
    /// </summary>
    struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public nint lpAttributeList; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern int CreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput, uint flags, out nint phPC);
    [DllImport("kernel32.dll")] static extern void ClosePseudoConsole(nint hPC);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CreatePipe(out SafeFileHandle hRead, out SafeFileHandle hWrite, nint attrs, int size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attr, nint value, nint size, nint prev, nint ret);
    [DllImport("kernel32.dll")] static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcess(string? app, StringBuilder cmd, nint pa, nint ta, bool inherit, uint flags, nint env, string dir, ref STARTUPINFOEX si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(nint h, uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    #endregion
}
