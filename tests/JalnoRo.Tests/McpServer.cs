using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Mcp;
using Xunit;

namespace JalnoRo.Tests;

/// <summary>
/// The built-in tool server started as the CLI starts it: BuiltinMcp.LaunchNode's command
/// (jalnoRo.Service.exe --mcp-jalnoro) and env, spoken to over stdio.
/// </summary>
public sealed class McpServer : IDisposable
{
    readonly Process _p;
    int _id;

    public McpServer(string owner, string? ownerToken = null, long? analysisId = null)
        : this(BuiltinMcp.LaunchNode(SettingsStore.Load(), owner, "c1", analysisId, ownerToken)
            ?? throw new InvalidOperationException("LaunchNode: not a signed-in server, or no service exe")) { }

    McpServer(JsonNode node)
    {
        LinkTools(TestEnv.DataDir);
        var psi = new ProcessStartInfo(Json.Str(node, "command")!)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in node["args"]?.AsArray() ?? []) psi.ArgumentList.Add(Json.AsStr(a)!);
        foreach (var (k, v) in node["env"]?.AsObject() ?? []) psi.Environment[k] = Json.AsStr(v);
        _p = Process.Start(psi)!;
        if (psi.ArgumentList.Count == 0) _p.BeginOutputReadLine(); // the service's own log lines are drained unread
    }

    /// <summary>The whole service (its workers, RelayWorker among them) on another data folder, as a second server.</summary>
    public static McpServer Service(string dataDir) =>
        new(new JsonObject { ["command"] = BuiltinMcp.ServiceExe, ["env"] = new JsonObject { ["JALNORO_DATA_DIR"] = dataDir } });

    public JsonNode Send(string method, JsonObject? args = null)
    {
        var id = ++_id;
        _p.StandardInput.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = args }.ToJsonString());
        var reply = JsonNode.Parse(_p.StandardOutput.ReadLine() ?? throw new IOException("tool server closed"))!;
        Assert.Equal(id, (int)reply["id"]!);
        return reply["result"] ?? reply["error"]!;
    }

    /// <summary>tools/call: the text parts joined, whether it is an error, and the whole result.</summary>
    public (string Text, bool Error, JsonNode Result) Call(string tool, JsonObject? args = null)
    {
        var r = Send("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = args ?? new JsonObject() });
        var text = string.Join("\n", r["content"]!.AsArray().Where(c => Json.Str(c, "type") == "text").Select(c => Json.Str(c, "text")));
        return (text, Json.Bool(r, "isError"), r);
    }

    /// <summary>A call the tool must refuse with its own error; returns that error's text.</summary>
    public string Refused(string tool, JsonObject? args = null)
    {
        var r = Call(tool, args);
        Assert.True(r.Error, r.Text);
        return r.Text;
    }

    static readonly HashSet<string> Linked = [];

    /// <summary>Debian's python3, ffmpeg and the whisper-cli stand-in in a data folder (scripts/link-tools.sh).</summary>
    public static void LinkTools(string dataDir)
    {
        if (!Linked.Add(dataDir)) return;
        var r = ProcessRunner.RunAsync("bash", [Path.Combine(Repo(), "..", "..", "scripts", "link-tools.sh"), dataDir]).GetAwaiter().GetResult();
        Assert.True(r.ExitCode == 0, r.StdErr);
    }

    // The checkout's tests folder, found from this file's own path (the output folder may lie outside it).
    static string Repo([System.Runtime.CompilerServices.CallerFilePath] string here = "") => Path.GetDirectoryName(here)!;

    /// <summary>A one-sheet .xlsx with inline strings and numbers, the least ExcelDataReader reads.</summary>
    public static void WriteXlsx(string path, string sheet, params object[][] rows)
    {
        const string ns = "http://schemas.openxmlformats.org", rel = ns + "/officeDocument/2006/relationships";
        string Rels(string type, string target) => $"<Relationships xmlns=\"{ns}/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{rel}/{type}\" Target=\"{target}\"/></Relationships>";
        string Cell(object v) => v is string s ? $"<c t=\"inlineStr\"><is><t>{s}</t></is></c>" : $"<c><v>{Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)}</v></c>";
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        Add("[Content_Types].xml", $"<Types xmlns=\"{ns}/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/></Types>");
        Add("_rels/.rels", Rels("officeDocument", "xl/workbook.xml"));
        Add("xl/workbook.xml", $"<workbook xmlns=\"{ns}/spreadsheetml/2006/main\" xmlns:r=\"{rel}\"><sheets><sheet name=\"{sheet}\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
        Add("xl/_rels/workbook.xml.rels", Rels("worksheet", "worksheets/sheet1.xml"));
        Add("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}/spreadsheetml/2006/main\"><sheetData>{string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(Cell)) + "</row>"))}</sheetData></worksheet>");
    }

    public void Dispose()
    {
        _p.StandardInput.Close();
        if (!_p.WaitForExit(_p.StartInfo.ArgumentList.Count > 0 ? 5000 : 0)) _p.Kill(true);
        _p.Dispose();
    }
}
