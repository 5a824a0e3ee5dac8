/*
 * Maps a file extension to a MIME type through a case-insensitive table, and tells which of those
 * types can be sent inline as an image.
 */
namespace JalnoRo.Core.Chat;

public static class MimeTypes
{
    /// <summary>
    /// Keys keep the leading dot because Path.GetExtension returns it. OrdinalIgnoreCase lets
    /// ".PNG" match ".png".
    /// </summary>
    static readonly Dictionary<string, string> ByExt = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".htm"] = "text/html", [".css"] = "text/css", [".js"] = "text/javascript",
        [".json"] = "application/json", [".txt"] = "text/plain", [".md"] = "text/markdown", [".csv"] = "text/csv",
        [".xml"] = "application/xml", [".svg"] = "image/svg+xml", [".png"] = "image/png", [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp", [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon", [".pdf"] = "application/pdf", [".zip"] = "application/zip",
        [".doc"] = "application/msword", [".xls"] = "application/vnd.ms-excel",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".m4a"] = "audio/mp4",
        [".mp4"] = "video/mp4", [".mov"] = "video/quicktime", [".webm"] = "video/webm",
        [".woff"] = "font/woff", [".woff2"] = "font/woff2",
    };

    /// <summary>
    /// An unknown or missing extension gives application/octet-stream, as for "notes" or "a.heic".
    /// Only the last extension counts, so "a.tar.gz" also falls back.
    /// </summary>
    public static string FromPath(string path)
        => ByExt.TryGetValue(Path.GetExtension(path), out var m) ? m : "application/octet-stream";

    /// <summary>The image types the model accepts inline.</summary>
    public static bool IsClaudeImage(string? mime) => mime is "image/png" or "image/jpeg" or "image/gif" or "image/webp";
}
