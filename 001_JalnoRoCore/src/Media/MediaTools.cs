/*
 * Installs the ffmpeg bundle, the whisper bundle and the speech model under the app data directory
 * when they are needed. EnsureFfmpegAsync and EnsureWhisperAsync return at once if the expected
 * files exist. Otherwise they call InstallAsync, which holds LockAsync's exclusive lock file for
 * the whole pass and checks each package again before downloading it.
 */
using System.Security.Cryptography;

namespace JalnoRo.Core.Media;

/// <summary>
/// Lazy installer for the media toolchain (ffmpeg, whisper.cpp + model): one cross-process file
/// lock, SHA-256 check of every download, archives extracted to a sibling temp directory and then
/// moved into place. Large first run. A no-op once the executables are present.
/// </summary>
public static class MediaTools
{
    public static string Dir => Path.Combine(AppPaths.DataDir, "tools");
    public static string FfmpegExe => Path.Combine(Dir, Ffmpeg.Dest, "ffmpeg.exe");   // extracted bundle root-relative
    public static string FfprobeExe => Path.Combine(Dir, Ffmpeg.Dest, "ffprobe.exe");
    public static string WhisperExe => Path.Combine(Dir, Whisper.Dest, "whisper-cli.exe");
    public static string WhisperModel => Path.Combine(Dir, Model.Dest, Model.File);

    private static string BaseUrl
    {
        get
        {
            // The environment variable overrides the download root. A blank or whitespace value
            // falls back to the built-in address.
            string? cdn = Environment.GetEnvironmentVariable("JALNORO_TOOLS_BASE");
            if (string.IsNullOrWhiteSpace(cdn))
                cdn = "https://downloads.example/assets/downloads/jalnoro-tools/";
            // The root always ends in '/', so BaseUrl + p.File forms a path: "…/tools" becomes
            // "…/tools/" followed by the file name.
            return cdn.EndsWith('/') ? cdn : cdn + "/";
        }
    }

    // Pinned packages with their SHA-256 digests and sizes.
    private static readonly Pkg Ffmpeg = new("jalnoro-ffmpeg-9.1-win64.zip", "29d5b5b8465ff41dbf6e5b87e08ec05e52195a0597ae988707ac7a12c4f49a36", 80364640L, "ffmpeg-9.1", Zip: true);
    private static readonly Pkg Whisper = new("jalnoro-whisper-b5907-win64.zip", "6b05a746091b150ebfd49abc7757c05addead63565e8b6b5e27378069b9cde88", 4739237L, "whisper-b5907", Zip: true);
    private static readonly Pkg Model = new("ggml-small-q8_0.bin", "49c8fb02b65e6049d5fa6c04f81f53b867b5ec9540406812c643f177317f779f", 264464607L, "models", Zip: false);

    /// <summary>
    /// Only file existence is checked here, not digests.
    /// </summary>
    public static bool HasFfmpeg => File.Exists(FfmpegExe) && File.Exists(FfprobeExe);
    public static bool HasWhisper => File.Exists(WhisperExe) && File.Exists(WhisperModel);

    // Installed only on first use.
    public static Task EnsureFfmpegAsync(CancellationToken ct) =>
        HasFfmpeg ? Task.CompletedTask : InstallAsync(new[] { Ffmpeg }, ct);

    /// <summary>
    /// Both whisper packages go through one locked pass, and InstallAsync skips whichever one is
    /// already present.
    /// </summary>
    public static Task EnsureWhisperAsync(CancellationToken ct) =>
        HasWhisper ? Task.CompletedTask : InstallAsync(new[] { Whisper, Model }, ct);

    /// <summary>
    /// Opening with FileShare.None makes the file a lock across processes. A holder's open stream
    /// makes other openers get IOException and retry every second. After 30 minutes the filter no
    /// longer matches and the IOException propagates. Cancelling throws from Task.Delay.
    /// </summary>
    private static async Task<FileStream> LockAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(Dir);
        string path = Path.Combine(Dir, ".install.lock");
        DateTime until = DateTime.UtcNow.AddMinutes(30);
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(1000, ct); }
        }
    }

    private static async Task InstallAsync(IEnumerable<Pkg> pkgs, CancellationToken ct)
    {
        // The lock is released only after every package has been handled.
        await using var _ = await LockAsync(ct);
        foreach (var p in pkgs)
        {
            string dest = Path.Combine(Dir, p.Dest);
            // This recheck under the lock catches an install finished by another process during
            // the wait. A zip package counts as present if any .exe sits directly in its folder.
            bool present = p.Zip
                ? Directory.Exists(dest) && Directory.EnumerateFiles(dest, "*.exe").Any()
                : File.Exists(Path.Combine(dest, p.File));
            if (!present)
            {
                string tmp = Path.Combine(Dir, ".dl-" + Guid.NewGuid().ToString("N"));
                try
                {
                    // Integer division gives whole MiB, for example 80364640 / 1048576 = 76.
                    Log.Info($"Video aracı indiriliyor: {p.File} ({p.Size / 1048576} MB)");
                    using var http = Http.Create(TimeSpan.FromMinutes(60));   // long timeout for large downloads
                    // The string returned by the download is compared, ignoring case, with the
                    // pinned digest. On a mismatch nothing is moved into place.
                    string actual = await Http.DownloadFileAsync(http, BaseUrl + p.File, tmp, null, ct);
                    if (!string.Equals(actual, p.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("İndirilen video aracı doğrulanamadı: " + p.File);
                    if (p.Zip)
                    {
                        // Whole extraction to a sibling .tmp, then swap in: a failed extraction
                        // must never leave a gutted tree presenting as installed.
                        string stage = dest + ".tmp";
                        // A stage left by an earlier failed run is removed, because
                        // ExtractToDirectory does not overwrite existing files.
                        if (Directory.Exists(stage)) Directory.Delete(stage, true);
                        System.IO.Compression.ZipFile.ExtractToDirectory(tmp, stage);
                        // Directory.Move fails if the target exists, so the old tree is deleted
                        // first.
                        if (Directory.Exists(dest)) Directory.Delete(dest, true);
                        Directory.Move(stage, dest);
                    }
                    else
                    {
                        Directory.CreateDirectory(dest);
                        // overwrite replaces any earlier copy of the file.
                        File.Move(tmp, Path.Combine(dest, p.File), overwrite: true);
                    }
                    Log.Info("Video aracı kuruldu: " + p.File);
                }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            }
        }
    }

    /// <summary>
    /// Dest is the subfolder under Dir, Zip chooses extraction or a plain move, and Size is used
    /// only in the log message.
    /// </summary>
    private sealed record Pkg(string File, string Sha256, long Size, string Dest, bool Zip);
}
