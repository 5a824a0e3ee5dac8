using System.Text.Json.Nodes;
using JalnoRo.Core.Relay;

namespace JalnoRo.Core.Mcp;

public static partial class BuiltinMcp
{
    /// <summary>
    /// remote_* tools: the call goes through the relay ("xop") to the chosen server, which answers
    /// {text, is_error, file_id?, name?}. Files travel by relay file id. The first line of every
    /// answer is the XopMarker the interface draws as a card.
    /// </summary>
    static JsonObject RemoteCall(RelayClient c, string name, JsonObject a, CancellationToken ct)
    {
        var token = OwnerToken();
        if (token is null) return Text(NoTokenMessage, true);
        var server = Json.Str(a, "server");
        if (string.IsNullOrWhiteSpace(server)) return Text("server gerekli: önce list_servers ile sunucu id'sini al.", true);
        var marker = XopMarker(XopLabel(name, a, ServerLabelFor(c, token, server, ct))) + "\n";
        var args = (JsonObject)a.DeepClone();
        args.Remove("server");
        try
        {
            if (name == "remote_file_put")
            {
                // The local path stays here; the target gets the uploaded file's id and its own path.
                var local = Json.Str(a, "local_path");
                if (string.IsNullOrWhiteSpace(local) || !File.Exists(local))
                    return Text(marker + "Dosya bulunamadı: " + local, true);
                if (new FileInfo(local).Length > XopMaxFile) return Text(marker + "Dosya çok büyük (en çok 50 MB).", true);
                args.Remove("local_path");
                args["file_id"] = c.UploadFileAsync(local, ct).GetAwaiter().GetResult();
            }
            var r = c.XopCallAsync(token, server, name, args, ct).GetAwaiter().GetResult();
            var text = Json.Str(r, "text") ?? "";
            var isError = Json.Bool(r, "is_error");
            if (name == "remote_file_get" && !isError && Json.Str(r, "file_id") is { Length: > 0 } fileId)
                text = "Dosya indirildi: " + Download(c, fileId, Json.Str(r, "name") ?? FileName(a) ?? "dosya", ct)
                    + (text.Length > 0 ? "\n" + text : "");
            return Text(marker + text, isError);
        }
        catch (RelayException ex) { return Text(marker + XopError(ex.StatusCode, RelayMessage(ex)), true); }
        catch (InvalidDataException ex) { return Text(marker + ex.Message, true); }
    }

    /// <summary>Saves a relay file under WorkDir\remote and returns its path; past XopMaxFile it is dropped.</summary>
    static string Download(RelayClient c, string fileId, string name, CancellationToken ct)
    {
        var (content, _, _) = c.OpenFileAsync(fileId, ct).GetAwaiter().GetResult();
        var path = AppPaths.UniquePath(Path.Combine(AppPaths.WorkDir, "remote"), name);
        using (content)
        using (var file = File.Create(path))
        {
            var buffer = new byte[81920];
            for (int n; (n = content.Read(buffer)) > 0;)
            {
                file.Write(buffer, 0, n);
                if (file.Length <= XopMaxFile) continue;
                file.Close();
                File.Delete(path);
                throw new InvalidDataException("Dosya çok büyük (en çok 50 MB).");
            }
        }
        return path;
    }
}
