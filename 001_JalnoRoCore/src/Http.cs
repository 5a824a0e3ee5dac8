using System.Security.Cryptography;

namespace JalnoRo.Core;

public static class Http
{
    /// <param name="apiDefaults">JSON API calls: asks for JSON answers.</param>
    public static HttpClient Create(TimeSpan timeout, bool apiDefaults = false)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("jalnoRo/" + (typeof(Http).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
        if (apiDefaults) http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    /// <summary>Downloads <paramref name="url"/> to <paramref name="destPath"/>; returns the file's SHA-256 (hex).</summary>
    public static async Task<string> DownloadFileAsync(HttpClient http, string url, string destPath,
        IProgress<double>? progress, CancellationToken ct, IProgress<long>? bytes = null)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        long? total = resp.Content.Headers.ContentLength;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(destPath))
        {
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                done += n;
                bytes?.Report(done);
                if (total > 0) progress?.Report((double)done / total.Value);
            }
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }
}
