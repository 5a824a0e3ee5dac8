/*
 * Serves screen-assistant tools as an MCP server over line-delimited JSON-RPC 2.0. Run reads one
 * request per line, answers initialize, ping, tools/list and tools/call, and writes one flushed
 * response line for each request that carries an id. Call forwards tool calls: it checks the name
 * against Tools(), wraps the arguments with the environment token through ScreenProtocol.Request,
 * and passes them to a send delegate, which defaults to PipeSend. PipeSend reads the pipe name
 * from the environment, checks the pipe server's process id before writing, and returns one reply
 * line. LaunchNode builds the stdio launch entry that sets the same three environment variables
 * these methods read.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Screen;

/// <summary>Ekran asistanı araçlarını stdio üzerinden JSON-RPC 2.0 ile sunan MCP sunucusu; araç çağrıları
/// panelin adlandırılmış borusuna iletilir.</summary>
public static class ScreenMcp
{
    /// <summary>
    /// Passed as the only argument in the launch definition built by LaunchNode.
    /// </summary>
    public const string Flag = "--mcp-screen";
    public const string ServerName = "screen";
    /// <summary>
    /// Returned as an error tool result whenever send throws, whatever the cause.
    /// </summary>
    public const string PanelClosed = "Ekran asistanı paneli kapalı; işlem yapılamadı.";

    /// <summary>Girdiden satır satır JSON-RPC isteği okur, her isteğe bir yanıt satırı yazar.</summary>
    public static int Run(TextReader input, TextWriter output,
        Func<JsonObject, JsonObject>? send = null)
    {
        // A supplied delegate replaces the named-pipe transport entirely.
        send ??= PipeSend;
        string? line;
        // The loop ends only at end of input, and Run then returns 0.
        while ((line = input.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonObject req;
            JsonNode? id;
            string? method;
            try
            {
                // Lines that fail to parse, or that parse to an array or scalar, are skipped
                // silently and get no parse-error response.
                if (JsonNode.Parse(line) is not JsonObject obj) continue;
                req = obj;
                // The id is cloned because a JsonNode can have only one parent, and it is attached
                // to the response object below.
                id = req["id"]?.DeepClone();
                method = req.Str("method");
            }
            catch { continue; }
            // Requests without an id are notifications and get no reply; an explicit "id": null
            // also reads as null here and is skipped.
            if (id is null) continue;
            JsonObject resp;
            try
            {
                // An unrecognized method throws MissingMethodException, which the first catch
                // turns into the -32601 error.
                JsonObject result = method switch
                {
                    "initialize" => new JsonObject
                    {
                        ["protocolVersion"] = req["params"].Str("protocolVersion") ?? "2025-06-18",
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = ServerName, ["version"] = "1.0.0" },
                    },
                    "ping" => new JsonObject(),
                    "tools/list" => new JsonObject { ["tools"] = Tools() },
                    "tools/call" => Call(req["params"]?.Str("name"), req["params"]?["arguments"] as JsonObject ?? new JsonObject(), send),
                    _ => throw new MissingMethodException(method),
                };
                resp = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
            }
            catch (MissingMethodException)
            {
                // -32601 is the JSON-RPC "method not found" code.
                resp = new JsonObject
                {
                    ["jsonrpc"] = "2.0", ["id"] = id,
                    ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" },
                };
            }
            catch (Exception ex)
            {
                // Any other exception maps to -32603 with its message appended; failures of send
                // itself never reach here, because Call catches them.
                resp = new JsonObject
                {
                    ["jsonrpc"] = "2.0", ["id"] = id,
                    ["error"] = new JsonObject { ["code"] = -32603, ["message"] = "Internal error: " + ex.Message },
                };
            }
            // Flushing after every line lets the client read each response immediately.
            output.WriteLine(resp.ToJsonString());
            output.Flush();
        }
        return 0;
    }

    /// <summary>
    /// Turns a tool call into a pipe request and converts the reply into an MCP tool result;
    /// failures come back as isError results, not JSON-RPC errors.
    /// </summary>
    private static JsonObject Call(string? name, JsonObject args, Func<JsonObject, JsonObject> send)
    {
        // Unknown or missing tool names get an error result; Tools() is reparsed on each check.
        if (name is null || !Tools().Any(t => t.Str("name") == name))
            return TextResult("Bilinmeyen araç: " + name, true);
        // An unset token becomes an empty string and is forwarded unchanged.
        string token = Environment.GetEnvironmentVariable(ScreenProtocol.TokenEnv) ?? "";
        JsonObject reply;
        // Any failure in send, such as no pipe name, a connect timeout, a pid mismatch or an
        // unreadable reply, becomes the PanelClosed message.
        try { reply = send(ScreenProtocol.Request(token, name, args)); }
        catch { return TextResult(PanelClosed, true); }
        // Only a JSON boolean true counts; a missing field, the string "true" or the number 1 all
        // fail.
        bool ok = reply["ok"] is JsonValue okv && okv.TryGetValue(out bool b) && b;
        if (!ok) return TextResult(reply.Str("error") ?? "İşlem başarısız.", true);
        // A non-empty image string takes precedence over text; the MIME type defaults to
        // image/png.
        if (reply.Str("image") is { Length: > 0 } png)
            return new() { ["content"] = new JsonArray { new JsonObject
                { ["type"] = "image", ["data"] = png, ["mimeType"] = reply.Str("mime") ?? "image/png" } },
                ["isError"] = false };
        // A successful reply without text yields a text item with an empty string.
        return TextResult(reply.Str("text") ?? "", false);
    }

    /// <summary>
    /// Builds a result with exactly one text content item; error sets isError.
    /// </summary>
    private static JsonObject TextResult(string text, bool error) => new()
    {
        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } },
        ["isError"] = error,
    };

    /// <summary>Bir isteği panel borusuna gönderip yanıtı okur. Boru sunucusunun süreç kimliği
    /// <c>JALNORO_SCREEN_PID</c> ile eşleşmezse istek gönderilmez.</summary>
    private static JsonObject PipeSend(JsonObject request)
    {
        // An empty or unset name throws IOException, which Call reports as PanelClosed.
        string? name = Environment.GetEnvironmentVariable(ScreenProtocol.PipeEnv);
        if (string.IsNullOrEmpty(name)) throw new IOException("boru yok");
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        // Waits up to 5000 ms; a timeout throws, and Call catches it.
        pipe.Connect(5000);
        // The pid check runs before anything is written, so the token and arguments are sent only
        // to the pid named in JALNORO_SCREEN_PID; an unset, unparsable or 0 value never matches.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint spid)
            || !ScreenProtocol.ServerPidMatches(Environment.GetEnvironmentVariable(ScreenProtocol.PidEnv), spid))
            throw new IOException("boru sunucusu jalnoRo değil");
        // false omits the byte order mark, so the first bytes on the pipe are the JSON line
        // itself.
        var enc = new UTF8Encoding(false);
        // leaveOpen is true for the writer and reader because the pipe's own using disposes it;
        // AutoFlush sends the request at WriteLine.
        using var w = new StreamWriter(pipe, enc, 4096, true) { AutoFlush = true };
        using var r = new StreamReader(pipe, enc, false, 4096, true);
        w.WriteLine(request.ToJsonString());
        // The exchange is one line out and one line in; end of stream before any line throws.
        string line = r.ReadLine() ?? throw new IOException("boru kapandı");
        // A reply that parses to anything but an object is rejected.
        return JsonNode.Parse(line) as JsonObject ?? throw new IOException("geçersiz yanıt");
    }

    /// <summary>
    /// Win32 call that reports the process id of the pipe's server end; a false return fails the
    /// check in PipeSend.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>MCP araç tanımları; her çağrıda yeni bir kopya döner.</summary>
    public static JsonArray Tools() => JsonNode.Parse("""
    [
      {"name":"screen_look","description":"Öndeki pencerenin içeriğini metin olarak okur (öğe adları, türleri, değerleri). Her işlemden önce önce bunu kullan. Görüntü (screen_shot) yalnız bu araç boş ya da yetersiz dönerse istenir.","inputSchema":{"type":"object","properties":{}}},
      {"name":"screen_shot","description":"Öndeki pencerenin ekran görüntüsünü alır. Yalnız screen_look boş döndüğünde (ör. özel çizilen arayüzler) kullan.","inputSchema":{"type":"object","properties":{}}},
      {"name":"screen_click","description":"Öndeki pencerede bir öğeye tıklar. Önce screen_look ile öğe adını bul ve element ile ver; ad yoksa x/y piksel koordinatı kullan.","inputSchema":{"type":"object","properties":{
        "element":{"type":"string","description":"screen_look çıktısındaki öğe adı"},
        "x":{"type":"integer","description":"Pencereye göre yatay piksel (element yoksa)"},
        "y":{"type":"integer","description":"Pencereye göre dikey piksel (element yoksa)"},
        "double":{"type":"boolean","description":"Çift tıklama"},
        "kalici":{"type":"boolean","description":"Bu eylem kalıcı bir sonuç doğuruyorsa (kaydet, gönder, sil, öde vb.) true ver; kullanıcıdan onay istenir"}}}},
      {"name":"screen_type","description":"Bir alana metin yazar. Şifre alanlarına yazılmaz. Önce screen_look ile alanı bul.","inputSchema":{"type":"object","required":["text"],"properties":{
        "element":{"type":"string","description":"Yazılacak alanın adı (verilmezse odaktaki alan)"},
        "text":{"type":"string","description":"Yazılacak metin"},
        "kalici":{"type":"boolean","description":"Yazma kalıcı bir sonuç doğuruyorsa true ver; kullanıcıdan onay istenir"}}}},
      {"name":"screen_key","description":"Tuş veya kısayol gönderir (ör. Tab, Ctrl+S, Enter).","inputSchema":{"type":"object","required":["keys"],"properties":{
        "keys":{"type":"string","description":"Tuş ya da kısayol, ör. 'Ctrl+S'"},
        "kalici":{"type":"boolean","description":"Tuş kalıcı bir sonuç doğuruyorsa (Enter ile kaydetme vb.) true ver; kullanıcıdan onay istenir"}}}},
      {"name":"screen_wait_user","description":"Kullanıcıdan bir şey yapmasını ister (ör. şifre girmek, kod onaylamak) ve o bitirene kadar bekler.","inputSchema":{"type":"object","required":["message"],"properties":{
        "message":{"type":"string","description":"Kullanıcıya gösterilecek kısa Türkçe yönerge"}}}},
      {"name":"screen_focus","description":"Başka bir pencereyi öne alır ve sonraki işlemlerin hedefi yapar.","inputSchema":{"type":"object","properties":{
        "title":{"type":"string","description":"Pencere başlığında geçen metin"},
        "process":{"type":"string","description":"İşlem (exe) adı, ör. notepad"}}}}
    ]
    """)!.AsArray();

    /// <summary>Sohbet sürecinin bu sunucuyu stdio ile başlatması için kullanılan tanım.</summary>
    public static JsonObject LaunchNode(string exe, string pipe, string token, int pid) => new()
    {
        ["type"] = "stdio",
        ["command"] = exe,
        ["args"] = new JsonArray { Flag },
        ["env"] = new JsonObject
        {
            [ScreenProtocol.PipeEnv] = pipe,
            [ScreenProtocol.TokenEnv] = token,
            [ScreenProtocol.PidEnv] = pid.ToString(CultureInfo.InvariantCulture),
        },
    };
}
