/*
 * Opens a Photino window that loads the web UI through a custom "jalnoro" URL scheme, and passes
 * "jalnoro-remote" requests and web messages to MacHost. Main sets up logging for unhandled and
 * unobserved task exceptions, builds the window, and registers both scheme handlers and the
 * message handler before Load. It then blocks until the window closes and disposes the host.
 * ServeUi maps a scheme URL to a file under the UI or staging directory, and adds the bridge
 * script to the main index page.
 */
using System.Text;
using Photino.NET;
using JalnoRo.Core;
using JalnoRo.Core.Chat;

namespace JalnoRo.Mac;

/// <summary>
/// jalnoRo for macOS — the same web UI as the Windows build, rendered with
/// Photino.NET (WKWebView on macOS) instead of WebView2.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Formats the assembly version to three parts, such as 2.4.1, and uses "1.0.0" when the
    /// assembly has no version.
    /// </summary>
    public static string Version
        => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    // WKWebView has no chrome.webview bridge shim like WebView2, so we inject
    // one that maps postMessage / addEventListener onto Photino's handlers.
    private const string BridgeShim = """
<script>
(function () {
  var listeners = [];
  function deliver(s) { var d; try { d = JSON.parse(s); } catch (e) { return; } listeners.forEach(function (f) { try { f({ data: d }); } catch (e) { console.error(e); } }); }
  function hook() { if (window.external && window.external.receiveMessage) { window.external.receiveMessage(deliver); return true; } return false; }
  if (!hook()) { var t = setInterval(function () { if (hook()) clearInterval(t); }, 20); }
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (m) { window.external.sendMessage(JSON.stringify(m)); },
    addEventListener: function (type, f) { if (type === 'message') listeners.push(f); }
  };
  document.documentElement.classList.add('is-mac');
})();
</script>
""";

    [STAThread]
    private static void Main(string[] args)
    {
        Log.Info($"jalnoRo (macOS istemci) {Version} başlatıldı.");

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error("Beklenmeyen hata", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Warn($"Gözlenmeyen görev hatası: {e.Exception.Message}");
            // Marking the exception observed means it is only logged.
            e.SetObserved();
        };

        // DevTools are enabled only when the variable is exactly "1".
        var window = new PhotinoWindow()
            .SetTitle("jalnoRo")
            .SetUseOsDefaultSize(false)
            .SetSize(new System.Drawing.Size(1180, 800))
            .SetMinSize(720, 520)
            .Center()
            .SetResizable(true)
            .SetContextMenuEnabled(true)
            .SetDevToolsEnabled(Environment.GetEnvironmentVariable("JALNORO_DEVTOOLS") == "1");

        var host = new MacHost(window);

        // These handlers must exist before Load, because the first request for index.html goes
        // through this scheme.
        window.RegisterCustomSchemeHandler("jalnoro", (object _, string _, string url, out string contentType) =>
            ServeUi(url, out contentType));
        window.RegisterCustomSchemeHandler("jalnoro-remote", (object _, string _, string url, out string contentType) =>
            host.ServeRemoteFile(url, out contentType));
        window.RegisterWebMessageReceivedHandler((_, message) => host.OnMessage(message));
        window.Load(new Uri("jalnoro://app/index.html"));

        // Blocks until the window closes, and only then disposes the host.
        window.WaitForClose();
        host.Dispose();
    }

    /// <summary>Serves the bundled web UI (or a staged one) from disk.</summary>
    private static Stream ServeUi(string url, out string contentType)
    {
        contentType = "text/plain";
        try
        {
            var uri = new Uri(url);
            // The "staging" host selects the staging directory. An empty staging path gets no
            // default file and falls through to not-found.
            bool staging = uri.Host == "staging";
            string rel = uri.AbsolutePath.TrimStart('/');
            if (rel.Length == 0 && !staging) rel = "index.html";
            rel = Uri.UnescapeDataString(rel);

            string root = Path.GetFullPath(staging ? AppPaths.StagingDir : AppPaths.UiDir);
            string path = Path.GetFullPath(Path.Combine(root, rel));
            // The resolved path must stay under root plus a separator, so "../x" is refused with
            // not-found text as text/plain.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !File.Exists(path))
            {
                return new MemoryStream(Encoding.UTF8.GetBytes("Bulunamadı"));
            }

            contentType = MimeTypes.FromPath(path);
            // Only the bundled index.html is rewritten, with the shim inserted after each literal
            // "<head>" tag.
            if (!staging && rel == "index.html")
            {
                contentType = "text/html";
                string html = File.ReadAllText(path)
                    .Replace("<head>", "<head>" + BridgeShim, StringComparison.Ordinal);
                return new MemoryStream(Encoding.UTF8.GetBytes(html));
            }
            return File.OpenRead(path);
        }
        catch (Exception ex)
        {
            Log.Warn($"Arayüz dosyası sunulamadı: {ex.Message}");
            // Any failure yields an empty text/plain response.
            return new MemoryStream();
        }
    }
}
