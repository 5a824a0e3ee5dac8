/*
 * Starts the CLI for one turn, writes the prompt to stdin, and reads stdout line by line. Each
 * JSON object goes to onEvent, while the session id, rate-limit info and final result are
 * collected into a ClaudeTurnResult. Environment comes from ClaudeEnvironment first, then from the
 * request's Env. A stall timer restarted on every line and the caller's token both kill the
 * process tree. A run also counts as an error when no result event arrived or the exit code is
 * nonzero.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoRo.Core.Setup;

namespace JalnoRo.Core.Chat;

/// <summary>
/// Runs one turn of the Claude Code CLI (<see cref="AppPaths.CliExe"/>) in print mode with
/// stream-json output; every stdout line goes to the caller as a JSON event.
/// </summary>
public static class ClaudeRunner
{
    /// <summary>A run that prints nothing for this long is ended as stalled.</summary>
    public static TimeSpan StallLimit { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Each list item becomes one entry in ArgumentList, so values containing spaces need no
    /// quoting.
    /// </summary>
    static List<string> Arguments(ClaudeTurnRequest req)
    {
        var a = new List<string> { "-p", "--output-format", "stream-json", "--verbose", "--include-partial-messages" };
        // With images, stdin must be stream-json, which matches what Input writes.
        if (req.Images.Count > 0) a.AddRange(["--input-format", "stream-json"]);
        if (!string.IsNullOrWhiteSpace(req.ResumeSessionId)) a.AddRange(["--resume", req.ResumeSessionId]);
        if (!string.IsNullOrWhiteSpace(req.Model)) a.AddRange(["--model", req.Model]);
        if (!string.IsNullOrWhiteSpace(req.AppendSystemPrompt)) a.AddRange(["--append-system-prompt", req.AppendSystemPrompt]);
        if (!string.IsNullOrWhiteSpace(req.PermissionMode)) a.AddRange(["--permission-mode", req.PermissionMode]);
        // Tool names follow the flag as separate arguments.
        if (req.DisallowedTools.Count > 0) { a.Add("--disallowedTools"); a.AddRange(req.DisallowedTools); }
        // Print mode cannot ask: the turn's own MCP servers are allowed up front.
        if (req.McpServers.Count > 0) { a.Add("--allowedTools"); a.AddRange(req.McpServers.Select(s => "mcp__" + s)); }
        // --add-dir is repeated once for each directory.
        foreach (var d in req.AddDirs) a.AddRange(["--add-dir", d]);
        if (!string.IsNullOrEmpty(req.McpConfigPath)) a.AddRange(["--mcp-config", req.McpConfigPath]);
        return a;
    }

    /// <summary>The prompt on stdin: plain text, or one stream-json user message when images go with it.</summary>
    static string Input(ClaudeTurnRequest req)
    {
        // Without images, the prompt goes as raw text with no trailing newline.
        if (req.Images.Count == 0) return req.Prompt;
        var content = new JsonArray();
        foreach (var i in req.Images)
            content.Add(new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = i.MediaType, ["data"] = i.Base64 } });
        // The text part comes after the images in the content array.
        content.Add(new JsonObject { ["type"] = "text", ["text"] = req.Prompt });
        return new JsonObject { ["type"] = "user", ["message"] = new JsonObject { ["role"] = "user", ["content"] = content } }.ToJsonString() + "\n";
    }

    public static async Task<ClaudeTurnResult> RunAsync(ClaudeTurnRequest req, Action<JsonNode> onEvent, CancellationToken ct)
    {
        var r = new ClaudeTurnResult();
        // An already-cancelled token returns before any process starts, leaving ExitCode at 0.
        if (ct.IsCancellationRequested) return Ended(r, cancelled: true);
        // A missing engine gives an error result instead of throwing.
        if (!File.Exists(AppPaths.CliExe))
            return new ClaudeTurnResult { IsError = true, ExitCode = -1, StdErr = "Yapay zeka motoru kurulu değil: " + AppPaths.CliExe };

        // UTF-8 without a byte-order mark, so stdin does not start with one.
        var utf8 = new UTF8Encoding(false);
        var psi = new ProcessStartInfo(AppPaths.CliExe)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = utf8, StandardOutputEncoding = utf8, StandardErrorEncoding = utf8,
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppPaths.WorkDir,
        };
        foreach (var a in Arguments(req)) psi.ArgumentList.Add(a);
        // A null value removes a variable inherited from this process.
        foreach (var (k, v) in ClaudeEnvironment.Build(SettingsStore.Load()))
            if (v is null) psi.Environment.Remove(k); else psi.Environment[k] = v;
        // Applied last, so request values override those from ClaudeEnvironment.
        foreach (var (k, v) in req.Env) psi.Environment[k] = v;

        // The process starts in WorkDir, so the folder has to exist.
        Directory.CreateDirectory(AppPaths.WorkDir);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Yapay zeka motoru başlatılamadı.");
        // Stderr is drained in the background from the start, so a full stderr pipe cannot block
        // the CLI while stdout is read.
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);
        // Cancellation and a stall both end the process; its stdout then closes and the loop ends.
        using var stall = new CancellationTokenSource(StallLimit);
        using var end = CancellationTokenSource.CreateLinkedTokenSource(ct, stall.Token);
        // Errors from Kill, such as the process having already exited, are ignored.
        using var kill = end.Token.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
        // Closing stdin tells the CLI that the prompt is complete.
        try { await p.StandardInput.WriteAsync(Input(req)); p.StandardInput.Close(); }
        catch (IOException) { } // the CLI ended early; its exit code and stderr tell why
        var sawResult = false;
        try
        {
            string? line;
            while ((line = await p.StandardOutput.ReadLineAsync()) is not null)
            {
                // Every line, whether it parses or not, pushes the stall deadline a full
                // StallLimit forward.
                stall.CancelAfter(StallLimit);
                JsonNode? node;
                // Lines that are not JSON objects are skipped and never reach onEvent.
                try { node = JsonNode.Parse(line); } catch (JsonException) { continue; }
                if (node is not JsonObject o) continue;
                switch (Json.Str(o, "type"))
                {
                    case "system" when Json.Str(o, "subtype") == "init":
                        r.SessionId = Json.Str(o, "session_id");
                        break;
                    case "rate_limit_event":
                        r.RateLimitInfo = o["rate_limit_info"]?.DeepClone();
                        break;
                    case "result":
                        sawResult = true;
                        // Keeps the session id from the init event when the result event has none.
                        r.SessionId = Json.Str(o, "session_id") ?? r.SessionId;
                        r.IsError = Json.Bool(o, "is_error");
                        // Without result text, the strings in the errors array are joined with
                        // newlines.
                        r.ResultText = Json.Str(o, "result")
                            ?? (o["errors"] is JsonArray errs ? string.Join("\n", errs.Select(Json.AsStr).OfType<string>()) : null);
                        r.CostUsd = Json.Num(o, "total_cost_usd");
                        r.DurationMs = Json.Num(o, "duration_ms") is { } ms ? (long)ms : null;
                        break;
                }
                // Every JSON object is forwarded, including the ones handled above.
                onEvent(o);
            }
        }
        catch
        {
            // onEvent threw: no CLI (or its MCP children) outlives the turn.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        // Not cancellable, because the registered kill already ends the process.
        await p.WaitForExitAsync(CancellationToken.None);
        r.ExitCode = p.ExitCode;
        // A child that kept stderr open must not hold the turn.
        if (await Task.WhenAny(stderr, Task.Delay(TimeSpan.FromSeconds(5))) == stderr) r.StdErr = Json.Truncate((await stderr).Trim(), 8000);
        // Caller cancellation is checked before the stall, so a run hit by both is reported as
        // cancelled.
        if (ct.IsCancellationRequested) return Ended(r, cancelled: true);
        if (stall.IsCancellationRequested) return Ended(r, cancelled: false);
        // A clean exit without a result event, or a result with a nonzero exit code, still counts
        // as an error.
        if (!sawResult || r.ExitCode != 0) r.IsError = true;
        return r;
    }

    /// <summary>
    /// Sets IsError and exactly one of Cancelled or Stalled.
    /// </summary>
    static ClaudeTurnResult Ended(ClaudeTurnResult r, bool cancelled)
    {
        r.IsError = true;
        if (cancelled) r.Cancelled = true; else r.Stalled = true;
        return r;
    }
}
