namespace JalnoRo.Core.Chat;

/// <summary>A file sent with a message or produced by a turn (outbox).</summary>
public sealed class Attachment
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Mime { get; set; } = "application/octet-stream";
    public long Size { get; set; }
    public string? RemoteFileId { get; set; }

    public static Attachment FromFile(string path) => new()
    {
        Name = System.IO.Path.GetFileName(path),
        Path = System.IO.Path.GetFullPath(path),
        Mime = MimeTypes.FromPath(path),
        Size = new FileInfo(path).Length,
    };
}
