/*
 * Turns the protected integrations setting into two separate lists: public descriptions of each
 * integration, and connection values for database and site integrations only. It also builds the
 * system-prompt index of finished integrations and the connection-safety rule text, and writes
 * each integration's profile markdown. Configured and Secrets unprotect and parse the stored text
 * again on every call, so nothing is cached. Both return an empty list when there is nothing
 * stored or parsing fails. IndexText and NeedsSafetyRule work on the list that Configured returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalnoRo.Core.Onboard;

/// <summary>Kurulu entegrasyon (program). Bağlantı bilgileri <see cref="IntegrationSecret"/> değerlerinde; kayıtta yer almazlar.</summary>
public sealed record IntegrationInfo(
    long Id,
    string Label,
    string Kind,
    string? Signature,
    string? Mcp,
    string? Summary,
    string Status);

/// <summary>Entegrasyonun gizli bağlantı bilgileri (kullanıcı adı, şifre, API anahtarı, uygulama adresi...). Yalnız betikler çalışma anında okur; kayıt ve profil içeremez.</summary>
public sealed record IntegrationSecret(
    long Id,
    string Label,
    string Kind,
    IReadOnlyDictionary<string, string> Values);

public static class IntegrationStore
{
    /// <summary>
    /// The limit counts UTF-8 bytes, which is 204800 bytes. SaveProfile enforces it before anything
    /// is written.
    /// </summary>
    public const int MaxProfileBytes = 200 * 1024;

    /// <summary>
    /// The leading space lets this clause be appended straight after the preceding sentence.
    /// </summary>
    public const string ScheduleClause =
        " Bağlı sistemlerde (veritabanı / site) kayıt ekleme, değiştirme ve silmede BAĞLI SİSTEMLER KURALI geçerlidir: onay isteği gönder (request_approval); yanıt gelmezse değişikliği yapma ve sonuçta bunu belirt.";

    /// <summary>
    /// Starts with a space so it can follow existing text without a separator.
    /// </summary>
    public const string ApprovalClause = " (Bağlı veritabanı / sitedeki ekleme, güncelleme ve silmelerde bu istisna geçerli değildir; BAĞLI SİSTEMLER KURALI önceliklidir.)";

    /// <summary>Bağlı sistemler kuralı. <paramref name="chatApproval"/> doğruysa onay sohbette, değilse request_approval ile istenir.</summary>
    public static string SafetyRuleFor(bool chatApproval) =>
        "BAĞLI SİSTEMLER KURALI: Kurulu veritabanı ve site entegrasyonlarının bağlantı bilgileri yalnız JALNORO_SECRETS ortam değişkeninin gösterdiği JSON dosyasındadır (integrations.<id>.values). Bu dosyayı yalnız betikle oku; şifre, kullanıcı adı, API anahtarı, adres gibi değerleri asla ekrana, yanıta, profile, betiğe, günlüğe ya da başka bir dosyaya yazma, komut satırına argüman olarak verme. Bağlantı tarifi betikleri bilgileri her çalışmada bu dosyadan okumalıdır. "
        + (chatApproval
            ? "Bu sistemlerde her ekleme, güncelleme ve silmeden ÖNCE etkilenecek kayıt sayısını salt okunur sorguyla bul, değişikliği özetleyip kullanıcıya sohbette sor ve turu bitir (kullanıcı aynı mesajda istemiş olsa bile); kullanıcı bir sonraki mesajında açıkça onaylamadıkça yapma. "
            : "Bu sistemlerde her ekleme, güncelleme ve silmeden ÖNCE etkilenecek kayıt sayısını salt okunur sorguyla bul ve jalnoro aracındaki request_approval ile onay iste (kullanıcı aynı mesajda istemiş olsa bile; zamanlanmış görevde de); sonuç approved değilse yapma. ")
        + "Tek işlemde en çok 100 kayıt sil; DROP, TRUNCATE, ALTER, WHERE koşulsuz DELETE ve birden çok ifadeyi bir arada çalıştırma; WHERE koşulsuz UPDATE gerekiyorsa onay metnine \"tablodaki tüm kayıtlar değişecek\" yaz. Sitelerde \"tümünü seç → sil\" yapma, kayıtları tek tek ya da en çok 100'lük gruplarla işle. Veritabanına Windows kimliğiyle bağlanma. Bağlı bir sitede oturum düşmüş ve giriş SMS / e-posta / doğrulama kodu istiyorsa: önce kullanıcıya tek cümleyle kodu jalnoRo penceresindeki Entegrasyon bölümüne yazmasını söyle, sonra profildeki bağlantı tarifine göre girişi başlat ve jalnoro aracındaki request_verification_code ile kodu al; kod gelmezse işlemi yapamadığını söyle.";

    /// <summary>Modeldeki bağlantı bilgisi okunmaz.</summary>
    public static List<IntegrationInfo> Parse(JsonNode? arr)
    {
        // Anything other than a JSON array, including null, gives an empty list.
        var list = new List<IntegrationInfo>();
        if (arr is not JsonArray a)
            return list;
        foreach (var n in a)
        {
            // Nesne olmayan öğeler atlanır.
            if (n is not JsonObject)
                continue;
            // A missing id becomes 0. Entries with an id that is not positive are dropped, and so
            // are entries whose label is blank after trimming.
            var id = (long)(Json.Num(n, "id") ?? 0);
            var label = (Json.Str(n, "label") ?? "").Trim();
            if (id <= 0 || label.Length == 0)
                continue;
            // Kind falls back to "app" and status to "pending" when they are missing or empty. The
            // "values" object is never read here, so connection values cannot end up in an
            // IntegrationInfo.
            list.Add(new IntegrationInfo(
                id,
                label,
                Json.Str(n, "kind") is { Length: > 0 } k ? k : "app",
                Json.Str(n, "signature"),
                Json.Str(n, "mcp"),
                Json.Str(n, "summary"),
                Json.Str(n, "status") is { Length: > 0 } s ? s : "pending"));
        }
        return list;
    }

    /// <summary>
    /// Reads the same array as Parse, but keeps only "db" and "site" entries that have a "values"
    /// object. An entry with a positive id but an empty label is still kept here, unlike in Parse.
    /// </summary>
    public static List<IntegrationSecret> ParseSecrets(JsonNode? arr)
    {
        var list = new List<IntegrationSecret>();
        if (arr is not JsonArray a)
            return list;
        foreach (var n in a)
        {
            if (n is not JsonObject)
                continue;
            var id = (long)(Json.Num(n, "id") ?? 0);
            if (id <= 0)
                continue;
            var kind = Json.Str(n, "kind");
            if (kind != "db" && kind != "site")
                continue;
            // The `!` is fine because `n` was already confirmed to be a JsonObject above.
            if (n!["values"] is not JsonObject vo)
                continue;
            var dict = new Dictionary<string, string>();
            foreach (var kv in vo)
            {
                // Keys must be 1–40 characters of uppercase letters, digits or underscore. For
                // example, "DB_HOST" is kept and "host" is silently skipped.
                if (!KeyRx.IsMatch(kv.Key))
                    continue;
                // Only string values are kept. Numbers, booleans, objects and nulls fail
                // TryGetValue<string> and are skipped.
                if (kv.Value is JsonValue jv && jv.TryGetValue<string>(out var sv))
                    dict[kv.Key] = sv;
            }
            // An entry is dropped when none of its keys and values survive the filters.
            if (dict.Count == 0)
                continue;
            // `kind!` cannot be null here, because only "db" or "site" got past the check above.
            list.Add(new IntegrationSecret(id, (Json.Str(n, "label") ?? "").Trim(), kind!, dict));
        }
        return list;
    }

    /// <summary>
    /// This is the variant that asks for approval through request_approval rather than in chat.
    /// </summary>
    public static string SafetyRule => SafetyRuleFor(false);

    /// <summary>DB / site kurulu mu — genel kuralın eklenip eklenmeyeceğini belirler.</summary>
    public static bool NeedsSafetyRule(IEnumerable<IntegrationInfo> configured) =>
        configured.Any(x => x.Kind is "db" or "site");

    /// <summary>Entegrasyonun profil ve bağlantı tarifi betiklerinin klasörü.</summary>
    public static string Dir(long id) => System.IO.Path.Combine(AppPaths.IntegrationsDir, id.ToString());
    /// <summary>
    /// Resolves to &lt;IntegrationsDir&gt;/&lt;id&gt;/PROFILE.md inside the folder that Dir
    /// returns.
    /// </summary>
    public static string ProfilePath(long id) => System.IO.Path.Combine(Dir(id), "PROFILE.md");

    public static void SaveProfile(long id, string markdown)
    {
        // The size is checked in bytes, not characters. Turkish letters take two bytes each, so
        // fewer than 204800 characters may fit. Oversized input throws before the folder or any
        // file is touched.
        if (Encoding.UTF8.GetByteCount(markdown) > MaxProfileBytes)
            throw new ArgumentException("Profil çok uzun (en çok 200 KB).");
        // Creates the per-id folder on first save; an existing folder is left as is.
        Directory.CreateDirectory(Dir(id));
        var path = ProfilePath(id);
        var tmp = path + ".tmp";
        // Writes UTF-8 without a byte-order mark to a sibling .tmp file first.
        File.WriteAllText(tmp, markdown, new UTF8Encoding(false));
        // Moving the .tmp file over the target replaces the profile in one rename instead of
        // rewriting it in place. Because overwrite is true, a previous profile is replaced.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Sistem istemine eklenen kısa dizin. Sadece kurma tamam olanlar; bağlantı bilgisi yok.</summary>
    public static string IndexText(IEnumerable<IntegrationInfo> items)
    {
        // Only entries whose status is exactly "done" are listed, sorted by Id so the prompt text
        // stays stable between runs.
        var done = items.Where(x => x.Status == "done").OrderBy(x => x.Id).ToList();
        // Returns an empty string when nothing is finished, so the caller can add no section at
        // all.
        if (done.Count == 0)
            return "";
        var sb = new StringBuilder();
        sb.AppendLine("KURULU ENTEGRASYONLAR: Bu işletmenin aşağıdaki yazılımları önceden incelendi. İlgili bir iş istendiğinde ÖNCE o yazılımın yapı profilini Read ile oku, yapıyı baştan keşfetme. Profilde eksik ya da yanlış bir şey fark edersen jalnoro aracındaki save_integration_profile ile güncelle. Veritabanı / site entegrasyonlarında bağlanmak ve sık işler (listeleme, arama, kayıt okuma) için önce profilin \"Bağlantı tarifi\" bölümündeki hazır yardımcı betikleri kullan; ihtiyacı karşılamıyorsa o klasördeki betikleri genişlet ya da yeni bir yardımcı betik ekle (bilgileri yine çalışma anında JALNORO_SECRETS dosyasından okusun) ve tarifi profilde güncelle.");
        foreach (var it in done)
        {
            // Any kind other than "db" or "site" is shown as the generic application label.
            var kind = it.Kind switch { "db" => "veritabanı", "site" => "site", _ => "uygulama" };
            // The summary is flattened with Json.OneLine and appended after a dash only if
            // something remains.
            var sum = Json.OneLine(it.Summary) is { Length: > 0 } s ? $" — {s}" : "";
            // An example line is "- [7] Shop (site) — profil: <dir>/7/PROFILE.md — bağlantı
            // tarifi: <dir>/7/scripts". The scripts path is added only for db and site kinds.
            sb.AppendLine($"- [{it.Id}] {Json.OneLine(it.Label)} ({kind}){sum} — profil: {ProfilePath(it.Id)}{(it.Kind is "db" or "site" ? " — bağlantı tarifi: " + System.IO.Path.Combine(Dir(it.Id), "scripts") : "")}");
        }
        // TrimEnd drops the newline that the last AppendLine left.
        return sb.ToString().TrimEnd();
    }

    public static List<IntegrationInfo> Configured(AppSettings s)
    {
        // The integrations are stored protected; they must be unprotected before they can be
        // parsed.
        var raw = SecretProtector.Unprotect(s.IntegrationsProtected);
        if (string.IsNullOrEmpty(raw))
            return new List<IntegrationInfo>();
        // A bare catch turns any parse or read failure into an empty list, so callers never see an
        // exception from bad stored JSON.
        try { return Parse(JsonNode.Parse(raw)); } catch { return new List<IntegrationInfo>(); }
    }

    public static List<IntegrationSecret> Secrets(AppSettings s)
    {
        // Reads the same protected setting as Configured, but extracts only the connection values.
        var raw = SecretProtector.Unprotect(s.IntegrationsProtected);
        if (string.IsNullOrEmpty(raw))
            return new List<IntegrationSecret>();
        // Failures give an empty list, just as in Configured.
        try { return ParseSecrets(JsonNode.Parse(raw)); } catch { return new List<IntegrationSecret>(); }
    }

    /// <summary>
    /// The pattern is anchored at both ends, so the whole key must match, not just part of it.
    /// </summary>
    private static readonly Regex KeyRx = new("^[A-Z0-9_]{1,40}$", RegexOptions.Compiled);

}
