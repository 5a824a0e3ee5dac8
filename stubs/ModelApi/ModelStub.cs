// STAND-IN, not the real model API: a tiny local answerer for POST /v1/messages so the real Claude
// Code CLI can run offline (ANTHROPIC_BASE_URL=http://127.0.0.1:PORT, any ANTHROPIC_API_KEY).
// Rules: the reply is computed from the request's last user text, its first paragraph (before a
// blank line; the app appends its own context after one). When that paragraph names one of the
// request's tools (optionally followed by a JSON object, the tool input) the reply is that tool_use;
// after the tool result comes back the reply is text quoting the result. Otherwise the reply echoes
// that paragraph: "Yankı: <line> / <line>", plus " [N görsel]" for attached images (nothing when
// it is empty). MCP tools the CLI only names (deferred) are first loaded through its ToolSearch tool.
// Streams SSE when "stream" is true. MODEL_STUB_LOG=<file> appends every request to that file.
// Start: dotnet JalnoRo.ModelStub.dll --urls http://127.0.0.1:0  (prints "Now listening on: http://127.0.0.1:PORT"); tests run it in-process.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalnoRo.ModelStub;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var (app, url) = await ModelStub.StartAsync(args);
        Console.WriteLine("Now listening on: " + url);
        await app.WaitForShutdownAsync();
    }
}

public static class ModelStub
{
    /// <summary>Starts the stand-in (127.0.0.1, a free port unless --urls says otherwise); returns it and its base URL.</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var log = Environment.GetEnvironmentVariable("MODEL_STUB_LOG");
        app.MapPost("/v1/messages", async (HttpContext http) =>
        {
            var req = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
            if (log is { Length: > 0 }) File.AppendAllText(log, req.ToJsonString() + "\n");
            var content = Answer(req);
            var stopReason = content.Any(b => (string?)b["type"] == "tool_use") ? "tool_use" : "end_turn";
            var id = "msg_" + Guid.NewGuid().ToString("N")[..20];
            var model = (string?)req["model"] ?? "stub";
            var usage = new JsonObject { ["input_tokens"] = 10, ["output_tokens"] = 5 };

            if (req["stream"]?.GetValue<bool>() != true)
            {
                return Results.Json(new JsonObject
                {
                    ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                    ["content"] = new JsonArray(content.Select(c => (JsonNode)c.DeepClone()).ToArray()),
                    ["stop_reason"] = stopReason, ["stop_sequence"] = null, ["usage"] = usage,
                });
            }

            http.Response.ContentType = "text/event-stream";
            async Task Send(string ev, JsonObject data)
            {
                data["type"] = ev;
                await http.Response.WriteAsync($"event: {ev}\ndata: {data.ToJsonString()}\n\n");
                await http.Response.Body.FlushAsync();
            }
            await Send("message_start", new JsonObject { ["message"] = new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(),
                ["stop_reason"] = null, ["stop_sequence"] = null, ["usage"] = usage.DeepClone(),
            }});
            for (var i = 0; i < content.Count; i++)
            {
                var b = content[i];
                if ((string?)b["type"] == "text")
                {
                    await Send("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
                    // Two deltas, so streaming is really exercised.
                    var t = (string)b["text"]!;
                    foreach (var part in new[] { t[..(t.Length / 2)], t[(t.Length / 2)..] })
                        await Send("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = part } });
                }
                else
                {
                    await Send("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = new JsonObject
                        { ["type"] = "tool_use", ["id"] = b["id"]!.DeepClone(), ["name"] = b["name"]!.DeepClone(), ["input"] = new JsonObject() } });
                    await Send("content_block_delta", new JsonObject { ["index"] = i, ["delta"] = new JsonObject
                        { ["type"] = "input_json_delta", ["partial_json"] = b["input"]!.ToJsonString() } });
                }
                await Send("content_block_stop", new JsonObject { ["index"] = i });
            }
            await Send("message_delta", new JsonObject
            {
                ["delta"] = new JsonObject { ["stop_reason"] = stopReason, ["stop_sequence"] = null },
                ["usage"] = new JsonObject { ["output_tokens"] = 5 },
            });
            await Send("message_stop", new JsonObject());
            return Results.Empty;
        });

        // Token counting, used by some CLI versions before a turn.
        app.MapPost("/v1/messages/count_tokens", () => Results.Json(new { input_tokens = 10 }));
        await app.StartAsync();
        return (app, app.Urls.First().TrimEnd('/'));
    }

    static List<JsonObject> Answer(JsonObject req)
    {
        var messages = (req["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        static bool HasToolResult(JsonObject m) => Blocks(m).Any(b => (string?)b["type"] == "tool_result");
        // The CLI may put a "system" entry after the user's; only user messages count.
        var users = messages.Where(m => (string?)m["role"] == "user").ToList();
        var prompt = users.LastOrDefault(m => !HasToolResult(m));
        var text = prompt is null ? "" : string.Join("\n", Blocks(prompt).Where(b => (string?)b["type"] == "text")
            .Select(b => (string?)b["text"] ?? "").Where(t => !t.TrimStart().StartsWith("<system-reminder>")));
        // The user's own words: what comes before the first blank line (the app appends its context after one).
        var first = text.Replace("\r", "").Split("\n\n")[0].Trim();

        // Tools sent with a schema can be called at once; MCP tools the CLI only names (deferred) are
        // loaded through its ToolSearch tool first.
        var tools = (req["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var callable = tools.Where(t => t["defer_loading"]?.GetValue<bool>() != true).Select(t => (string?)t["name"]).OfType<string>().ToHashSet();
        var rest = req.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }).Replace(JsonSerializer.Serialize(text)[1..^1], "");
        var deferred = Regex.Matches(rest, @"mcp__[A-Za-z0-9_-]+").Select(m => m.Value).Where(n => !callable.Contains(n));
        var hit = callable.Concat(deferred).Distinct()
            .Select(n => (Name: n, M: Regex.Match(first, @"(?<![\w-])" + Regex.Escape(n) + @"(?![\w-])")))
            .Where(x => x.M.Success).OrderBy(x => x.M.Index).ThenByDescending(x => x.Name.Length).FirstOrDefault();

        var last = users.LastOrDefault();
        if (last is not null && HasToolResult(last))
        {
            var asked = messages.LastOrDefault(m => (string?)m["role"] == "assistant") is { } a
                ? Blocks(a).LastOrDefault(b => (string?)b["type"] == "tool_use") : null;
            if ((string?)asked?["name"] == "ToolSearch" && hit.Name is not null) return [ToolUse(hit.Name, InputAfter(first, hit.M))];
            var tr = Blocks(last).First(b => (string?)b["type"] == "tool_result");
            return [Text("Araç sonucu: " + Flatten(tr["content"]).Trim())];
        }
        if (hit.Name is not null)
            return [callable.Contains(hit.Name) || !callable.Contains("ToolSearch")
                ? ToolUse(hit.Name, InputAfter(first, hit.M))
                : ToolUse("ToolSearch", new JsonObject { ["query"] = "select:" + hit.Name, ["max_results"] = 1 })];

        // Empty user text (only the app's context block after a blank line) gives an empty reply.
        var images = prompt is null ? 0 : Blocks(prompt).Count(b => (string?)b["type"] == "image");
        return first.Length == 0 ? [] : [Text("Yankı: " + string.Join(" / ", first.Split('\n').Select(l => l.Trim())) + (images > 0 ? $" [{images} görsel]" : ""))];
    }

    static JsonObject InputAfter(string text, Match m)
    {
        var rest = text[(m.Index + m.Length)..].TrimStart();
        if (!rest.StartsWith('{')) return new JsonObject();
        try
        {
            var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(rest));
            return JsonNode.Parse(ref reader) as JsonObject ?? new JsonObject();
        }
        catch (JsonException) { return new JsonObject(); }
    }

    static JsonObject ToolUse(string name, JsonObject input) =>
        new() { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..20], ["name"] = name, ["input"] = input };

    static JsonObject Text(string t) => new() { ["type"] = "text", ["text"] = t };

    static IEnumerable<JsonObject> Blocks(JsonObject m) => m["content"] switch
    {
        JsonArray a => a.OfType<JsonObject>(),
        JsonValue v when v.TryGetValue<string>(out var s) => [Text(s)],
        _ => [],
    };

    static string Flatten(JsonNode? c) => c switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray a => string.Join("\n", a.OfType<JsonObject>().Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"])),
        _ => "",
    };
}
