using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Content;

/// <summary>
/// Müşteri içerikleri: bir dosyanın kararlı kimliğiyle birlikte kalıcı olarak saklanması.
/// Dosyalar <c>contents/{uid}/content.bin</c> altında, bilgileri <c>contents/{uid}/meta.json</c> içinde tutulur.
/// </summary>
public static class ContentStore
{
    private const string PayloadName = "content.bin";

    public const long MaxBytes = 100L << 20;   // 100 MB

    private static readonly object Gate = new();

    public static string Root => Path.Combine(AppPaths.DataDir, "contents");

    /// <summary>Kimlik biçimi: 32 küçük harf hex. Yol birleştirmeden ÖNCE bununla doğrulanır (yol enjeksiyonu).</summary>
    public static bool IsValidUid(string? uid) =>
        uid != null && uid.Length == 32 && uid.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// 16 random bytes give exactly 32 hex characters; lowering the case makes the result pass
    /// IsValidUid.
    /// </summary>
    public static string NewUid() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string Dir(string uid)
    {
        // Every path built from a uid goes through this check first, so a value like "../x" is
        // rejected before it reaches Path.Combine.
        if (!IsValidUid(uid))
        {
            throw new ArgumentException("Geçersiz içerik kimliği.");
        }

        return Path.Combine(Root, uid);
    }

    /// <summary>Dosyayı içerik deposuna kopyalar ve meta'yı yazar. Yolları daraltmak çağıranın görevi.</summary>
    public static ContentMeta Create(string sourcePath, string? title, string? conversationId)
    {
        var fi = new FileInfo(sourcePath);
        if (!fi.Exists)
        {
            throw new FileNotFoundException($"Dosya bulunamadı: {sourcePath}");
        }

        if (fi.Length > MaxBytes)
        {
            // Size is reported in whole megabytes, so a 100.5 MB file reads as "100 MB" in the
            // message.
            throw new InvalidOperationException(
                $"Dosya çok büyük ({fi.Length / (1024 * 1024)} MB). Bildirime en fazla {MaxBytes >> 20} MB eklenebilir; daha küçük bir dosya (ör. sıkıştırılmış video) üret.");
        }

        var uid = NewUid();
        var dir = Dir(uid);
        Directory.CreateDirectory(dir);
        var name = AppPaths.SafeFileName(fi.Name);
        // The payload is copied before meta.json exists, so a failure here leaves a folder that
        // Get and List treat as absent.
        File.Copy(fi.FullName, Path.Combine(dir, PayloadName));
        var m = new ContentMeta
        {
            Uid = uid,
            Name = name,
            Title = string.IsNullOrWhiteSpace(title) ? null : Json.Truncate(title.Trim(), 160),
            Mime = Chat.MimeTypes.FromPath(fi.FullName),
            Size = fi.Length,
            ConversationId = conversationId,
            CreatedAt = DateTime.UtcNow,
        };
        Save(m);
        return m;
    }

    private static void Save(ContentMeta m)
    {
        // The lock covers only this process; it keeps two saves of one record from sharing the
        // same .tmp file.
        lock (Gate)
        {
            var fp = Path.Combine(Dir(m.Uid), "meta.json");
            File.WriteAllText(fp + ".tmp", m.ToJson().ToJsonString());
            // Writing to a temp file and then moving it over meta.json means a reader sees either
            // the old or the new record, never a half-written one.
            File.Move(fp + ".tmp", fp, true);   // atomik
        }
    }

    /// <summary>Alıcı listesini değiştirir. Atomik yazar.</summary>
    public static void SetRecipients(string uid, IEnumerable<long> customerIds)
    {
        // This is a read-modify-write outside the lock; a concurrent save of the same record
        // between Get and Save can be overwritten.
        var m = Get(uid) ?? throw new InvalidOperationException("İçerik bulunamadı.");
        // Zero, negative and repeated ids are removed, so the list stays a set of valid customer
        // ids.
        m.Recipients = customerIds.Where(x => x > 0).Distinct().ToList();
        Save(m);
    }

    public static ContentMeta? Get(string uid)
    {
        if (!IsValidUid(uid))
        {
            return null;
        }

        var fp = Path.Combine(Root, uid, "meta.json");
        try
        {
            // A missing, unreadable or malformed meta.json yields null rather than an exception,
            // so List simply skips that folder; so does one that names another uid (a copied folder).
            return File.Exists(fp) && ContentMeta.FromJson(JsonNode.Parse(File.ReadAllText(fp))) is { } m && m.Uid == uid ? m : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>İçeriğin diskteki yolu (dosya gövdesi varsa); yoksa null.</summary>
    public static string? FilePath(ContentMeta m)
    {
        var fp = Path.Combine(Root, m.Uid, PayloadName);
        return File.Exists(fp) ? fp : null;
    }

    /// <summary>
    /// Müşterinin görebildiği içerikler, yeniden eskiye. <paramref name="serverSide"/>=true ise tüm içerikler görünür.
    /// Aksi halde yalnızca alıcı listesinde müşterinin bulunduğu içerikler.
    /// </summary>
    public static List<ContentMeta> List(long customerId, bool serverSide)
    {
        if (!Directory.Exists(Root))
        {
            return [];
        }

        var result = new List<ContentMeta>();
        foreach (var d in Directory.EnumerateDirectories(Root))
        {
            // Folder names that are not valid uids are filtered out by Get.
            var m = Get(Path.GetFileName(d));
            if (m is not null && CanView(m, customerId, serverSide))
            {
                result.Add(m);
            }
        }

        return result.OrderByDescending(m => m.CreatedAt).ToList();
    }

    public static bool CanView(ContentMeta m, long customerId, bool serverSide) =>
        serverSide || (customerId > 0 && m.Recipients.Contains(customerId));

    public static bool Delete(string uid)
    {
        if (!IsValidUid(uid))
        {
            return false;
        }

        var d = Path.Combine(Root, uid);
        if (!Directory.Exists(d))
        {
            return false;
        }

        // Payload and metadata are removed together because both live in the uid folder.
        Directory.Delete(d, true);
        return true;
    }
}
