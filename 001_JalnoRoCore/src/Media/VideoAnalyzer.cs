/*
 * Probes a video with ffprobe, builds timestamped contact sheets from frames chosen by scene
 * changes, pulls stamped frames from a time range, and transcribes speech with a local Whisper
 * run. All outputs land in a per-file cache folder from CacheDir, so OverviewAsync, FramesAsync
 * and TranscriptAsync can reuse earlier frame lists, sheets, images and transcripts. OverviewAsync
 * runs ProbeAsync, then SampleAsync feeds Select, and the chosen times go to SheetsAsync, which
 * renders each frame through FrameAsync and tiles them with ffmpeg. Every tool call goes through
 * Run, which turns a timeout into an exception; Ff adds quiet ffmpeg flags and also throws on a
 * nonzero exit.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalnoRo.Core.Media;

/// <summary>Video yoklama/inceleme: ffprobe, sahne seçimli kare ızgaraları, yerel konuşma dökümü.</summary>
public static class VideoAnalyzer
{
    /// <summary>
    /// Invariant culture keeps "." as the decimal point when parsing ffprobe output and when
    /// formatting numbers into ffmpeg arguments, whatever the system locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Filled by ProbeAsync; Width and Height are already swapped for rotated video, and Duration
    /// stays 0 when neither the format nor the stream reports one.
    /// </summary>
    public sealed class Info { public double Duration; public int Width, Height; public double Fps; public bool HasAudio; public string VideoCodec; public long Size; }

    public static string CacheRoot => Path.Combine(AppPaths.DataDir, "cache", "video");

    /// <summary>
    /// Strips whitespace and surrounding quotes, resolves relative paths against AppPaths.WorkDir
    /// rather than the process directory, and throws when the file does not exist.
    /// </summary>
    public static string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Video dosyasının yolu gerekli.");
        path = path.Trim().Trim('"');
        string full = Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppPaths.WorkDir, path));
        if (!File.Exists(full)) throw new InvalidOperationException("Dosya bulunamadı: " + path);
        return full;
    }

    static string CacheDir(string file)
    {
        var fi = new FileInfo(file);
        // The key is the first 20 hex characters of a SHA-256 over the lowercased full path, the
        // length and the last-write ticks, so replacing or editing the file yields a new folder
        // and leaves the old one for Cleanup.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks))).Substring(0, 20).ToLowerInvariant();
        string dir = Path.Combine(CacheRoot, key);
        Directory.CreateDirectory(dir);
        // Each use counts as a write, so the cleanup below never deletes the folder it returns.
        Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow);
        Cleanup();
        return dir;
    }

    static DateTime _lastCleanup;
    static void Cleanup()      // saatte en çok bir kez; 7 günden eski cache silinir
    {
        // _lastCleanup starts at DateTime.MinValue, so the first call in a process always scans;
        // later calls within an hour return at once.
        if ((DateTime.UtcNow - _lastCleanup).TotalHours < 1) return;
        _lastCleanup = DateTime.UtcNow;
        try
        {
            // Any folder whose last-write time is more than seven days old is deleted; every
            // failure is swallowed so cleanup never breaks the operation that triggered it.
            foreach (string d in Directory.EnumerateDirectories(CacheRoot))
                if ((DateTime.UtcNow - Directory.GetLastWriteTimeUtc(d)).TotalDays > 7) { try { Directory.Delete(d, true); } catch { } }
        }
        catch { }
    }

    /// <summary>Aracı zaman aşımıyla çalıştırır; zaman aşımında açık hata verir.</summary>
    static async Task<ProcessResult> Run(string exe, IEnumerable<string> args, string cwd, TimeSpan timeout, CancellationToken ct)
    {
        var r = await ProcessRunner.RunAsync(exe, args, cwd: cwd, timeout: timeout, ct: ct);
        // The timeout is checked before the exit code, so callers get the timeout message rather
        // than a misleading exit status.
        if (r.TimedOut) throw new InvalidOperationException(Path.GetFileNameWithoutExtension(exe) + " zaman aşımına uğradı.");
        return r;
    }

    static async Task Ff(IEnumerable<string> args, string cwd, CancellationToken ct, int timeoutSec = 600)
    {
        // -y lets reruns overwrite outputs already in the cache folder, and -loglevel error keeps
        // stderr to real errors, which become the exception text cut to 300 characters.
        var r = await Run(MediaTools.FfmpegExe, new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args), cwd, TimeSpan.FromSeconds(timeoutSec), ct);
        if (r.ExitCode != 0) throw new InvalidOperationException("Video işlenemedi: " + Json.Truncate(r.StdErr.Trim(), 300));
    }

    public static string Clock(double t)
    {
        // Negative times clamp to zero and hours appear only from one hour up, with seconds
        // truncated: 75.9 gives "01:15", 3725 gives "1:02:05".
        if (t < 0) t = 0;
        var ts = TimeSpan.FromSeconds(t);
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes:00}:{ts.Seconds:00}";
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 0.5 gives "0.5", 2 gives "2", 1.23456
    /// gives "1.235".
    /// </summary>
    static string F(double v) { return v.ToString("0.###", Inv); }

    public static async Task<Info> ProbeAsync(string file, CancellationToken ct)
    {
        await MediaTools.EnsureFfmpegAsync(ct);    // ffprobe aynı paketle gelir
        var r = await Run(MediaTools.FfprobeExe, new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", file }, Path.GetDirectoryName(file), TimeSpan.FromSeconds(60), ct);
        var j = JsonNode.Parse(r.StdOut) ?? throw new InvalidOperationException("Video okunamadı.");
        var i = new Info { Size = new FileInfo(file).Length };
        // A missing or unparsable format duration leaves Duration at 0; the stream duration below
        // may still fill it.
        double.TryParse(Json.Str(j["format"], "duration"), NumberStyles.Float, Inv, out i.Duration);
        foreach (var s in j["streams"]?.AsArray() ?? new JsonArray())
        {
            string type = Json.Str(s, "codec_type");
            if (type == "audio") i.HasAudio = true;
            // Only the first accepted video stream is used; Width still being 0 means none has
            // been accepted yet, and attached pictures are skipped with continue.
            if (type == "video" && i.Width <= 0)     // kapak resmi/posterler video akışı sayılmaz
            {
                if (s?["disposition"]?["attached_pic"]?.GetValue<int>() == 1) continue;
                i.VideoCodec = Json.Str(s, "codec_name"); i.Width = (int)(Json.Num(s, "width") ?? 0); i.Height = (int)(Json.Num(s, "height") ?? 0);
                string fr = Json.Str(s, "avg_frame_rate") ?? Json.Str(s, "r_frame_rate");
                // avg_frame_rate is preferred; "30000/1001" gives 29.97, while "0/0" is rejected
                // by the d > 0 test and leaves Fps at 0.
                if (fr != null) { var fp = fr.Split('/'); if (fp.Length == 2 && double.TryParse(fp[0], Inv, out double n) && double.TryParse(fp[1], Inv, out double d) && d > 0) i.Fps = n / d; }
                if (i.Duration <= 0) double.TryParse(Json.Str(s, "duration"), NumberStyles.Float, Inv, out i.Duration);
                // dikey kaydedilmiş videolarda depolanan boyut dönük gelir (rotation değeri negatif de olabilir)
                double rot = 0;
                // The last rotation entry in side data wins; the rotate tag is consulted only when
                // side data gave 0.
                foreach (var sd in s?["side_data_list"]?.AsArray() ?? new JsonArray()) { var rr = Json.Num(sd, "rotation"); if (rr.HasValue) rot = rr.Value; }
                if (rot == 0 && double.TryParse(s != null ? Json.Str(s["tags"], "rotate") : null, Inv, out double rt)) rot = rt;
                // Swaps when the rotation is within one degree of an odd multiple of 90: -90 and
                // 270 both reduce to 90 and swap, 180 reduces to 0 and does not.
                if (Math.Abs(Math.Abs(rot) % 180 - 90) < 1) (i.Width, i.Height) = (i.Height, i.Width);
            }
        }
        if (i.Width == 0) throw new InvalidOperationException("Dosyada görüntü yok (yalnız ses olabilir); video_transcript ile konuşma dökümü alınabilir.");
        return i;
    }

    /// <summary>Videonun her yerinden kare örnekle; her kare için 9×8 gri görüntüden 64 bitlik fark özeti ve sahne puanı.</summary>
    static async Task<List<Sample>> SampleAsync(string file, Info info, string work, CancellationToken ct)
    {
        double dur = Math.Max(info.Duration, .1);
        // stride is the sampling rate in frames per second: 4 up to 60 s, 2 up to 600 s, otherwise
        // 1200/dur, so a 3600 s video samples 0.333 fps, about 1200 frames; the 0.1 floor lets
        // videos over 12000 s exceed 1200.
        double stride = dur <= 60 ? 4 : dur <= 600 ? 2 : Math.Max(.1, 1200 / dur);   // ≤1 dk: saniyede 4, ≤10 dk: saniyede 2, daha uzunda toplam ~1200 kare
        string scores = Path.Combine(work, "scores.txt"), raw = Path.Combine(work, "tiny.raw");
        // her örnek karenin zamanı ve sahne puanı scores.txt'ye, küçültülmüş gri hali tiny.raw'a yazılır
        await Ff(new[] { "-i", file, "-an", "-sn", "-dn", "-vf", "fps=" + F(stride) + ",scale=256:-2,select='gte(scene,0)',metadata=print:file=scores.txt,scale=9:8:flags=area,format=gray", "-f", "rawvideo", "tiny.raw" }, work, ct, 1800);
        var times = new List<double>(); var scores1 = new List<double>();
        foreach (string line in File.ReadLines(scores))
        {
            var m = Regex.Match(line, @"pts_time:([0-9.eE+-]+)");
            // Each pts_time line opens a new sample with score 0, and the scene_score line that
            // follows overwrites that last score.
            if (m.Success) { times.Add(double.Parse(m.Groups[1].Value, NumberStyles.Float, Inv)); scores1.Add(0); continue; }
            m = Regex.Match(line, @"lavfi\.scene_score=([0-9.eE+-]+)");
            if (m.Success && scores1.Count > 0) scores1[scores1.Count - 1] = double.Parse(m.Groups[1].Value, NumberStyles.Float, Inv);
        }
        byte[] data = File.ReadAllBytes(raw);
        // Taking the smaller of the parsed times and the whole 72-byte frames keeps hashes aligned
        // with timestamps if either output is short.
        int n = Math.Min(times.Count, data.Length / 72);
        var list = new List<Sample>(n);
        for (int k = 0; k < n; k++)
        {
            ulong h = 0; int b = k * 72;
            // Difference hash: each of the 8 rows compares its 9 pixels pairwise, giving a 1 bit
            // where the left pixel is brighter; the first row ends up in the highest bits.
            for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) h = (h << 1) | (byte)(data[b + y * 9 + x] > data[b + y * 9 + x + 1] ? 1 : 0);
            // The first sample gets score 1 regardless of what ffmpeg reported.
            list.Add(new Sample(times[k], k == 0 ? 1 : scores1[k], h));
        }
        return list;
    }

    sealed record Sample(double Time, double Score, ulong Hash);

    /// <summary>
    /// Hamming distance between two hashes, 0 to 64.
    /// </summary>
    static int Dist(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>Önce sahne puanı yüksek kareler, sonra boşlukları dolduran eşit aralıklı kareler seçilir; seçilen kareler birbirine benzemez.</summary>
    static List<double> Select(List<Sample> s, double duration, int max)
    {
        // With no samples the result is just time 0.
        if (s.Count == 0) return new List<double> { 0 };
        // gap is the target spacing for the fill pass, at least 3 s: 120 s with max 12 gives 10,
        // 20 s with max 10 gives 3.
        double gap = Math.Max(duration / Math.Max(max, 1), 3);
        var picked = new List<Sample> { s[0] };     // t=0 ızgarada her zaman olsun
        // A candidate is kept only if its hash differs from every picked frame in more than 6 of
        // 64 bits.
        bool Keep(Sample c) => picked.All(p => Dist(p.Hash, c.Hash) > 6);
        // Scene pass: samples scoring at least 0.22, highest first, each skipped when within 0.8 s
        // of an existing pick.
        foreach (var c in s.Skip(1).Where(x => x.Score >= .22).OrderByDescending(x => x.Score))
        {
            if (picked.Count >= max) break;
            if (picked.Any(p => Math.Abs(p.Time - c.Time) < .8)) continue;
            // The first sample 0.5 to 1.5 s after the cut is used instead; with none in that
            // window the cut frame itself is tested.
            var near = s.FirstOrDefault(x => x.Time >= c.Time + .5 && x.Time <= c.Time + 1.5) ?? c;   // geçişin kendisi yerine sahnenin oturduğu kareyi al
            if (Keep(near)) picked.Add(near);
        }
        // Fill pass in time order: a sample is added only if at least 0.9×gap from every pick,
        // e.g. 9 s when gap is 10, and visually distinct.
        foreach (var c in s)
        {
            if (picked.Count >= max) break;
            if (picked.Any(p => Math.Abs(p.Time - c.Time) < gap * .9)) continue;
            if (Keep(c)) picked.Add(c);
        }
        // Times are returned ascending; SheetsAsync numbers frame files in this order, so sheets
        // read left to right in time.
        return picked.Select(p => p.Time).OrderBy(t => t).ToList();
    }

    /// <summary>
    /// Returns the relative name "font.ttf" once a copy exists in work, copying the first listed
    /// system font found; callers pass the name to drawtext relative to ffmpeg's working folder.
    /// </summary>
    static string Font(string work)
    {
        string own = Path.Combine(work, "font.ttf");
        if (File.Exists(own)) return "font.ttf";
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        foreach (string name in new[] { "segoeuib.ttf", "arialbd.ttf", "arial.ttf", "segoeui.ttf" })
        {
            string src = Path.Combine(fonts, name);
            if (File.Exists(src)) { File.Copy(src, own, true); return "font.ttf"; }   // yolda Türkçe karakter/Unicode'lu Windows yolu risk; göreli ad güvenli
        }
        return "";   // bulunamazsa damgayı at (hata değil)
    }

    static async Task FrameAsync(string file, double t, int w, int h, string outName, string work, string font, CancellationToken ct, int quality = 3, int fontDiv = 14)
    {
        // Colons are escaped because drawtext uses them to separate options.
        string label = Clock(t).Replace(":", @"\:");
        // Font size is the shorter side over fontDiv, clamped to 14–40: a 512×288 tile with
        // fontDiv 14 gives 20.
        int fs = Math.Clamp(Math.Min(w, h) / fontDiv, 14, 40);
        string draw = font.Length > 0 ? $",drawtext=fontfile={font}:text='{label}':x=8:y=8:fontsize={fs}:fontcolor=white:box=1:boxcolor=black@0.6:boxborderw={fs / 4}" : "";
        // -ss before -i seeks the input; scale fits the frame inside w×h keeping aspect, and pad
        // centers it on a dark background so every output has exactly w×h pixels.
        await Ff(new[] { "-ss", F(Math.Max(0, t)), "-i", file, "-frames:v", "1", "-an", "-vf", $"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2:color=0x111111{draw}", "-q:v", quality.ToString(Inv), outName }, work, ct, 120);
    }

    static (int cols, int rows, int w, int h) Layout(Info i)
    {
        // Without a height the ratio defaults to 16:9.
        double ratio = i.Height > 0 ? (double)i.Width / i.Height : 16.0 / 9;
        // Heights round to even numbers: 16:9 gives a 3×4 grid of 512×288; 9:16 gives
        // 384/0.5625≈682.7, rounded to 682, in a 4×2 grid, capped at 720; a square video falls
        // through to 3×3 of 512×512.
        if (ratio >= 1.25) return (3, 4, 512, (int)Math.Round(512 / ratio / 2) * 2);             // geniş (16:9'a yakın)
        if (ratio <= 0.8) return (4, 2, 384, (int)Math.Min(Math.Round(384 / ratio / 2) * 2, 720));   // dikey/telefon videosu
        return (3, 3, 512, (int)Math.Round(512 / ratio / 2) * 2);
    }

    public sealed record Sheet(string Path, List<double> Times);

    /// <summary>Kareleri (paralel) çıkar, zaman damgalı ızgaralara döşe.</summary>
    static async Task<List<Sheet>> SheetsAsync(string file, Info info, List<double> times, string work, int maxFrames, CancellationToken ct)
    {
        var (cols, rows, w, h) = Layout(info);
        string font = Font(work);
        string fdir = Path.Combine(work, "f");
        // The frame folder is emptied first so frames left from an earlier, larger set cannot slip
        // into a sheet.
        if (Directory.Exists(fdir)) Directory.Delete(fdir, true);
        Directory.CreateDirectory(fdir);
        if (font.Length > 0) File.Copy(Path.Combine(work, "font.ttf"), Path.Combine(fdir, "font.ttf"), true);
        // Parallel ffmpeg runs are limited to half the cores, clamped to 2–6.
        var gate = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount / 2, 2, 6));
        try
        {
            // Each task writes f000.jpg, f001.jpg and so on by its index in times; one failing
            // frame fails the whole WhenAll.
            await Task.WhenAll(times.Select(async (t, i) => { await gate.WaitAsync(ct); try { await FrameAsync(file, t, w, h, $"f{i:000}.jpg", fdir, font.Length > 0 ? "font.ttf" : "", ct); } finally { gate.Release(); } }));
        }
        finally { gate.Dispose(); }
        int per = cols * rows;
        var sheets = new List<Sheet>();
        for (int start = 0; start < times.Count; start += per)
        {
            int count = Math.Min(per, times.Count - start);
            // A short last page gets a fitted grid: 14 times on a 3×4 layout give a 12-frame sheet
            // and then a 2×1 sheet.
            int r = (int)Math.Ceiling((double)count / cols), c = Math.Min(cols, count);
            // The frame count is in the name, so an overview cached for one count never shows the
            // sheets made for another.
            string name = $"sheet{maxFrames}-{sheets.Count + 1:00}.jpg";
            // The image pattern starts reading at f{start}, and nb_frames=count lets tile emit a
            // sheet holding only that many frames.
            await Ff(new[] { "-start_number", start.ToString(Inv), "-framerate", "1", "-i", Path.Combine("f", "f%03d.jpg"), "-frames:v", "1", "-vf", $"tile={c}x{r}:nb_frames={count}:padding=6:margin=6:color=0x111111", "-q:v", "3", name }, work, ct, 120);
            sheets.Add(new Sheet(Path.Combine(work, name), times.Skip(start).Take(count).ToList()));
        }
        return sheets;
    }

    /// <summary>Videonun konuşmasını yerel Whisper ile metne döker (zaman damgalı satırlar). Döküm dile göre önbelleğe yazılır; from/to ile aralık süzülür.</summary>
    public static async Task<(string text, string note)> TranscriptAsync(string file, Info info, string language, double? from, double? to, CancellationToken ct)
    {
        await MediaTools.EnsureFfmpegAsync(ct);
        // Callers may pass null info; it is probed here.
        info ??= await ProbeAsync(file, ct);
        if (!info.HasAudio) return (null, "Videoda ses yok.");
        string work = CacheDir(file);
        string lang = string.IsNullOrWhiteSpace(language) ? "auto" : language.Trim().ToLowerInvariant();
        // Once this file exists, extraction and Whisper are skipped; an empty file records an
        // earlier silent or speechless result.
        string cache = Path.Combine(work, "transcript-" + lang + ".txt");      // farklı dil = farklı döküm (önbellek karışmasın)
        if (!File.Exists(cache))
        {
            string wav = Path.Combine(work, "audio.wav");
            // Whisper gets 16 kHz mono 16-bit PCM, written into the cache folder and deleted
            // afterwards.
            await Ff(new[] { "-i", file, "-vn", "-sn", "-dn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", "audio.wav" }, work, ct, 1800);
            // volumedetect reports max_volume on stderr; below -45 dB the track counts as silent
            // and an empty cache file is written.
            var vol = Regex.Match((await Run(MediaTools.FfmpegExe, new[] { "-hide_banner", "-i", "audio.wav", "-af", "volumedetect", "-f", "null", "-" }, work, TimeSpan.FromMinutes(5), ct)).StdErr, @"max_volume:\s*(-?[0-9.]+)\s*dB");
            if (vol.Success && double.Parse(vol.Groups[1].Value, Inv) < -45) { File.WriteAllText(cache, ""); try { File.Delete(wav); } catch { } return (null, "Ses izi var ama sessiz."); }
            await MediaTools.EnsureWhisperAsync(ct);
            int cores = Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
            // Timeout is three minutes per minute of video, at least ten: a 30-minute video allows
            // 90 minutes.
            var r = await Run(MediaTools.WhisperExe, new[] { "-m", MediaTools.WhisperModel, "-f", "audio.wav", "-l", lang, "-t", cores.ToString(Inv), "-np" }, work, TimeSpan.FromMinutes(Math.Max(10, info.Duration / 60 * 3)), ct);
            if (r.ExitCode != 0) throw new InvalidOperationException("Konuşma dökümü alınamadı: " + Json.Truncate(r.StdErr.Trim(), 300));
            var sb = new StringBuilder();
            // Only whole seconds of each segment's start are kept and reformatted by Clock:
            // "[00:01:05.300 --> 00:01:08.000] hi" becomes "[01:05] hi".
            foreach (Match m in Regex.Matches(r.StdOut, @"^\[(\d+):(\d+):(\d+)\.(\d+) --> (\d+):(\d+):(\d+)\.(\d+)\]\s*(.*)$", RegexOptions.Multiline))
            {
                string txt = m.Groups[9].Value.Trim();
                // Segments whose whole text is bracketed or parenthesized are dropped.
                if (txt.Length == 0 || Regex.IsMatch(txt, @"^[\[\(].*[\]\)]$")) continue;   // boş/[müzik]/(alkış) = anlaşılır konuşma yok
                int start = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value);
                sb.Append('[').Append(Clock(start)).Append("] ").AppendLine(txt);
            }
            File.WriteAllText(cache, sb.ToString());
            try { File.Delete(wav); } catch { }
        }
        string full = File.ReadAllText(cache);
        if (full.Length == 0) return (null, "Anlaşılır konuşma bulunamadı.");
        if (from is null && to is null) return (full.TrimEnd(), null);
        // Filtering parses each Clock stamp back to seconds, with optional hours, and keeps lines
        // from one second before from up to to: from 60 keeps a line stamped 00:59.
        var kept = full.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(line =>
        {
            var tm = Regex.Match(line, @"^\[(?:(\d+):)?(\d+):(\d+)\]");
            if (!tm.Success) return false;
            int st = (tm.Groups[1].Success ? int.Parse(tm.Groups[1].Value) * 3600 : 0) + int.Parse(tm.Groups[2].Value) * 60 + int.Parse(tm.Groups[3].Value);
            return st >= (from ?? 0) - 1 && st <= (to ?? double.MaxValue);
        });
        string text = string.Join("\n", kept).TrimEnd();
        return (text.Length == 0 ? null : text, text.Length == 0 ? "Bu aralıkta konuşma yok." : null);
    }

    public sealed record Overview(Info Info, List<Sheet> Sheets, List<double> Times, string Transcript, string TranscriptNote);

    public static async Task<Overview> OverviewAsync(string file, int maxFrames, bool transcript, string language, CancellationToken ct)
    {
        await MediaTools.EnsureFfmpegAsync(ct);
        var info = await ProbeAsync(file, ct);
        string work = CacheDir(file);
        // maxFrames is clamped to 4–24, then under 15 s capped at one frame per two seconds: 9 s
        // gives 5, 5 s gives 4.
        maxFrames = Math.Clamp(maxFrames, 4, 24);
        if (info.Duration < 15) maxFrames = Math.Min(maxFrames, Math.Max(4, (int)Math.Ceiling(info.Duration / 2)));   // kısa videoda kare sayısı ~2 sn'de bir ile sınırlanır
        // The key file stores the chosen times joined by ";", one file per frame count.
        string key = Path.Combine(work, $"overview-{maxFrames}.txt");
        List<double> times = null;
        List<Sheet> sheets = null;
        if (File.Exists(key))
        {
            var prev = File.ReadAllText(key).Split(';');
            if (prev is { Length: > 0 } && prev[0].Length > 0)
            {
                // Sheet paths are rebuilt with the same Layout paging and names as SheetsAsync; if
                // any image is missing, the sheets are redrawn from these times without
                // resampling.
                times = prev.Select(x => double.Parse(x, Inv)).ToList();
                var (pc, pr, _, _) = Layout(info);   // ızgara boyutu Layout'tan gelir
                int pper = pc * pr;
                sheets = new List<Sheet>();
                for (int s = 0; s * pper < times.Count; s++)
                    sheets.Add(new Sheet(Path.Combine(work, $"sheet{maxFrames}-{s + 1:00}.jpg"), times.Skip(s * pper).Take(pper).ToList()));
                if (sheets.Any(s => !File.Exists(s.Path))) sheets = await SheetsAsync(file, info, times, work, maxFrames, ct);
            }
        }
        if (times == null)
        {
            times = Select(await SampleAsync(file, info, work, ct), info.Duration, maxFrames);
            sheets = await SheetsAsync(file, info, times, work, maxFrames, ct);
            // The key is written only after the sheets succeed, so a failed run leaves nothing to
            // reuse.
            File.WriteAllText(key, string.Join(";", times.Select(F)));
        }
        string text = null, note = null;
        if (transcript)
        {
            // A transcript failure becomes a note passed through Brand.Scrub, and the overview is
            // still returned.
            try { (text, note) = await TranscriptAsync(file, info, language, null, null, ct); }
            catch (Exception e) { note = "Konuşma dökümü alınamadı: " + Brand.Scrub(e.Message); }
        }
        return new Overview(info, sheets, times, text, note);
    }

    /// <summary>Belirli bir zaman aralığından kare çıkar — damgalı, uzun kenarı en çok 1280.</summary>
    public static async Task<List<(double Time, string Path)>> FramesAsync(string file, double start, double end, int count, CancellationToken ct)
    {
        await MediaTools.EnsureFfmpegAsync(ct);
        var info = await ProbeAsync(file, ct);
        string work = CacheDir(file);
        // start is kept inside the video, ending 0.05 s before its end; an end not after start
        // collapses onto start.
        start = Math.Clamp(start, 0, Math.Max(0, info.Duration - .05));
        end = Math.Clamp(end <= start ? start : end, start, Math.Max(start, info.Duration - .05));
        count = Math.Clamp(count, 1, 12);
        // Times are evenly spaced including both ends: start 10, end 20, count 3 give 10, 15, 20.
        var times = count == 1 || end - start < .05 ? new List<double> { start } : Enumerable.Range(0, count).Select(i => start + (end - start) * i / (count - 1)).ToList();
        // The long side is scaled down to at most 1280 and never up: 1920×1080 gives 1280×720.
        double scale = Math.Min(1, 1280.0 / Math.Max(info.Width, info.Height));
        int w = (int)Math.Round(info.Width * scale / 2) * 2, h = (int)Math.Round(info.Height * scale / 2) * 2;
        string font = Font(work);
        string dir = Path.Combine(work, "zoom");
        Directory.CreateDirectory(dir);
        if (font.Length > 0) File.Copy(Path.Combine(work, "font.ttf"), Path.Combine(dir, "font.ttf"), true);
        var res = new List<(double, string)>();
        foreach (double t in times)
        {
            // Names encode the time in milliseconds, 12.5 s giving z2-0012500.jpg, so an image
            // already rendered for that time is reused.
            string name = $"z2-{(long)Math.Round(t * 1000):0000000}.jpg", p = Path.Combine(dir, name);
            // fontDiv 34 keeps the stamp small on large frames: 720/34 gives 21.
            if (!File.Exists(p)) await FrameAsync(file, t, w, h, name, dir, font.Length > 0 ? "font.ttf" : "", ct, quality: 2, fontDiv: 34);
            res.Add((t, p));
        }
        return res;
    }

    public static string Describe(Info i)
    {
        // For 95.4 s at 1920×1080 this starts "Süre 01:35 (95.4 sn) · 1920×1080"; size is shown in
        // units of 1048576 bytes with one decimal.
        string s = $"Süre {Clock(i.Duration)} ({F(Math.Round(i.Duration, 1))} sn) · {i.Width}×{i.Height}";
        if (i.Fps > 0) s += " · " + F(Math.Round(i.Fps, 1)) + " fps";
        return s + $" · {(i.HasAudio ? "sesli" : "sessiz")} · {i.Size / 1048576.0:0.#} MB";
    }
}
