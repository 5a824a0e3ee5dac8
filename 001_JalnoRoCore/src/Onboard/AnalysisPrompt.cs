/*
 * Builds the Turkish instruction texts for the discovery agent that inspects one integration, and
 * turns the profile it returns into a JSON draft. The Kind strings "db" and "site" pick the
 * connection branches, and any other kind is treated as local software. Build gives the visible
 * task and the list of profile headings. Hidden adds the tool-call rules, and for db and site it
 * tells the agent how to read credentials by key name from the JALNORO_SECRETS file. Draft keeps
 * the "Genel bakış" and "Yapı" sections of the profile, and SafeDraft wraps it by scrubbing the
 * notes and filling in the name and domain for unsigned sites.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

/// <summary>Keşif otomatiğinin verdiği iş: yazılımı, veritabanını ya da siteyi incele, bağlan,
/// yapısını profile dök.</summary>
public static class AnalysisPrompt
{
    public static string Build(IntegrationInfo it, string signaturePrompt)
    {
        // A database and a site are both remote targets reached with credentials. Any other Kind,
        // including null, falls through to the local-software branch.
        var site = it.Kind is "db" or "site";
        // tur is used only in the software branch's task line. For example, Kind "app" or any
        // unknown kind gives "uygulama".
        var tur = it.Kind switch { "db" => "veritabanı", "site" => "site", _ => "uygulama" };
        var b = new StringBuilder();
        if (site)
        {
            b.AppendLine(it.Kind == "db" ? $"Görev: bu bilgisayardan erişilen \"{it.Label}\" veritabanına bağlan ve yapısını incele." : $"Görev: \"{it.Label}\" sitesine / paneline bağlan ve yapısını incele.");
            b.AppendLine();
            b.AppendLine("Adımlar:");
            // Both remote kinds get three steps, and step 3 is always read-only. A site may also
            // submit its login form, which a database never needs.
            if (it.Kind == "db")
            {
                b.AppendLine("1. Önce verilen bilgilerle bağlantıyı dene.");
                b.AppendLine("2. Bağlanınca firma / dönem mantığını, ana tabloları, anahtar ilişkileri ve sık kullanılacak sorguları çıkar.");
                b.AppendLine("3. Yalnız oku; hiçbir kaydı değiştirme.");
            }
            else
            {
                b.AppendLine("1. Önce verilen bilgilerle bağlantıyı dene. API bilgisi varsa önce API belgelerini ve okuma uçlarını dene.");
                b.AppendLine("2. API yoksa giriş yapıp menüleri, önemli sayfaları ve sayfaların kullandığı istek uçlarını çıkar.");
                b.AppendLine("3. Kısaca: yalnız oku; kayıt değiştiren düğmeye basma, form gönderme (giriş formu hariç).");
            }
            b.AppendLine();
        }
        else
        {
            b.AppendLine($"Görev: bu bilgisayardaki \"{it.Label}\" ({tur}) yazılımının yapısını incele ve bir yapı profili çıkar.");
            b.AppendLine();
            // A non-blank Mcp means a ready connection exists, so the agent is sent to its tools
            // first. Otherwise it is told to look for data files, export folders, the command line
            // or COM, and to record a failed search in the profile.
            if (!string.IsNullOrWhiteSpace(it.Mcp))
            {
                b.AppendLine("Bu yazılım için hazır bir bağlantı var: incelemeyi önce onun araçlarıyla yap.");
            }
            else
            {
                b.AppendLine("Bu yazılım için hazır bir eklenti yok. Erişim yolunu kendin ara: veri dosyaları (Access / SQLite / DBF / Firebird dosyası), dışa aktarım klasörleri, komut satırı, COM. Hiçbirini bulamazsan bunu profilde açıkça yaz.");
            }
            b.AppendLine();
        }
        // Known facts about the recognised software are added only when signaturePrompt has
        // non-whitespace content. They are trimmed, so their outer blank lines do not break the
        // layout.
        if (!string.IsNullOrWhiteSpace(signaturePrompt))
        {
            b.AppendLine("Bu yazılım hakkında bilinenler:");
            b.AppendLine(signaturePrompt.Trim());
            b.AppendLine();
        }
        // The read-only rule comes after the kind-specific steps, so every kind gets it whatever
        // branch ran above.
        b.AppendLine("KURAL: YALNIZ OKU. İncelediğin sistemde hiçbir kaydı ya da ayarı değiştirme, silme, gönderme, yazdırma.");
        b.AppendLine();
        b.AppendLine("Profil (markdown) şu başlıkları içersin:");
        b.AppendLine("## Genel bakış — yazılım ne işe yarıyor, hangi sürüm / veri kaynağı");
        b.AppendLine("## Yapı — tablolar, klasörler, önemli alanlar, nerede ne var");
        b.AppendLine("## Güvenli yazma tarifleri — ileride veri yazmak gerekirse izlenecek güvenli yol (yoksa \"Yok\" yaz)");
        b.AppendLine("## Bilinmeyenler — bulamadıkların, erişemediklerin");
        // The "Bağlantı tarifi" heading is requested only for db and site. Hidden tells the agent
        // to list every script and its full command line under that heading.
        if (site) b.AppendLine("## Bağlantı tarifi — sonraki sohbetlerde nasıl bağlanılır (hazır betikler ve kullanımları)");
        b.AppendLine();
        b.AppendLine("Profile kişisel veri, müşteri kaydı ya da şifre YAZMA; yalnız yapıyı (adlar, ilişkiler, yollar) yaz.");
        b.AppendLine();
        b.AppendLine("İşin sonunda profili kaydetmen ZORUNLUDUR.");
        // TrimEnd removes the newlines left by the final AppendLine calls, so callers get text
        // without trailing blank lines.
        return b.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns extra instruction text whose sentences are joined by single spaces. The Mcp sentence
    /// ends with a space for this reason. A null or empty keys collection lists the placeholder
    /// "(kasadaki alanlar)" instead of field names. The integration id is written into each tool
    /// call the agent is told to make: save_integration_profile, request_verification_code and
    /// report_integration_problem.
    /// </summary>
    public static string Hidden(IntegrationInfo it, IReadOnlyCollection<string>? keys = null)
    {
        var b = new StringBuilder();
        // The Mcp name is only named to the agent here. The next sentence forbids repeating
        // plugin, tool names or file paths to the user.
        if (!string.IsNullOrWhiteSpace(it.Mcp)) b.Append($"Bu yazılımın bağlı eklentisi: \"{it.Mcp}\" — incelemeyi önce bu eklentinin araçlarıyla yap. ");
        b.Append(
            $"Profili jalnoro aracındaki save_integration_profile ile kaydet: integration_id={it.Id}, summary=en çok 300 karakterlik tek cümle özet, markdown=profilin tamamı. " +
            "Kullanıcıya eklenti, araç adı ya da dosya yolu söyleme.");
        // Only key names are listed here; values stay in the file named by JALNORO_SECRETS so
        // they never appear in tool arguments or chat.
        if (it.Kind is "db" or "site")
        {
            // Anahtar adları araç çağrısına da yürüsün; değerleri ASLA — onlar yalnız dosyadan okunur
            var keyList = keys is { Count: > 0 } ? string.Join(", ", keys) : "(kasadaki alanlar)";
            // The scripts folder under IntegrationStore.Dir(it.Id) holds connect.py, the helper
            // scripts, saved sessions and code.txt. For example, if Dir returns D, the code file
            // is D/scripts/code.txt, which request_verification_code is said to write and the
            // login script polls for up to 12 minutes.
            var scripts = System.IO.Path.Combine(IntegrationStore.Dir(it.Id), "scripts");
            b.Append($" Bağlantı bilgileri JALNORO_SECRETS ortam değişkenindeki JSON dosyasında integrations[\"{it.Id}\"].values altındadır; alanlar: {keyList}. " +
                     $"Dosyayı yalnız betikle oku, değerleri hiçbir yere yazdırma; şifreyi / anahtarı hiçbir araç argümanına (komut satırı, tarayıcı aracına yazılan metin, form doldurma) koyma: betik onu çalışma anında dosyadan okusun. " +
                     $"Her kurulum farklıdır: bu kurulum için en iyi erişim yolunu kendin bul, denemekten çekinme ve tek bir yönteme bağlı kalma. Her yol serbest: bu bilgisayardaki python (gereken sürücü / kütüphaneyi kullanıcıya sormadan python -m pip install ile kur; ör. requests, httpx, beautifulsoup4, playwright). " +
                     "Veritabanı betiklerinde ÖNCE hazır gelen saf Python sürücülerini kullan (SQL Server: import pytds, Firebird 2.5+: import firebirdsql, MySQL / MariaDB: import pymysql, PostgreSQL: import pg8000.dbapi): bu betikler bağlı firmalardan uzaktan, kısıtlı bir hesapla da çalıştırılır ve orada ODBC / OLE DB / SQL Native Client sürücüleri şifreli bağlantı kuramaz, ayrıca her bilgisayarda kurulu değildir; pyodbc / pymssql yalnız saf sürücü hiç bağlanamazsa son çare. pytds önce cafile vermeden (şifrelemesiz) bağlanır; sunucu şifreleme zorunlu derse cafile ile dene. " +
                     "Diğer yollar: komut satırı istemcileri (sqlcmd, mysql, psql, isql, curl…), düz HTTP çağrıları ve tarayıcı otomasyonu. " +
                     "Sitelerde tarayıcı otomasyonu açıkça serbesttir: betikten sürülen Playwright (Python) ya da Chrome / Edge; kurulu değilse kendin kur (python -m pip install playwright, ardından python -m playwright install chromium; indirme olmazsa kurulu tarayıcıyı channel=\"msedge\" ya da \"chrome\" ile kullan). Girişi her zaman JALNORO_SECRETS dosyasını okuyan bir betikle yap; şifreyi sohbette görünen bir araca asla yazma. Tarayıcı eklentisi hazırsa yalnız şifresiz gezinme / inceleme için kullanılabilir. Windows kimliğiyle bağlanma. " +
                     $"Önce bağlantıyı dene; sonra yapıyı yalnız okuyarak çıkar (site: API anahtarı / belirteç varsa önce resmi API'yi dene; yoksa giriş yapıp istek uçlarını ve menüleri çıkar; giriş formu dışında form gönderme). " +
                     // İKİ FAKTÖR akışı — giriş SMS/e-posta kodu isterse pes edilmez, kod kullanıcıdan alınır
                     $"Giriş SMS / e-posta / doğrulama uygulaması KODU isterse vazgeçme, kodu kullanıcıdan al: girişi tek betikle yap; betik başlarken eski kod dosyasını silsin, bilgileri gönderip kod sorulduğunu görünce tarayıcıyı / oturumu AÇIK tutsun ve {System.IO.Path.Combine(scripts, "code.txt")} dosyası oluşana dek (en çok 12 dakika) beklesin, dosyadaki kodu girip dosyayı silsin, varsa \"bu cihaza güven / beni hatırla\" seçeneğini işaretlesin ve oturumu (çerezler / storage_state / tarayıcı profili) scripts klasörüne kaydetsin. " +
                     $"Bu betiği ARKA PLANDA başlat, kod sorulduğunu doğrula, sonra jalnoro aracındaki request_verification_code'u integration_id={it.Id} ve hint (kodun nereye gittiği; ör. \"Telefonunuza SMS ile gelen 6 haneli kod\") ile çağır: araç kullanıcı kodu yazana dek bekler ve kodu o dosyaya kendisi yazar; ardından betiğin bitmesini bekle. " +
                     "Kod reddedilirse ya da süre dolarsa bir kez daha dene. connect.py önce kayıtlı oturumu denesin; oturum düşmüşse aynı kodlu girişi yeniden yapabilsin (kod bekleme adımıyla) ve bunu profilin \"Bağlantı tarifi\" bölümüne yaz. " +
                     $"Bağlantı kurulamazsa (yanlış bilgi, doğrulama kodu alınamadı, CAPTCHA, ulaşılamıyor) jalnoro aracındaki report_integration_problem'i integration_id={it.Id} ve uygun reason " +
                     "(invalid_credentials / verification_code / captcha / unreachable / other) ile çağır ve dur; verification_code yalnız kod istenip kullanıcıdan alınamadıysa ya da iki denemede de reddedildiyse. Profili kaydetme. " +
                     "Bağlanınca kalıcı, yeniden kullanılabilir araçlar üretmeye özen göster ve hepsini " + scripts + " klasörüne yaz: connect.py (bilgileri her çalışmada JALNORO_SECRETS dosyasından okuyan connect() / session() işlevi; bilgi gömme) ve keşfettiğin sık işler için küçük, amaca özel yardımcı betikler (ör. kayıtları listele / ara / tek kaydı oku, belirli bir raporu ya da sayfayı getir; site için oturumu açıp veriyi çeken betik). Her yardımcı betik bilgileri çalışma anında JALNORO_SECRETS dosyasından okusun, parametreleri komut satırından alsın, sonucu düz metin ya da JSON olarak bassın ve yalnız okusun; yazdıklarını çalıştırıp dene. Profilin \"Bağlantı tarifi\" bölümüne her betiğin ne yaptığını ve tam komut satırını (ör. python \"<betik yolu>\" --ara \"…\") yaz. Oturum çerezi, tarayıcı profili gibi geçici dosyaları da yalnız bu klasöre yaz. Bu turda kullanıcıya soru sorma (doğrulama kodu isteği dışında). Sitede CAPTCHA çıkarsa ve bu turda çözücü yoksa report_integration_problem'i captcha ile çağır ve dur.");
        }
        // For kinds other than db and site, the result is only the optional Mcp hint and the save
        // instruction. The text is returned untrimmed, ending in the final sentence.
        return b.ToString();
    }

    // Profilden ön taslak; notlardaki gizli değerler temizlenir. İmzasız veritabanında taslak yok.
    public static JsonObject? SafeDraft(IntegrationInfo it, string profileMarkdown, IntegrationSecret secret)
    {
        // An unsigned database yields no draft at all. An unsigned site still gets one, with its
        // name and domain derived below.
        if (it.Kind == "db" && it.Signature == null) return null;
        var d = Draft(it, profileMarkdown);
        // Only notes are scrubbed, using a scrubber built from this item's secret. This matters
        // because profile text written by the agent might still quote a stored value.
        d["notes"] = SecretScrubber.ForItem(secret).Scrub(Json.Str(d, "notes"));
        if (it.Kind == "site" && it.Signature == null)
        {
            // Only when the label looks like an address is the name replaced by its registrable
            // domain. The domain prefers the secret's non-blank "URL" value, then an address-like
            // label, and otherwise is null.
            if (LooksLikeAddress(it.Label)) d["name"] = Matcher.RegistrableDomain(it.Label);
            d["domain"] = secret != null && secret.Values.TryGetValue("URL", out var u) && !string.IsNullOrWhiteSpace(u)
                ? Matcher.RegistrableDomain(u)
                : LooksLikeAddress(it.Label) ? Matcher.RegistrableDomain(it.Label) : null;
        }
        return d;
    }

    private static bool LooksLikeAddress(string? s)
    {
        var t = s!.Trim();
        return t.Contains("://") || (!t.Contains(' ') && t.Contains('.'));
    }

    // Markdown'dan kabaca: "## Genel bakış" + "## Yapı" bölümlerini al, 4000 karaktere kırp
    public static JsonObject Draft(IntegrationInfo it, string profileMarkdown)
    {
        // keep says whether lines are currently being copied. level is the heading depth that
        // opened the kept section.
        var notes = new StringBuilder();
        var keep = false;
        var level = 0;
        // CRLF is turned into LF first, so split lines carry no trailing '\r'.
        foreach (var line in profileMarkdown.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.TrimStart();
            if (t.StartsWith('#'))
            {
                var depth = t.TakeWhile(c => c == '#').Count();
                // Inside a kept section, deeper headings are not checked again, so its subheadings
                // stay kept. A heading at the same depth or shallower ends or restarts the
                // section. For example, "## Yapı", then "### Tablolar", then "## Bilinmeyenler"
                // keeps the first two and drops the third. Text before the first heading is never
                // kept.
                if (!keep || depth <= level)
                {
                    // Leading '#', spaces and tabs are stripped, and a case-insensitive prefix is
                    // enough, so "## Yapı — tablolar" matches.
                    var head = t.TrimStart('#', ' ', '\t').Trim();
                    keep = head.StartsWith("Genel bakış", StringComparison.OrdinalIgnoreCase) ||
                           head.StartsWith("Yapı", StringComparison.OrdinalIgnoreCase);
                    level = depth;
                }
            }
            if (keep) notes.AppendLine(line);
        }
        // The draft always has a null signature, and the kept text is clipped to 4000 characters
        // with Json.Clip.
        return new JsonObject
        {
            ["name"] = it.Label,
            ["kind"] = it.Kind,
            ["signature"] = null,
            ["notes"] = Json.Clip(notes.ToString().Trim(), 4000),
        };
    }
}
