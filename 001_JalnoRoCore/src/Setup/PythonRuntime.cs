/*
 * Keeps a private Python 3.12 virtual environment with a fixed package list under the MCP runtime
 * folder, and prepares child-process environments to use it. EnsureAsync uses uv to install the
 * interpreter, create the venv and install the packages. It then checks that key modules import
 * and writes a marker holding Spec. IsReady compares that marker with Spec, so changing Version or
 * any package pin makes the next EnsureAsync rebuild. ApplyTo edits an environment dictionary so a
 * process finds this venv first.
 */
using System.IO;
using JalnoRo.Core.Mcp;

namespace JalnoRo.Core.Setup;

/// <summary>Curated tools need a predictable Python runtime without adding more setup work for users.
/// uv installs a private CPython 3.12 interpreter and a venv below the MCP runtime folder.
/// Passing the explicit Python version keeps that interpreter isolated from other installations.</summary>
public static class PythonRuntime
{
    public const string Version = "3.12";
    public static string VenvDir => Path.Combine(McpManager.Runtime, "pyenv");
    public static string ScriptsDir => Path.Combine(VenvDir, "Scripts");
    public static string PythonExe => Path.Combine(ScriptsDir, "python.exe");
    private static string Marker => Path.Combine(VenvDir, ".jalnoro-ready");
    /// <summary>
    /// For example, this gives "3.12|pandas==2.2.3,numpy==2.1.3,…" with the packages in listed
    /// order.
    /// </summary>
    private static string Spec => Version + "|" + string.Join(",", Packages);

    /// <summary>Exact pins make two otherwise identical installations produce the same runtime.
    /// Install order is preserved.</summary>
    public static readonly string[] Packages = {
        "pandas==2.2.3", "numpy==2.1.3", "openpyxl==3.1.5", "xlsxwriter==3.2.0", "xlrd==2.0.1",
        "python-docx==1.1.2", "python-pptx==1.0.2", "pypdf==5.1.0", "pdfplumber==0.11.4",
        "reportlab==4.2.5", "matplotlib==3.9.2", "pillow==11.0.0", "tabulate==0.9.0", "requests==2.32.3",
        "python-tds==1.17.1", "pyopenssl==26.5.1", "firebirdsql==1.5.1",
        "pymysql==1.2.4", "pg8000==1.31.8",
    };
    /// <summary>
    /// These variables are set to null in every environment built here, so an outside Python or
    /// conda setting cannot redirect the interpreter or pip.
    /// </summary>
    private static readonly string[] Foreign = { "PYTHONHOME", "PYTHONPATH", "PYTHONSTARTUP", "PIP_USER",
        "PIP_TARGET", "PIP_PREFIX", "PIP_REQUIRE_VIRTUALENV", "CONDA_PREFIX", "CONDA_DEFAULT_ENV" };
    /// <summary>
    /// This lets only one EnsureAsync install at a time; a caller that waits re-checks IsReady once
    /// inside.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static bool IsReady
    {
        get
        {
            // Any read error counts as not ready, which leads to a reinstall instead of an
            // exception.
            try { return File.Exists(PythonExe) && File.Exists(Marker) && File.ReadAllText(Marker).Trim() == Spec; }
            catch { return false; }
        }
    }

    public static void ApplyTo(IDictionary<string, string?> env)
    {
        // If the venv does not exist yet, the dictionary is left unchanged.
        if (!File.Exists(PythonExe)) return;
        // PATH comes from the dictionary if it holds a non-null value, otherwise from the current
        // process; Scripts is put in front of it.
        var path = env.TryGetValue("PATH", out var p) && p != null ? p : Environment.GetEnvironmentVariable("PATH") ?? "";
        env["PATH"] = ScriptsDir + ";" + path;
        env["VIRTUAL_ENV"] = VenvDir;
        foreach (var name in Foreign) env[name] = null;
        env["PYTHONNOUSERSITE"] = "1";
        env["PYTHONUTF8"] = "1";
        env["PYTHONIOENCODING"] = "utf-8";
        env["PIP_DISABLE_PIP_VERSION_CHECK"] = "1";
        // The Agg backend lets matplotlib render to files without a display.
        env["MPLBACKEND"] = "Agg";
    }

    public static async Task EnsureAsync(Action<string>? progress, CancellationToken ct)
    {
        if (IsReady) return;
        await Gate.WaitAsync(ct);
        try
        {
            if (IsReady) return;
            progress?.Invoke("Kurulum aracı hazırlanıyor…");
            await McpManager.EnsureUvAsync(ct);
            var uv = McpManager.UvExe;
            var env = McpManager.UvEnv();
            foreach (var name in Foreign) env[name] = null;
            var cwd = McpManager.Runtime;
            Directory.CreateDirectory(cwd);
            progress?.Invoke("Python " + Version + " kuruluyor…");
            await Run(uv, new[] { "python", "install", Version }, cwd, env, TimeSpan.FromMinutes(15), ct);
            progress?.Invoke("Python ortamı oluşturuluyor…");
            // The --allow-existing option lets a venv left by an earlier failed run be reused. The
            // --seed option puts pip and related tools into the new venv.
            await Run(uv, new[] { "venv", VenvDir, "--python", Version, "--seed", "--allow-existing" }, cwd, env,
                TimeSpan.FromMinutes(10), ct);

            progress?.Invoke("Veri ve belge kütüphaneleri kuruluyor…");
            // Installing through the venv's python.exe puts the packages into this venv and not
            // into uv's own interpreter.
            await Run(uv, new[] { "pip", "install", "--python", PythonExe }.Concat(Packages).ToArray(), cwd, env,
                TimeSpan.FromMinutes(30), ct);
            var check = new Dictionary<string, string?>();
            ApplyTo(check);
            // The import names differ from the package names; for example, python-docx is imported
            // as docx and pillow as PIL.
            var imported = await ProcessRunner.RunAsync(PythonExe,
                new[] { "-c", "import pandas, openpyxl, docx, pptx, pypdf, pdfplumber, matplotlib, PIL, reportlab, xlsxwriter; print('ok')" },
                check, cwd, TimeSpan.FromMinutes(3), ct);
            // The check needs both exit code 0 and "ok" on stdout. The error text is cut to 300
            // characters.
            if (imported.ExitCode != 0 || !imported.StdOut.Contains("ok"))
                throw new InvalidOperationException("Python kütüphaneleri doğrulanamadı: " + Json.Truncate((imported.StdErr + " " + imported.StdOut).Trim(), 300));
            // The marker is written last, so a failure at any step above leaves IsReady false.
            File.WriteAllText(Marker, Spec);
            Log.Info($"Python ortamı hazır: {Version} ({Packages.Length} temel kütüphane)");
        }
        finally { Gate.Release(); }
    }

    private static async Task Run(string exe, IEnumerable<string> args, string cwd,
        Dictionary<string, string?> env, TimeSpan timeout, CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync(exe, args, env, cwd, timeout, ct);
        // A timeout is reported on its own, before the exit code is looked at.
        if (result.TimedOut) throw new InvalidOperationException("Python kurulumu zaman aşımına uğradı.");
        if (result.ExitCode != 0)
            throw new InvalidOperationException("Python kurulamadı: " + Json.Truncate((result.StdErr + " " + result.StdOut).Trim(), 400));
    }
}
