using System.Text;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Cards;

/// <summary>
/// Kart depolaması. Bir kart = data\cards\{uid}\ içinde: card.json (tanım), card.py (betik),
/// value.json (son değer/durum), secrets.bin (gizli değerler). "_requests" dizini RequestsDir ile verilir.
/// </summary>
public static class CardStore
{
    public const int MaxCards = 30;
    public const int MaxScriptBytes = 256 * 1024;

    private const string DefFile = "card.json";
    private const string ScriptFile = "card.py";
    private const string ValueFile = "value.json";
    private const string SecretsFile = "secrets.bin";

    private static readonly object Gate = new();
    private static readonly System.Text.RegularExpressions.Regex SecretName =
        new("^[A-Z][A-Z0-9_]{0,39}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static string Root =>
        Environment.GetEnvironmentVariable("JALNORO_CARDS_DIR") is { Length: > 0 } ov
            ? ov
            : Path.Combine(AppPaths.DataDir, "cards");

    public static string RequestsDir => Path.Combine(Root, "_requests");

    public static string CardDir(string uid) => Path.Combine(Root, uid);

    public static string ScriptPath(string uid) => Path.Combine(CardDir(uid), ScriptFile);

    /// <summary>Tüm kartlar, sırayla. uid klasör adı tanımdan da doğrulanır.</summary>
    public static List<CardDef> List()
    {
        var result = new List<CardDef>();
        if (!Directory.Exists(Root)) return result;
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            var uid = Path.GetFileName(dir);
            if (!CardDef.IsValidUid(uid)) continue;
            var def = Get(uid);
            if (def is not null) result.Add(def);
        }
        return result.OrderBy(d => d.Sort).ThenBy(d => d.CreatedAt).ToList();
    }

    public static CardDef? Get(string uid)
    {
        if (!CardDef.IsValidUid(uid)) return null;
        var def = CardDef.FromJson(ReadJson(Path.Combine(CardDir(uid), DefFile)));
        // A directory whose card.json names a different uid is treated as absent, so a copied or
        // renamed folder never shows up under the wrong id.
        return def is not null && def.Uid == uid ? def : null;
    }

    /// <summary>
    /// script null ise betik yazılmaz; secrets null ise gizli değerlere dokunulmaz,
    /// içindeki boş değer o adı siler.
    /// </summary>
    public static void Save(CardDef def, string? script, IDictionary<string, string>? secrets)
    {
        if (!CardDef.IsValidUid(def.Uid)) throw new ArgumentException("Geçersiz kart kimliği.");
        lock (Gate)
        {
            var dir = CardDir(def.Uid);
            var isNew = !File.Exists(Path.Combine(dir, DefFile));

            // The limit counts only cards whose definition reads back valid; overwriting an
            // existing card is never blocked by it.
            if (isNew && List().Count >= MaxCards)
                throw new InvalidOperationException($"En fazla {MaxCards} kart oluşturulabilir. Kullanılmayan bir kartı silin.");
            if (isNew && string.IsNullOrWhiteSpace(script))
                throw new ArgumentException("Yeni kart için betik (script) gerekli.");
            if (script is not null && Encoding.UTF8.GetByteCount(script) > MaxScriptBytes)
                throw new ArgumentException("Betik çok büyük (en çok 256 KB).");

            Directory.CreateDirectory(dir);
            // The script is written before the definition, so a new card's card.json only appears
            // once its script exists, and a failure here leaves no listed card.
            if (script is not null) WriteAtomic(Path.Combine(dir, ScriptFile), script);

            if (secrets is not null)
            {
                // Existing secrets are merged, not replaced: names absent from the argument keep
                // their stored values.
                var existing = Secrets(def.Uid);
                var spath = Path.Combine(dir, SecretsFile);
                // A secrets file that exists but reads as empty could not be read: merging into the
                // empty map would erase every stored secret, so nothing is written.
                if (existing.Count == 0 && File.Exists(spath) && new FileInfo(spath).Length > 0)
                    throw new InvalidOperationException("Kartın kayıtlı gizli değerleri okunamadı; yeni gizli değerler kaydedilmedi.");
                foreach (var (name, value) in secrets)
                {
                    // Names are trimmed and upper-cased before matching, so "api_key " and
                    // "API_KEY" address the same entry; a null name fails the pattern and throws.
                    var n = (name ?? "").Trim().ToUpperInvariant();
                    if (!SecretName.IsMatch(n))
                        throw new ArgumentException("Gizli değer adı yalnız büyük harf, rakam ve alt çizgi içerebilir: " + name);
                    if (string.IsNullOrEmpty(value)) existing.Remove(n);
                    else existing[n] = value;
                }
                // When the last secret is removed the file is deleted rather than written as an
                // empty object.
                if (existing.Count == 0)
                {
                    try { File.Delete(spath); } catch { /* yoksa sorun yok */ }
                }
                else
                {
                    var obj = new JsonObject();
                    foreach (var (k, v) in existing) obj[k] = v;
                    WriteAtomic(spath, Protect(obj.ToJsonString()));
                }
            }

            // The definition goes last so a throw from a secret name leaves the previous card.json
            // untouched, though the script may already be replaced.
            WriteAtomic(Path.Combine(dir, DefFile), def.ToJson().ToJsonString());
        }
    }

    /// <summary>
    /// Kartı siler. Önce tanımı siler, sonra klasörü birkaç kez silmeyi dener; açık dosya
    /// tutucular yüzünden Directory.Delete başarısız olabilir.
    /// </summary>
    public static void Delete(string uid)
    {
        if (!CardDef.IsValidUid(uid)) return;
        lock (Gate)
        {
            var dir = CardDir(uid);
            // Removing card.json first makes Get and List drop the card even if the folder delete
            // below keeps failing.
            try { File.Delete(Path.Combine(dir, DefFile)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Five tries at 200 ms wait at most about one second; after that the folder is left in
            // place without an error.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try { Directory.Delete(dir, recursive: true); return; }
                catch (DirectoryNotFoundException) { return; }
                catch (IOException) { Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { Thread.Sleep(200); }
            }
        }
    }

    /// <summary>
    /// Tanımı tek kilitli okuma-değiştir-yaz ile günceller. Kart yoksa null.
    /// </summary>
    public static CardDef? Update(string uid, Func<CardDef, CardDef> change)
    {
        lock (Gate)
        {
            var current = Get(uid);
            if (current is null) return null;
            var updated = change(current);
            WriteAtomic(Path.Combine(CardDir(current.Uid), DefFile), updated.ToJson().ToJsonString());
            return updated;
        }
    }

    /// <summary>Verilen sıraya göre (0'dan) tanımları yeniden numaralar; sırası değişmeyen tanım yeniden yazılmaz, allowed'ın reddettiği atlanır.</summary>
    public static void Reorder(IEnumerable<string> uids, Func<CardDef, bool> allowed)
    {
        lock (Gate)
        {
            var order = 0;
            // Distinct keeps the first position of a repeated uid. Skipped or unknown uids take no
            // number, so accepted cards stay numbered 0, 1, 2 without gaps.
            foreach (var uid in uids.Distinct())
            {
                var def = Get(uid);
                if (def is null || !allowed(def)) continue;
                var sort = order++;
                if (def.Sort == sort) continue;
                def.Sort = sort;
                WriteAtomic(Path.Combine(CardDir(def.Uid), DefFile), def.ToJson().ToJsonString());
            }
        }
    }

    /// <summary>
    /// Gizli değer ve son değer dosyalarının anlık kopyası; Restore bunu geri yazar.
    /// null girdi o dosyanın yokluğu anlamındadır.
    /// </summary>
    public static Dictionary<string, byte[]?> Snapshot(string uid)
    {
        var snap = new Dictionary<string, byte[]?>();
        foreach (var file in new[] { SecretsFile, ValueFile })
        {
            try
            {
                var path = Path.Combine(CardDir(uid), file);
                // A missing file is recorded as null so Restore deletes whatever appeared after
                // the snapshot.
                snap[file] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch { snap[file] = null; /* okunamadı: geri alındığında dosya silinir */ }
        }
        return snap;
    }

    public static void Restore(string uid, Dictionary<string, byte[]?> snapshot)
    {
        lock (Gate)
        {
            foreach (var (file, bytes) in snapshot)
            {
                try
                {
                    var path = Path.Combine(CardDir(uid), file);
                    if (bytes is null) File.Delete(path);
                    else File.WriteAllBytes(path, bytes);
                }
                catch { /* olmayanı silmek / önceden olmayanı koymak sorun değil */ }
            }
        }
    }

    /// <summary>Son denetimin sonucu (value.json) — yoksa null.</summary>
    public static JsonObject? State(string uid)
    {
        if (!CardDef.IsValidUid(uid)) return null;
        return ReadJson(Path.Combine(CardDir(uid), ValueFile)) as JsonObject;
    }

    /// <summary>
    /// Betik bittikten sonra yazılır.
    /// value: get() ile gelen deger; null ise hata. checked_at / run_ms her zaman yazılır.
    /// </summary>
    public static void SetValue(string uid, JsonObject? value, string? error, long runMs)
    {
        if (!CardDef.IsValidUid(uid)) return;
        lock (Gate)
        {
            if (!Directory.Exists(CardDir(uid))) return;
            // Hata durumunda önceki değer ve zamanı korunur.
            var prev = State(uid);
            var now = DateTime.UtcNow.ToString("o");
            var state = new JsonObject
            {
                ["value"] = value is not null ? value.DeepClone() : prev?["value"]?.DeepClone(),
                ["at"] = value is not null ? now : (prev is null ? null : Json.Str(prev, "at")),
                ["checked_at"] = now,
                ["status"] = value is not null ? "ok" : "error",
                ["error"] = value is null ? Clip(error ?? "Bilinmeyen hata", 200) : null,
                ["run_ms"] = runMs
            };
            WriteAtomic(Path.Combine(CardDir(uid), ValueFile), state.ToJsonString());
        }
    }

    /// <summary>
    /// Gizli değerlerin düz metni. Dosya yoksa ya da okunamazsa boş döner.
    /// </summary>
    public static Dictionary<string, string> Secrets(string uid)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Any failure, including a wrong key or bad JSON, yields an empty map; Save refuses to merge
        // into it while the file is there.
        try
        {
            var path = Path.Combine(CardDir(uid), SecretsFile);
            if (!File.Exists(path)) return map;
            var stored = File.ReadAllText(path);
            var plain = Unprotect(stored);
            if (plain is null) return map;
            if (JsonNode.Parse(plain) is not JsonObject obj) return map;
            foreach (var kv in obj)
            {
                var s = Json.AsStr(kv.Value);
                if (s is not null) map[kv.Key] = s;
            }
        }
        catch { /* bozuk/okunamaz dosya: boş kalır */ }
        return map;
    }

    public static bool CanSee(CardDef d, string? owner, bool all) =>
        all || (!string.IsNullOrEmpty(owner) && string.Equals(d.Owner, owner, StringComparison.Ordinal));

    /// <summary>Arayüze giden biçim — value.json'daki alanlarla birleşik.</summary>
    public static JsonObject Public(CardDef d)
    {
        var state = State(d.Uid);
        var node = new JsonObject
        {
            ["uid"] = d.Uid,
            ["title"] = d.Title,
            ["template"] = d.Template,
            ["format"] = d.Format.DeepClone(),
            ["refresh_sec"] = d.RefreshSec,
            ["sort"] = d.Sort,
            ["enabled"] = d.Enabled
        };
        node["alert"] = d.Alert?.DeepClone();
        node["owner"] = d.Owner;
        node["value"] = state?["value"]?.DeepClone();
        node["at"] = state is null ? null : Json.Str(state, "at");
        // No value.json yet reads as "pending", not as an error.
        node["status"] = state is null ? "pending" : Json.Str(state, "status") ?? "pending";
        node["error"] = state is null ? null : Json.Str(state, "error");
        return node;
    }

    /// <summary>Yoklama zamanı mı? Son denetimden bu yana refresh_sec geçmeden tekrar çalışmaz.
    /// Süre backoff ile çarpılır — varsayılan 1.</summary>
    public static bool IsDue(CardDef d, DateTime utcNow, int backoff = 1)
    {
        if (!d.Enabled) return false;
        var state = State(d.Uid);
        var last = state is null ? null : Json.Str(state, "checked_at");
        // A missing or unparsable checked_at makes the card due at once.
        if (!DateTime.TryParse(last, null,System.Globalization.DateTimeStyles.RoundtripKind, out var checkedAt)) return true;
        // The cast to long keeps the product from overflowing int; e.g. 60 s with backoff 3 waits
        // 180 s. Backoff below 1 counts as 1.
        return utcNow - checkedAt.ToUniversalTime() >= TimeSpan.FromSeconds((long)d.RefreshSec * Math.Max(1, backoff));
    }

    private static JsonNode? ReadJson(string path)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
            }
            catch (IOException) when (attempt < 4) { Thread.Sleep(30); }
            catch (UnauthorizedAccessException) when (attempt < 4) { Thread.Sleep(30); }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Geçici dosyaya yazıp aynı dizinde taşır; okuyan yarım yazılmış dosya görmez. Paylaşım
    /// ihlali/erişim reddinde kısa aralıklarla yeniden dener.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        // The temp file sits beside the target so the move stays on one volume and replaces in one
        // step.
        var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        for (var attempt = 0; ; attempt++)
        {
            try { File.Move(tmp, path, overwrite: true); break; }
            catch (IOException) when (attempt < 4) { Thread.Sleep(30); }
            catch (UnauthorizedAccessException) when (attempt < 4) { Thread.Sleep(30); }
            catch {
                // Geçici dosya geride bırakılmaz.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
    }

    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    private static string Protect(string plain)
    {
        var protectedText = SecretProtector.Protect(plain);
        // A failed protect throws rather than store an empty file, which would lose every secret.
        return protectedText ?? throw new InvalidOperationException("Gizli değerler şifrelenemedi; kaydedilmedi.");
    }

    private static string? Unprotect(string stored) => SecretProtector.Unprotect(stored);
}
