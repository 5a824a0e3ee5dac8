/*
 * Serves tools to a model host over stdio using line-delimited JSON-RPC in the MCP style. The
 * launching side builds a command node with LaunchNode and LaunchEnv. The child process then runs
 * Main, reads one request per line and writes one response per line. Tool calls go through Call:
 * table, video and card tools run locally, and every other tool opens a RelayClient from saved
 * settings. Owner, conversation, analysis id, approval mode, outbox and owner token travel only as
 * environment variables, so both sides must agree on the *Env names. Approval and
 * verification-code tools poll the relay until a deadline and cancel their request when an
 * exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using JalnoRo.Core.Cards;
using JalnoRo.Core.Content;
using JalnoRo.Core.Data;
using JalnoRo.Core.Media;
using JalnoRo.Core.Onboard;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Team;

namespace JalnoRo.Core.Mcp;

/// <summary>
/// jalnoRo'ın yerleşik MCP sunucusu (stdio üzerinden JSON-RPC): zamanlanmış görevler, ekip bildirimleri, onaylar,
/// saat / telefon kartları, video ve tablo analizi, entegrasyon profilleri ve uzak sunucu araçları.
/// </summary>
public static partial class BuiltinMcp
{
    /// <summary>
    /// LaunchNode passes this as the single command-line argument to the service executable.
    /// </summary>
    public const string Flag = "--mcp-jalnoro";
    /// <summary>
    /// Reported as serverInfo.name in the initialize response, next to a fixed version string.
    /// </summary>
    public const string ServerName = "jalnoro";
    /// <summary>
    /// Sohbet sahibi hesap. Araçlar buna göre filtreler; env ile taşınır.
    /// </summary>
    public const string OwnerEnv = "JALNORO_OWNER";
    /// <summary>Bildirimin geçtiği sohbet id'si (bildirimde gösterilir; dokununca o rapor açılır).</summary>
    public const string ConversationEnv = "JALNORO_CONV";
    /// <summary>
    /// Sohbet onay kipi: "chat" ise onay bildirimi gitmez, model kullanıcıya sohbette sorar.
    /// </summary>
    public const string ApprovalEnv = "JALNORO_APPROVAL";
    /// <summary>Sohbet onay kipine özel yanıt: yapılan işi soruyla tek mesajda özetleyip turu bitir, bekleme.</summary>
    public const string ChatApprovalReply =
        "Kullanıcı şu an jalnoRo masaüstü uygulamasından yazıyor: onay telefona / saate gönderilmedi. " +
        "Yapacağın işi tek mesajda özetle, \"Onaylıyor musun?\" diye sohbette sor ve turu bitir; " +
        "işlemi ancak kullanıcı bir sonraki mesajında açıkça onaylarsa yap.";
    /// <summary>Dosya gönderiminde göreli yollar bu klasöre göre çözümlenir.</summary>
    public const string OutboxEnv = "JALNORO_OUTBOX";

    /// <summary>Yapı analizi yapılan entegrasyon numarası; report_integration_problem yalnız bu numarayla çalışır.</summary>
    public const string AnalysisEnv = "JALNORO_ANALYSIS";
    /// <summary>Uzak sunucu araçlarında kullanılan oturum bilgisi.</summary>
    public const string OwnerTokenEnv = "JALNORO_OWNER_TOKEN";
    const long XopMaxFile = 50L * 1024 * 1024;
    const string NoTokenMessage =
        "Bu sohbette başka sunuculara erişim kullanılamıyor (oturum bilgisi alınamadı). Kullanıcıya söyle.";

    /// <summary>
    /// Raw JSON fragment holding the schedule property entries, spliced into both the create and
    /// update task schemas just before "}}}". It must not begin or end with a comma: the text
    /// before it already ends with one, and a stray comma makes JsonNode.Parse in Tools throw.
    /// </summary>
    static readonly string ScheduleProps = """
        "type": {"type":"string","enum":["once","daily","weekly","monthly"],"description":"once = tek sefer (date gerekir), daily = her gün, weekly = haftanın belirli günleri (weekdays), monthly = ayın belirli günleri (month_days)"},
        "times": {"type":"array","items":{"type":"string"},"description":"Çalışma saatleri, 24 saat SS:DD (Türkiye saati). Ör. [\"09:00\"]. \"Sabah\" denirse 09:00, \"akşam\" denirse 18:00 kullan."},
        "weekdays": {"type":"array","items":{"type":"integer","minimum":1,"maximum":7},"description":"weekly için: 1 = Pazartesi … 7 = Pazar"},
        "month_days": {"type":"array","items":{"type":"integer"},"description":"monthly için: 1–31; -1 = ayın son günü"},
        "date": {"type":"string","description":"once için tarih YYYY-AA-GG"}
        """;

    /// <summary>
    /// Maps server id to display label, with case-insensitive ids. RememberServers fills it and
    /// ServerLabelFor reads it; entries live for the whole process and are only overwritten, never
    /// removed. Every access locks on the dictionary itself.
    /// </summary>
    static readonly Dictionary<string, string> ServerLabels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Re-evaluated on every get, so each access checks the file system again; LaunchNode reads it
    /// twice per call. Returns null when neither the install folder nor the development layout
    /// holds the executable.
    /// </summary>
    public static string? ServiceExe
    {
        get
        {
            var same = Path.Combine(AppPaths.InstallDir, "jalnoRo.Service.exe");
            if (File.Exists(same)) return same;
            try
            {
                // Geliştirici düzeni: servis projesinin bin klasörü
                var dir = new DirectoryInfo(AppPaths.InstallDir);
                // Development layout trace: InstallDir …\Sol\App\bin\Debug\net8.0 gives
                // Parent=Debug and Parent⁴=Sol. The candidate is then Sol\<service project
                // folder>\bin\Debug\net8.0\jalnoRo.Service.exe, reusing the same configuration and
                // target folder names as the caller.
                var parentParent = dir.Parent?.Parent?.Parent?.Parent;
                if (parentParent is not null && dir.Parent is not null)
                {
                    var sib = Path.Combine(parentParent.FullName, "PeltaLor - jalnoRo Service", "bin",
                        dir.Parent.Name, dir.Name, "jalnoRo.Service.exe");
                    if (File.Exists(sib)) return sib;
                }
            }
            catch { /* yoksay */ }
            // Reached when both candidate paths are missing, or when walking the directory tree
            // threw and the empty catch swallowed it.
            return null;
        }
    }

    /// <summary>Yetkili araçlar (abonelik, zamanlanmış görev, video) için startup komut düğümü; izin yoksa null.</summary>
    /// <param name="conversationId">Bildirim gönderildiğinde recipient'a yazılır; alıcı bildirime dokununca o içerik açılır (bu bilgisayar ayaktayken).</param>
    /// <param name="analysisId">Verilmişse araç profil kaydetme / bağlantı sorunu bildirme araçlarını alır; o analiz işlerine özel.</param>
    public static JsonObject? LaunchNode(AppSettings s, string owner, string? conversationId = null,
        long? analysisId = null, string? ownerToken = null, bool chatApproval = false)
    {
        // No node is produced when the account is not signed in, when settings mark this machine
        // as a client, or when no service executable can be found.
        if (!s.IsSignedIn || s.IsClient || ServiceExe is null) return null;
        // Stdio launch description: the command is the service executable, the only argument is
        // Flag, and the environment comes from LaunchEnv.
        return new JsonObject
        {
            ["type"] = "stdio",
            ["command"] = ServiceExe,
            ["args"] = new JsonArray(Flag),
            ["env"] = LaunchEnv(owner, conversationId, analysisId, ownerToken, chatApproval),
        };
    }

    /// <summary>Sunucu sürecine verilen ortam değişkenleri; JALNORO_SECRETS boş gönderilir.</summary>
    public static JsonObject LaunchEnv(string owner, string? conversationId, long? analysisId,
        string? ownerToken, bool chatApproval = false)
    {
        // Each optional value is written only when meaningful, and absent variables read back as
        // null on the tool side. Blank owner, conversation or token is skipped. The analysis id is
        // skipped when null, zero or negative, which makes report_integration_problem refuse. The
        // approval variable is written only as "chat".
        var env = new JsonObject();
        if (chatApproval) env[ApprovalEnv] = "chat";
        if (!string.IsNullOrWhiteSpace(owner)) env[OwnerEnv] = owner;
        if (!string.IsNullOrWhiteSpace(conversationId)) env[ConversationEnv] = conversationId;
        if (analysisId is > 0) env[AnalysisEnv] = analysisId.Value.ToString();
        if (!string.IsNullOrWhiteSpace(ownerToken)) env[OwnerTokenEnv] = ownerToken;
        // Resolved to an absolute path in the launching process, so the child's SendNotification
        // sees the same outbox whatever its own working directory is.
        env[OutboxEnv] = Path.GetFullPath(AppPaths.OutboxRoot);
        // JALNORO_SECRETS is always set, and always to an empty string, for this process.
        env["JALNORO_SECRETS"] = "";
        return env;
    }

    /// <summary>
    /// Builds the catalogue by joining JSON object texts with commas, wrapping them in brackets and
    /// parsing once. Some chunks hold several objects already comma-separated, which the join
    /// tolerates. A single malformed chunk makes Parse throw. The array is rebuilt on every call,
    /// so callers may modify or re-parent nodes freely.
    /// </summary>
    static JsonArray Tools() => JsonNode.Parse("[" + string.Join(",",
        """{"name":"list_scheduled_tasks","description":"Kullanıcının zamanlanmış (ileri tarihli / tekrarlayan) görevlerini listeler: id, başlık, zamanlama, sonraki çalışma, son durum.","inputSchema":{"type":"object","properties":{}}}""",
        """
        {"name":"create_scheduled_task","description":"Kullanıcının ileri bir zamanda veya tekrarlı yapılmasını istediği işi kaydeder (ör. 'her perşembe 09:00'da satış raporunu e-postayla gönder'). İş o zaman bu bilgisayarda, kullanıcı yokken otomatik yürütülür; bu yüzden prompt kendi başına anlaşılır, eksiksiz bir talimat olmalı (kime, ne, hangi biçimde, nereye). Saatler Türkiye saatidir.","inputSchema":{"type":"object","required":["title","prompt","type","times"],"properties":{
          "title": {"type":"string","description":"Kısa başlık (ör. 'Haftalık satış raporu')"},
          "prompt": {"type":"string","description":"Zamanı gelince yürütülecek eksiksiz talimat"},
        """ + ScheduleProps + "}}}",
        """
        {"name":"update_scheduled_task","description":"Var olan zamanlanmış görevi değiştirir veya duraklatır / sürdürür (enabled). Zamanlamayı değiştirirken type ve times birlikte verilmeli.","inputSchema":{"type":"object","required":["id"],"properties":{
          "id": {"type":"integer"},
          "enabled": {"type":"boolean","description":"false = duraklat, true = sürdür"},
          "title": {"type":"string"},
          "prompt": {"type":"string"},
        """ + ScheduleProps + "}}}",
        """{"name":"delete_scheduled_task","description":"Zamanlanmış görevi kalıcı olarak kaldırır.","inputSchema":{"type":"object","required":["id"],"properties":{"id":{"type":"integer"}}}}""",
        """
        {"name":"video_overview","description":"Bir videoyu az tokenla anlamak için İLK adım (videolar Read ile okunamaz). Döner: süre/boyut bilgisi, sahne değişimlerinden seçilmiş zaman damgalı karelerden oluşan kontak sayfası görselleri ve (ses varsa) zaman damgalı konuşma dökümü. Ayrıntı gerekirse video_frames ile ilgili aralığa yakından bak. Sonuçlar önbellektedir; aynı videoyu tekrar sorgulamak ucuzdur.","inputSchema":{"type":"object","required":["path"],"properties":{
          "path": {"type":"string","description":"Video dosyasının tam yolu (ör. kullanıcının yüklediği dosya)"},
          "max_frames": {"type":"integer","minimum":4,"maximum":24,"description":"En çok kare (varsayılan 12). Hızlı değişen / uzun videolarda artır."},
          "transcript": {"type":"boolean","description":"Konuşma dökümü de alınsın mı (varsayılan true). Yalnız görüntü soruluyorsa false ver (daha hızlı)."},
          "language": {"type":"string","description":"Konuşma dili kodu (tr, en…); bilinmiyorsa verme (otomatik algılanır)."}
        }}}
        """,
        """
        {"name":"video_frames","description":"Videonun belirli bir aralığına yakından bakar: eşit aralıklı, yüksek çözünürlüklü, zaman damgalı kareler döner. Plaka, etiket, ekrandaki yazı, ürün ayrıntısı veya bir hareketin sırası için kullan. Önce video_overview ile ilgili anı bul.","inputSchema":{"type":"object","required":["path","start"],"properties":{
          "path": {"type":"string"},
          "start": {"type":"number","description":"Başlangıç (saniye)"},
          "end": {"type":"number","description":"Bitiş (saniye); verilmezse yalnız start anındaki tek kare"},
          "count": {"type":"integer","minimum":1,"maximum":12,"description":"Kare sayısı (varsayılan 4)"}
        }}}
        """,
        """
        {"name":"table_profile","description":"Excel (xlsx, xls, xlsm, xlsb) veya CSV dosyasını tanır — hesap / analiz sorularında İLK adım. Her sayfa bir SQL tablosudur. Döner: sayfalar ve satır sayıları; her sütunun tipi, dolu/boş/farklı değer sayısı, min/maks/toplam/ortalama (sayı), en eski/en yeni (tarih), değer dağılımı (metin); tüm sütunları aynı tekrar satır sayısı; ilk 5 satır. Dosyanın tamamı üzerinden hesaplanır.","inputSchema":{"type":"object","required":["path"],"properties":{
          "path": {"type":"string","description":"Dosyanın tam yolu"},
          "sheet": {"type":"string","description":"Yalnız bu sayfanın ayrıntısı (verilmezse ilk 6 sayfa)"}
        }}}
        """,
        """
        {"name":"table_query","description":"Excel / CSV dosyasına salt okunur SQL (SQLite) sorgusu: toplam, ortalama, gruplama, sıralama, filtre, yüzde, tekrar bulma… Hesabı veritabanı TÜM satırlar üzerinde kesin yapar — sayıları kendin toplama / tahmin etme, bu aracı kullan. Tablo ve sütun adlarını çift tırnakla yaz (ör. SELECT \"Ürün\", SUM(\"Tutar\") FROM \"Satışlar\" GROUP BY 1 ORDER BY 2 DESC LIMIT 5). Tarihler 'YYYY-AA-GG' metnidir: strftime('%Y-%m', \"Tarih\") = '2026-10' veya \"Tarih\" BETWEEN '2026-01-01' AND '2026-12-31'. Boş hücreler NULL'dur. Not: SQLite'ta LIKE / LOWER Türkçe harflerde büyük-küçük ayırt eder.","inputSchema":{"type":"object","required":["path","sql"],"properties":{
          "path": {"type":"string"},
          "sql": {"type":"string","description":"SELECT / WITH sorgusu"},
          "max_rows": {"type":"integer","minimum":1,"maximum":2000,"description":"Gösterilecek en çok satır (varsayılan 200); toplam satır sayısı her zaman bildirilir"}
        }}}
        """,
        """
        {"name":"video_transcript","description":"Videonun (veya ses dosyasının) zaman damgalı konuşma dökümünü verir; istenirse yalnız bir aralık. Toplantı, eğitim, röportaj gibi konuşma ağırlıklı içerikte görüntüden önce bunu kullan.","inputSchema":{"type":"object","required":["path"],"properties":{
          "path": {"type":"string"},
          "language": {"type":"string","description":"Dil kodu (tr, en…); bilinmiyorsa verme."},
          "start": {"type":"number","description":"İsteğe bağlı başlangıç (saniye)"},
          "end": {"type":"number","description":"İsteğe bağlı bitiş (saniye)"}
        }}}
        """,
        """{"name":"list_recipients","description":"Bildirim gönderilebilecek ekip üyelerini (id, ad) ve mobil cihazlarını (device_uuid, kimin, platform) listeler. Kullanıcı birini adıyla veya belirli bir telefonu söylerse önce bunu çağır.","inputSchema":{"type":"object","properties":{}}}""",
        """
        {"name":"send_notification","description":"Aboneliğin ekibine mobil bildirim gönderir (peltaLor uygulaması). Bildirime dokununca 'file' ile eklenen içerik (HTML rapor, Excel, PDF, video…) açılır; içerik bu bilgisayarda kalır, bilgisayar kapalıyken açılmaz. Zamanlanmış görevde koşul kontrolü için de kullanılır: koşul tutmuyorsa çağırma.","inputSchema":{"type":"object","required":["to","title","body"],"properties":{
          "to": {"type":"array","description":"Alıcılar: \"me\" (sohbetin sahibi), \"team\" (tüm ekip), {\"member\": <id>} veya {\"device\": \"<device_uuid>\"}. Id'ler için list_recipients.","items":{}},
          "title": {"type":"string","description":"Kısa başlık (en fazla 80 karakter)"},
          "body": {"type":"string","description":"Bildirim metni (en fazla 240 karakter)"},
          "file": {"type":"string","description":"İsteğe bağlı: outbox klasöründeki dosyanın tam yolu (bildirime dokununca açılır). Rapor için tek dosya HTML tercih et."},
          "file_title": {"type":"string","description":"İçeriğin listede görünecek adı (ör. 'Günlük satış raporu')"}
        }}}
        """,
        """{"name":"list_watch_cards","description":"Kullanıcının saat / telefon kartlarını listeler: id, başlık, şablon, yenileme aralığı, son değer veya hata. Kart değiştirmeden ya da silmeden önce id'yi buradan al.","inputSchema":{"type":"object","properties":{}}}""",
        """
        {"name":"save_watch_card","description":"Kullanıcının Apple Watch'unda ve telefonunda görünecek bir KART oluşturur veya değiştirir (ör. 'saatime bugünkü ciroyu ekle', 'kasa bakiyesini saatimde göreyim', 'şu formülü kart yap'). Kart, senin yazdığın küçük bir Python betiğidir: bu bilgisayarda yapay zekâ olmadan belirli aralıklarla çalışır ve tek bir özet değer üretir. Veri her kaynaktan gelebilir (SQL Server, Firebird, MySQL, REST API, Excel/CSV, birden çok kaynaktan hesaplanan formül). Araç betiği kaydetmeden önce bir kez çalıştırır; hata dönerse betiği düzeltip yeniden çağır. Betik kuralları: yalnız OKUR (INSERT/UPDATE/DELETE, dosya yazma, e-posta/mesaj gönderme yok); kendi başına çalışır (girdi beklemez, 60 saniyede biter); çıktının SON satırına tek satır JSON basar (print(json.dumps(sonuc))). Şifre / API anahtarı gibi değerleri betiğe yazma: secrets ile ver, betikte os.environ[\"JALNORO_SECRET_AD\"] ile oku. Bağlı sistemlerin (kurulu veritabanı / site entegrasyonları) bilgilerini secrets ile verme: betik onları her çalışmada JALNORO_SECRETS ortam değişkenindeki JSON dosyasından (integrations.<id>.values) kendisi okur. Betik Windows servisi olarak çalışır: Windows kimlik doğrulaması (Trusted_Connection), eşlenmiş ağ sürücüsü (Z:\\) ve kullanıcı profili yolları çalışmaz; SQL kullanıcı adı + şifre, UNC veya tam yol kullan.","inputSchema":{"type":"object","properties":{
          "id": {"type":"string","description":"Var olan kartı değiştirmek için kart id'si (list_watch_cards). Yeni kartta verme."},
          "title": {"type":"string","description":"Saatte görünecek kısa başlık (en çok 40 karakter, ör. 'Bugünkü Ciro'). Yeni kartta zorunlu."},
          "template": {"type":"string","enum":["number","trend","ring","list","status","spark","text"],"description":"Gösterim: number = tek sayı {value} · trend = sayı + önceki döneme göre % değişim {value, delta} · ring = hedefe oran {value}, hedef format.target · list = en çok 6 satır {items:[{label,value}]} · status = durum ışığı {status: ok|warn|bad, text} · spark = mini grafik {series:[sayılar], value} · text = kısa metin {text}. Yeni kartta zorunlu."},
          "script": {"type":"string","description":"Python betiğinin tam kaynağı. Yeni kartta zorunlu; yalnız başlık / aralık / uyarı değişiyorsa verme."},
          "format": {"type":"object","description":"Sayı biçimi (hepsi isteğe bağlı): currency (ör. 'TRY', '₺'), unit (ör. 'adet', '%'), decimals (0–4), target (ring için hedef), compact (true = 48,2 B gibi kısalt)","properties":{"currency":{"type":"string"},"unit":{"type":"string"},"decimals":{"type":"integer"},"target":{"type":"number"},"compact":{"type":"boolean"}}},
          "refresh_minutes": {"type":"number","description":"Kaç dakikada bir yenilensin (1–1440, varsayılan 15). Ağır sorgularda büyük ver."},
          "alert": {"description":"İsteğe bağlı eşik uyarısı: {op: 'lt' | 'gt' | 'change', value: sayı, cooldown_min: 15–1440 (varsayılan 60)} — değer eşiğin altına düşünce (lt) / üstüne çıkınca (gt) / değişince kart sahibine bildirim gider. Kaldırmak için null."},
          "secrets": {"type":"object","description":"Betiğe ortam değişkeni olarak verilecek gizli değerler, ör. {\"DB_PASS\": \"…\"} → betikte os.environ[\"JALNORO_SECRET_DB_PASS\"]. Adlar BÜYÜK_HARF. Bu bilgisayarda şifreli saklanır. Boş değer o adı siler."}
        }}}
        """,
        """
        {"name":"delete_watch_card","description":"Saat / telefon kartını kalıcı olarak siler (betiği ve kayıtlı gizli değerleri dahil).","inputSchema":{"type":"object","required":["id"],"properties":{"id":{"type":"string"}}}},
        {"name":"save_integration_profile","description":"Bir entegrasyonun (işletmenin yazılımı) YAPI PROFİLİNİ kaydeder. Yapı analizi sonunda zorunlu olarak çağır; sonradan profilde eksik ya da yanlış bir şey fark edersen de güncellemek için çağır (markdown profilin tamamıdır, üzerine yazılır). Kişisel veri, müşteri kaydı ve şifre yazma.","inputSchema":{"type":"object","required":["integration_id","summary","markdown"],"properties":{"integration_id":{"type":"integer","description":"Entegrasyon numarası (profil dizinindeki [id])."},"summary":{"type":"string","description":"En çok 300 karakterlik tek cümle özet."},"markdown":{"type":"string","description":"Profilin tamamı (Genel bakış, Yapı, Güvenli yazma tarifleri, Bilinmeyenler)."}}}},
        {"name":"report_integration_problem","description":"Yapı analizinde bir veritabanına / siteye bağlantı kurulamadığında (yanlış bilgi, doğrulama kodu alınamadı, CAPTCHA, ulaşılamıyor) çağır; giriş doğrulama kodu istiyorsa önce request_verification_code ile kodu kullanıcıdan iste; çağırdıktan sonra incelemeyi bitir, profil kaydetme. Yalnız yapı analizi turunda çalışır.","inputSchema":{"type":"object","required":["integration_id","reason"],"properties":{"integration_id":{"type":"integer","description":"Analiz edilen entegrasyon numarası."},"reason":{"type":"string","enum":["invalid_credentials","verification_code","captcha","unreachable","other"],"description":"invalid_credentials = bilgiler reddedildi · verification_code = doğrulama kodu istendi ama kullanıcıdan alınamadı / reddedildi · captcha = doğrulama resmi · unreachable = sunucuya / siteye ulaşılamıyor · other = diğer"},"detail":{"type":"string","description":"İsteğe bağlı kısa not (kaydedilmez; şifre ya da değer yazma)."}}}},
        {"name":"request_verification_code","description":"Bağlı bir siteye / sisteme girişte SMS, e-posta ya da doğrulama uygulaması KODU istendiğinde kullanıcıdan kodu ister ve yazmasını bekler (kullanıcı kodu jalnoRo penceresindeki Entegrasyon bölümüne yazar). Kodu tetikleyen adımı (giriş formunu gönderme) yaptıktan ve giriş oturumunu açık bıraktıktan SONRA çağır. Kod gelince hem sonuçta döner hem de entegrasyonun scripts klasöründeki code.txt dosyasına yazılır (bekleyen giriş betiği oradan okuyup silsin). Kodlar kısa ömürlüdür: gelir gelmez gir. Sonuç expired ise giriş yapılamadı say.","inputSchema":{"type":"object","required":["integration_id"],"properties":{"integration_id":{"type":"integer","description":"Entegrasyon numarası (profil dizinindeki [id])."},"hint":{"type":"string","description":"Kullanıcıya gösterilecek kısa açıklama: kodun nereye gittiği (en çok 150 karakter). Örn: \"Telefonunuza SMS ile gelen 6 haneli kod\"."},"timeout_minutes":{"type":"integer","description":"Beklenecek süre (1-15, varsayılan 10)."}}}},
        {"name":"request_approval","description":"Kullanıcıdan AÇIK ONAY ister ve yanıtı bekler: kullanıcının saatine / telefonuna Onayla - Reddet düğmeli bildirim gider. Veri DEĞİŞTİREN, SİLEN ya da DIŞARI GÖNDEREN bir işlemden (kayıt güncelleme / silme, fiyat - stok değişikliği, e-posta / mesaj gönderme, ödeme, sipariş) hemen önce çağır; kullanıcı aynı mesajda o işlemi açıkça istediyse gerekmez. Sonuç \"approved\" değilse işlemi YAPMA. Salt okuma, rapor, kart ve bildirim için çağırma.","inputSchema":{"type":"object","required":["title"],"properties":{"title":{"type":"string","description":"Tek cümle, evet / hayır sorusu (en çok 80 karakter). Örn: \"3 ürünün fiyatı güncellensin mi?\""},"detail":{"type":"string","description":"Tam olarak ne yapılacağı: kayıt, eski ve yeni değer, alıcı (en çok 400 karakter)."},"timeout_minutes":{"type":"integer","description":"Yanıt için beklenecek süre (1-30, varsayılan 10)."}}}}
        """,
        """{"name":"list_servers","description":"Başka bilgisayarlardaki / bağlı firmalardaki programlarla (muhasebe, ERP, veritabanı, dosyalar) iş yapmadan önce İLK adım: bu sohbetin sahibinin erişebildiği jalnoRo sunucularını listeler — id, firma, sunucu adı, açık / kapalı, o sunucudaki entegrasyonlar ([id] ad, tür, özet). remote_* araçlarının server parametresi buradaki id'dir. 'BU BİLGİSAYAR' işaretli sunucu sohbetin çalıştığı bilgisayardır: onun için uzak araç değil yerel araçları kullan. Erişim her çağrıda yeniden denetlenir; listede olmayan sunucuya erişim yoktur. Uzak araç sonuçlarının ilk satırındaki [[xop:…]] işareti arayüz içindir; yanıtında tekrarlama.","inputSchema":{"type":"object","properties":{}}}""",
        """
        {"name":"remote_profile","description":"Uzak sunucudaki bir entegrasyonun yapı profilini (tablolar, alanlar, güvenli yazma tarifleri) ve scripts klasöründeki kayıtlı betikleri getirir; integration_id verilmezse o sunucunun entegrasyon dizinini döner. Uzak bir sistemle çalışmadan önce bunu oku.","inputSchema":{"type":"object","required":["server"],"properties":{
          "server":{"type":"string","description":"Sunucu id'si (list_servers)"},
          "integration_id":{"type":"integer","description":"O sunucudaki entegrasyon numarası (list_servers'taki [id])"},
          "timeout_seconds":{"type":"integer","minimum":10,"maximum":300,"description":"En çok bekleme (saniye, varsayılan 60)"}}}}
        """,
        """
        {"name":"remote_query","description":"Uzak sunucudaki entegrasyonun scripts klasöründeki KAYITLI bir Python betiğini argümanlarla çalıştırır (ham SQL almaz; ham sorgu için remote_exec kullan). Betik o bilgisayarda, o entegrasyonun bağlantı bilgileriyle (JALNORO_SECRETS) çalışır. Çıktı (sırlar maskeli, en çok 200 KB) ve sıfırdan farklıysa çıkış kodu döner. Betik adları için önce remote_profile. Betik ODBC sürücü / şifreleme / el sıkışma hatası verirse sorguyu remote_exec ile hazır saf Python sürücüleri (pytds, firebirdsql, pymysql, pg8000) üzerinden çalıştır.","inputSchema":{"type":"object","required":["server","integration_id","script"],"properties":{
          "server":{"type":"string","description":"Sunucu id'si (list_servers)"},
          "integration_id":{"type":"integer","description":"Entegrasyon numarası"},
          "script":{"type":"string","description":"scripts klasöründeki betik dosyasının adı (ör. 'stok.py')"},
          "args":{"type":"array","items":{"type":"string"},"description":"Betiğe verilecek komut satırı argümanları (metin, en çok 50)"},
          "timeout_seconds":{"type":"integer","minimum":10,"maximum":300,"description":"En çok bekleme (saniye, varsayılan 60)"}}}}
        """,
        """
        {"name":"remote_exec","description":"Uzak sunucuda Python veya PowerShell kodu çalıştırır (o bilgisayarda, kısıtlı güvenli kipte). Veri değiştiren, silen ya da dışarı gönderen kod için request_approval kuralı geçerlidir. integration_id verilirse o entegrasyonun bağlantı bilgileri JALNORO_SECRETS ortam değişkenindeki JSON dosyasındadır (integrations.<id>.values): yalnız kodla oku, değerleri yazdırma; integration_id yoksa JALNORO_SECRETS boştur. Kod kısıtlı bir hesapla çalışır: Windows kimlik doğrulaması (Trusted_Connection / Integrated Security) ÇALIŞMAZ — veritabanına JALNORO_SECRETS'taki SQL kullanıcı adı + şifreyle bağlan. ODBC / OLE DB / SQL Native Client sürücüleri bu kipte şifreli bağlantı kuramaz ve her bilgisayarda kurulu değildir: veritabanı için o sunucunun hazır saf Python sürücülerini kullan (SQL Server: import pytds, Firebird 2.5+: import firebirdsql, MySQL / MariaDB: import pymysql, PostgreSQL: import pg8000.dbapi; pytds önce cafile vermeden). Kayıtlı betik sürücü / şifreleme / el sıkışma hatası verirse aynı sorguyu bu sürücülerle remote_exec'te çalıştır; entegrasyon klasörüne sürücü ya da paket yükleme. Çalışma klasörü o sunucunun uzak iş klasörüdür; 'integrations\\<id>\\…' yolları o entegrasyonun klasörüdür. Çıktı en çok 200 KB (büyük sonucu dosyaya yazıp remote_file_get ile al); sıfırdan farklı çıkış kodu da bildirilir.","inputSchema":{"type":"object","required":["server","language","code"],"properties":{
          "server":{"type":"string","description":"Sunucu id'si (list_servers)"},
          "language":{"type":"string","enum":["python","powershell"]},
          "code":{"type":"string","description":"Çalıştırılacak kodun tamamı (en çok 100 KB)"},
          "integration_id":{"type":"integer","description":"Bağlantı bilgileri gereken entegrasyonun numarası"},
          "timeout_seconds":{"type":"integer","minimum":10,"maximum":300,"description":"En çok bekleme (saniye, varsayılan 60)"}}}}
        """,
        """
        {"name":"remote_file_get","description":"Uzak sunucudan dosya alır (en çok 50 MB) ve bu bilgisayara indirir; yerel yolu döner. path göreli olmalı: 'integrations\\<id>\\…' (entegrasyon klasörü) veya o sunucunun uzak iş klasörüne göre yol (ör. remote_exec'in yazdığı dosya). Bağlantı / kasa dosyaları paylaşılmaz. İndirilen dosya kullanıcıya kendiliğinden gitmez; göndermek istersen outbox klasörüne kopyala.","inputSchema":{"type":"object","required":["server","path"],"properties":{
          "server":{"type":"string","description":"Sunucu id'si (list_servers)"},
          "path":{"type":"string","description":"Uzak sunucudaki göreli yol"},
          "timeout_seconds":{"type":"integer","minimum":10,"maximum":300,"description":"En çok bekleme (saniye, varsayılan 60)"}}}}
        """,
        """
        {"name":"remote_file_put","description":"Bu bilgisayardaki bir dosyayı (local_path, tam yol, en çok 50 MB) uzak sunucuya yükler. path hedefteki göreli yoldur: uzak iş klasörü altında (ör. 'veri\\liste.xlsx') veya 'integrations\\<id>\\…' (entegrasyon klasörüne betik, program, PROFILE.md yazılamaz). Var olan dosyanın üzerine yazmak veri değiştirmektir: request_approval kuralı geçerlidir.","inputSchema":{"type":"object","required":["server","local_path","path"],"properties":{
          "server":{"type":"string","description":"Sunucu id'si (list_servers)"},
          "local_path":{"type":"string","description":"Bu bilgisayardaki dosyanın tam yolu"},
          "path":{"type":"string","description":"Uzak sunucudaki göreli hedef yol"},
          "timeout_seconds":{"type":"integer","minimum":10,"maximum":300,"description":"En çok bekleme (saniye, varsayılan 60)"}}}}
        """) + "]")!.AsArray();

    /// <summary>
    /// Request loop: it runs until stdin reaches end of file, then returns 0. Requests are handled
    /// one at a time, so a long tool call such as an approval wait blocks every later line.
    /// </summary>
    public static int Main()
    {
        // Both directions use UTF-8 without a byte-order mark, so no preamble bytes precede the
        // first JSON line. AutoFlush pushes each response line to the host immediately instead of
        // leaving it in the writer's buffer.
        Console.InputEncoding = new UTF8Encoding(false);
        var outStream = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        // Read once at startup; every tools/call in this process filters by the same owner value,
        // which may be null.
        var owner = Environment.GetEnvironmentVariable(OwnerEnv);

        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            // Blank lines are skipped. Lines that are not valid JSON are dropped without any
            // response, because no id can be recovered from them.
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonNode? req;
            try { req = JsonNode.Parse(line); } catch { continue; }
            // Cloned because a JsonNode can belong to only one parent. Attaching the node still
            // owned by req to resp would throw.
            var id = req?["id"]?.DeepClone();
            var method = Json.Str(req, "method");
            // Requests without an id are JSON-RPC notifications, for example the client's
            // initialized notice; they get no reply, even for unknown methods.
            if (id is null) continue; // bildirim, yanıt gerektirmez
            JsonObject resp;
            try
            {
                // initialize echoes the client's protocolVersion when one is given and falls back
                // to a fixed default otherwise. tools/call substitutes an empty object for missing
                // arguments, so tools see absent keys rather than a null object.
                var result = method switch
                {
                    "initialize" => new JsonObject
                    {
                        ["protocolVersion"] = Json.Str(req?["params"], "protocolVersion") ?? "2025-06-18",
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = ServerName, ["version"] = "1.0.0" },
                    },
                    "ping" => new JsonObject(),
                    "tools/list" => new JsonObject { ["tools"] = VisibleTools() },
                    "tools/call" => Call(Json.Str(req?["params"], "name"),
                        req?["params"]?["arguments"] as JsonObject ?? new JsonObject(), owner),
                    _ => throw new MissingMethodException(method),
                };
                resp = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
            }
            catch (MissingMethodException)
            {
                // Only unknown methods become JSON-RPC errors (-32601). Tool failures come back
                // from Call as normal results with isError set.
                resp = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" } };
            }
            outStream.WriteLine(resp.ToJsonString());
        }
        return 0;
    }

    /// <summary>
    /// Wraps text in the MCP tool-result shape: one text content item plus the isError flag the
    /// model sees.
    /// </summary>
    static JsonObject Text(string text, bool error = false) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = error,
    };

    /// <summary>
    /// Reads settings fresh on each call, so a policy change applies without restarting. A load
    /// failure or a missing policy counts as disabled.
    /// </summary>
    static bool DataToolsEnabled()
    {
        try { return SettingsStore.Load().Policy?.DataTools ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// Hides table_profile and table_query from tools/list when data tools are off. Call repeats
    /// the check, so a model that calls them by name is still refused. Nodes are deep-cloned
    /// because each one still belongs to the freshly parsed array.
    /// </summary>
    static JsonArray VisibleTools()
    {
        var all = Tools();
        if (DataToolsEnabled()) return all;
        var gated = new JsonArray();
        foreach (var node in all.ToList())
        {
            var name = Json.Str(node, "name");
            if (name is "table_profile" or "table_query") continue;
            gated.Add(node!.DeepClone());
        }
        return gated;
    }

    /// <summary>
    /// Reads the whole file into base64 and always labels it image/jpeg, whatever the file actually
    /// contains.
    /// </summary>
    static JsonObject Image(string path) => new()
    {
        ["type"] = "image",
        ["data"] = Convert.ToBase64String(File.ReadAllBytes(path)),
        ["mimeType"] = "image/jpeg",
    };

    /// <summary>
    /// The analyzer's async methods are awaited synchronously because the stdio loop is
    /// single-threaded. There is no cancellation, so a slow video blocks the server until the
    /// analyzer finishes.
    /// </summary>
    static JsonObject Video(string name, JsonObject a)
    {
        var ct = CancellationToken.None;
        var path = VideoAnalyzer.ResolvePath(Json.Str(a, "path"));
        var content = new JsonArray();
        switch (name)
        {
            case "video_overview":
            {
                // Defaults: 12 frames, and a transcript unless the key is present. A present key
                // uses its boolean value, so {"transcript": false} skips speech while an absent
                // key keeps it.
                var overview = VideoAnalyzer.OverviewAsync(path, (int)(Json.Num(a, "max_frames") ?? 12),
                    a["transcript"] is null || Json.Bool(a, "transcript"), Json.Str(a, "language"), ct).GetAwaiter().GetResult();
                var sb = new StringBuilder();
                sb.AppendLine($"Video: {Path.GetFileName(path)} · {VideoAnalyzer.Describe(overview.Info)}");
                sb.AppendLine($"{overview.Times.Count} kare, {overview.Sheets.Count} kontak sayfasında (soldan sağa, yukarıdan aşağı; her karenin sol üstünde zamanı yazar). " +
                    "Kareler sahne değişimlerinden seçildi; aradaki sabit bölümler atlandı. Ayrıntı için video_frames ile ilgili aralığa bak.");
                for (var i = 0; i < overview.Sheets.Count; i++)
                    sb.AppendLine($"Sayfa {i + 1}: " + string.Join(", ", overview.Sheets[i].Times.Select(VideoAnalyzer.Clock)));
                if (overview.Transcript is not null)
                {
                    // Long transcripts are cut at 12000 characters with a pointer to
                    // video_transcript. For example, a 15000-character transcript returns its
                    // first 12000 characters plus the hint line.
                    var transcript = overview.Transcript.Length > 12000
                        ? overview.Transcript[..12000] + "\n… (devamı için video_transcript kullan)"
                        : overview.Transcript;
                    sb.AppendLine().AppendLine("Konuşma dökümü (otomatik; müzik/şarkı sözü veya gürültü yanlış yazılmış olabilir):").AppendLine(transcript);
                }
                else if (overview.TranscriptNote is not null)
                    sb.AppendLine().AppendLine("Konuşma: " + overview.TranscriptNote);
                content.Add(new JsonObject { ["type"] = "text", ["text"] = sb.ToString().TrimEnd() });
                // Images follow the text block in sheet order, matching the "Sayfa N" lines listed
                // above them.
                foreach (var sheet in overview.Sheets) content.Add(Image(sheet.Path));
                break;
            }
            case "video_frames":
            {
                // With no end, end equals start and count is forced to 1, giving a single frame.
                // With start 30 and end 40 but no count, four frames are requested. count is not
                // clamped here, so the schema's 1–12 range is not enforced by this code.
                var start = Json.Num(a, "start") ?? 0;
                var end = Json.Num(a, "end") ?? start;
                var count = Json.Num(a, "end") is null ? 1 : (int)(Json.Num(a, "count") ?? 4);
                var frames = VideoAnalyzer.FramesAsync(path, start, end, count, ct).GetAwaiter().GetResult();
                content.Add(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = $"{frames.Count} kare: " + string.Join(", ", frames.Select(f => VideoAnalyzer.Clock(f.Item1))) + " (sırayla)",
                });
                foreach (var (_, file) in frames) content.Add(Image(file));
                break;
            }
            // Only video_transcript reaches this branch from Call. start and end pass through as
            // possibly null, and the reply falls back from text to note to a fixed "no speech"
            // message.
            default:
            {
                var (text, note) = VideoAnalyzer.TranscriptAsync(path, null, Json.Str(a, "language"),
                    Json.Num(a, "start"), Json.Num(a, "end"), ct).GetAwaiter().GetResult();
                content.Add(new JsonObject { ["type"] = "text", ["text"] = text ?? note ?? "Konuşma bulunamadı." });
                break;
            }
        }
        return new JsonObject { ["content"] = content, ["isError"] = false };
    }

    /// <summary>
    /// An optional file is resolved and confined to the outbox, then registered as content before
    /// the relay notification is sent. If sending fails, the content is removed; on success, the
    /// returned recipient ids are stored on it.
    /// </summary>
    static JsonObject SendNotification(RelayClient c, JsonObject a, string? owner, CancellationToken ct)
    {
        ContentMeta? content = null;
        var file = Json.Str(a, "file");
        if (!string.IsNullOrWhiteSpace(file))
        {
            var conversation = Environment.GetEnvironmentVariable(ConversationEnv);
            var outbox = Environment.GetEnvironmentVariable(OutboxEnv);
            if (string.IsNullOrWhiteSpace(outbox)) outbox = AppPaths.OutboxRoot;
            // With a conversation id, the allowed root is that conversation's subfolder of the
            // outbox; without one, it is the outbox itself.
            var root = string.IsNullOrWhiteSpace(conversation) ? outbox : Path.Combine(outbox, conversation);
            // Relative paths have slashes normalised and leading separators stripped. A path
            // starting with "outbox\" resolves against the outbox, any other against root. Example
            // with conversation c1: "r.html" and "outbox/c1/r.html" both become outbox\c1\r.html,
            // but "outbox/x.html" becomes outbox\x.html and then fails the root check.
            if (!Path.IsPathRooted(file))
            {
                var relative = file.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                var prefix = "outbox" + Path.DirectorySeparatorChar;
                file = relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(outbox, relative[prefix.Length..])
                    : Path.Combine(root, relative);
            }
            // GetFullPath collapses "..", so the prefix test checks the real target. The appended
            // separator stops a sibling such as outbox\c10 from matching root outbox\c1. The file
            // must also exist.
            var full = Path.GetFullPath(file);
            var rootPrefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                return Text("Dosya outbox klasöründe bulunamadı: " + file + ". Önce dosyayı outbox klasörüne yaz.", true);
            // The group is the conversation id or, without one, the first segment below the
            // outbox. Example: outbox\abc\r.html gives "abc"; a file directly in the outbox gives
            // its own file name.
            var group = string.IsNullOrWhiteSpace(conversation)
                ? full[rootPrefix.Length..].Split(Path.DirectorySeparatorChar)[0]
                : conversation;
            // Only InvalidOperationException from content creation becomes an error result here;
            // other exceptions propagate to Call's general catch.
            try { content = ContentStore.Create(full, Json.Str(a, "file_title"), group); }
            catch (InvalidOperationException ex) { return Text(ex.Message, true); }
        }
        JsonNode result;
        try
        {
            // "to" is forwarded unvalidated as a deep clone, leaving its interpretation to the
            // relay. title and body default to empty strings, and content_uid stays null without a
            // file.
            var req = new JsonObject
            {
                ["to"] = a["to"]?.DeepClone(),
                ["title"] = Json.Str(a, "title") ?? "",
                ["body"] = Json.Str(a, "body") ?? "",
                ["owner"] = owner,
                ["content_uid"] = content?.Uid,
            };
            result = c.NotifyAsync(req, ct).GetAwaiter().GetResult();
        }
        catch
        {
            // Deletes the just-created content so no unreferenced item remains, then rethrows so
            // Call reports the failure.
            if (content is not null) ContentStore.Delete(content.Uid);
            throw;
        }
        // Keeps only positive integer ids. Non-numeric entries map to 0 and are dropped, and a
        // missing array yields an empty list.
        var recipients = (result["customer_ids"] as JsonArray ?? new JsonArray())
            .Select(x => x is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0L)
            .Where(x => x > 0)
            .ToList();
        if (content is not null) ContentStore.SetRecipients(content.Uid, recipients);
        var sent = (int)(Json.Num(result, "sent_to") ?? 0);
        var muted = (int)(Json.Num(result, "muted") ?? 0);
        // The count comes from the recipient list, not from sent_to. Example: customer_ids [5,7],
        // sent_to 0 and muted 2 report two people with two muted, and no warning, because muted is
        // non-zero.
        var message = $"Bildirim gönderildi: {recipients.Count} kişi" +
                      (muted > 0 ? $" ({muted} kişi jalnoRo bildirimlerini kapatmış)" : "") + ".";
        if (sent == 0 && muted == 0) message += " Not: alıcıların bildirim kutusuna yazılamadı.";
        if (content is not null) message += " İçerik bu bilgisayarda saklandı; alıcılar bildirime dokununca açar (bilgisayar açıkken).";
        return Text(message);
    }

    /// <summary>
    /// Local tools are dispatched first and never open a RelayClient, so they work without a
    /// signed-in relay account. Everything else needs the account.
    /// </summary>
    static JsonObject Call(string? name, JsonObject a, string? owner)
    {
        if (name is "table_profile" or "table_query")
        {
            // The policy is rechecked at call time because the tool list a client cached may be
            // older than the current setting.
            if (!DataToolsEnabled()) return Text("Gelişmiş veri analizi bu abonelikte kapalı.", true);
            try
            {
                var path = TableTools.ResolvePath(Json.Str(a, "path"));
                return Text(name == "table_profile"
                    ? TableTools.Profile(path, Json.Str(a, "sheet"))
                    : TableTools.Query(path, Json.Str(a, "sql") ?? "", (int)(Json.Num(a, "max_rows") ?? 200)));
            }
            catch (Exception ex) { return Text("Tablo işlenemedi: " + Brand.Scrub(ex.Message), true); }
        }
        if (name is "video_overview" or "video_frames" or "video_transcript")
        {
            try { return Video(name, a); }
            catch (Exception ex) { return Text("Video işlenemedi: " + Brand.Scrub(ex.Message), true); }
        }
        if (name is "list_watch_cards" or "save_watch_card" or "delete_watch_card")
        {
            // Argument and invalid-operation messages from the card code are returned as they are.
            // Any other exception is prefixed and passed through Brand.Scrub.
            try { return Cards(name, a, owner); }
            catch (ArgumentException ex) { return Text(ex.Message, true); }
            catch (InvalidOperationException ex) { return Text(ex.Message, true); }
            catch (Exception ex) { return Text("Kart işlemi yapılamadı: " + Brand.Scrub(ex.Message), true); }
        }
        try
        {
            // A null client (not signed in) becomes an InvalidOperationException, which the catch
            // at the end turns into an error result. The client is disposed only after the chosen
            // branch returns, including long polls.
            using var c = RelayClient.ForAccount(SettingsStore.Load())
                ?? throw new InvalidOperationException("jalnoRo hesabıyla giriş yapılmamış.");
            var ct = CancellationToken.None;
            switch (name)
            {
                case "list_scheduled_tasks":
                {
                    var tasks = c.SchedulesAsync(owner, ct).GetAwaiter().GetResult();
                    // An empty list is a normal result, not an error.
                    if (tasks.Count == 0) return Text("Zamanlanmış görev yok.");
                    var sb = new StringBuilder();
                    foreach (var s in tasks)
                    {
                        var status = Json.Str(s, "last_status");
                        // Each task prints as "#id · title · when", followed by either the next
                        // run time or the paused marker, then the last status when the relay
                        // returned one.
                        sb.AppendLine($"#{Json.Num(s, "id")} · {Json.Str(s, "title")} · {Json.Str(s, "when")} · " +
                                      (Json.Bool(s, "enabled") ? "sonraki: " + Local(Json.Str(s, "next_run_at")) : "duraklatıldı") +
                                      (status is not null ? " · son durum: " + status : ""));
                    }
                    return Text(sb.ToString().TrimEnd());
                }
                case "create_scheduled_task":
                case "update_scheduled_task":
                {
                    // Only fields the model supplied are copied, and the id only for updates. The
                    // schedule object is sent only when type is present, and its sub-fields are
                    // copied even when null. This is why the schema says to give type and times
                    // together.
                    var body = new JsonObject { ["owner"] = owner };
                    if (name == "update_scheduled_task") body["id"] = a["id"]?.DeepClone();
                    foreach (var key in new[] { "title", "prompt", "enabled" })
                        if (a[key] is not null) body[key] = a[key]!.DeepClone();
                    if (a["type"] is not null)
                        body["schedule"] = new JsonObject
                        {
                            ["type"] = a["type"]?.DeepClone(),
                            ["times"] = a["times"]?.DeepClone(),
                            ["weekdays"] = a["weekdays"]?.DeepClone(),
                            ["month_days"] = a["month_days"]?.DeepClone(),
                            ["date"] = a["date"]?.DeepClone(),
                        };
                    // An update carrying only enabled uses the dedicated toggle call. Example:
                    // {id:3, enabled:false} toggles, while {id:3, enabled:false, title:"x"} goes
                    // through the full save. A missing id is sent as 0.
                    var toggleOnly = name == "update_scheduled_task" && a["enabled"] is not null
                        && a["title"] is null && a["prompt"] is null && a["type"] is null;
                    var saved = toggleOnly
                        ? c.ToggleScheduleAsync((long)(Json.Num(a, "id") ?? 0), Json.Bool(a, "enabled"), owner, ct).GetAwaiter().GetResult()
                        : c.SaveScheduleAsync(body, ct).GetAwaiter().GetResult();
                    return Text($"Kaydedildi: #{Json.Num(saved, "id")} · {Json.Str(saved, "title")} · {Json.Str(saved, "when")} · " +
                                (Json.Bool(saved, "enabled") ? "sonraki çalışma " + Local(Json.Str(saved, "next_run_at")) : "duraklatıldı") +
                                ". Kullanıcı bu görevi jalnoRo'daki \"Zamanlanmış görevler\" sekmesinden görebilir, duraklatabilir veya silebilir.");
                }
                case "list_recipients":
                {
                    var recipients = c.NotifyRecipientsAsync(ct).GetAwaiter().GetResult();
                    var sb = new StringBuilder("Ekip üyeleri:\n");
                    foreach (var m in (recipients["members"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        sb.AppendLine($"- {Json.Str(m, "name")} (member id: {Json.Num(m, "id")}){(Json.Bool(m, "is_owner") ? " · abonelik sahibi" : "")}");
                    var devices = (recipients["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                    sb.AppendLine(devices.Count == 0 ? "Bildirim alabilen mobil cihaz yok (uygulamada oturum açılmamış)." : "Mobil cihazlar:");
                    foreach (var d in devices)
                        sb.AppendLine($"- {Json.Str(d, "label")} (device: {Json.Str(d, "device_uuid")})");
                    return Text(sb.ToString().TrimEnd());
                }
                case "send_notification":
                    return SendNotification(c, a, owner, ct);
                case "request_approval":
                    return RequestApproval(c, a, owner, ct);
                case "save_integration_profile":
                {
                    // The id must be positive and known either among configured integrations or in
                    // the onboarding queue; otherwise nothing is written.
                    var iid = (long)(Json.Num(a, "integration_id") ?? 0);
                    if (iid <= 0 || !(IntegrationStore.Configured(SettingsStore.Load()).Any(x => x.Id == iid)
                        || new OnboardQueue(AppPaths.OnboardQueueFile).Items.Any(x => x.Id == iid)))
                        return Text("Entegrasyon bulunamadı.", true);
                    var markdown = Json.Str(a, "markdown") ?? "";
                    if (string.IsNullOrWhiteSpace(markdown)) return Text("Profil boş olamaz.", true);
                    // When stored secrets exist for this integration, their values are scrubbed
                    // from the markdown before saving. The summary goes through SafeSummary even
                    // when secret is null.
                    var secret = IntegrationStore.Secrets(SettingsStore.Load()).FirstOrDefault(x => x.Id == iid);
                    if (secret is not null) markdown = SecretScrubber.ForTurn(new[] { secret }).Scrub(markdown);
                    var summary = SecretScrubber.SafeSummary(Json.Str(a, "summary"), secret);
                    // An ArgumentException from SaveProfile is reported as a length problem.
                    try { IntegrationStore.SaveProfile(iid, markdown); }
                    catch (ArgumentException) { return Text("Profil çok uzun; kısaltıp yeniden kaydedin.", true); }
                    // The profile is written locally before the relay is told "done". If that
                    // report fails, the file stays saved, and the error asks for a retry; saving
                    // again overwrites it.
                    try { c.OnboardReportAsync(iid, "done", null, summary, ct, false).GetAwaiter().GetResult(); }
                    catch (Exception ex)
                    {
                        Log.Warn("Profil bildirimi gönderilemedi: " + ex.Message);
                        return Text("Profil bu bilgisayara kaydedildi ancak bildirim iletilemedi. Biraz sonra yeniden kaydetmeyi deneyin.", true);
                    }
                    return Text("Profil kaydedildi.");
                }
                case "report_integration_problem":
                {
                    var iid = (long)(Json.Num(a, "integration_id") ?? 0);
                    // The id must equal the JALNORO_ANALYSIS value. When that variable is missing or
                    // not a number, this tool always refuses.
                    if (iid <= 0 || !long.TryParse(Environment.GetEnvironmentVariable(AnalysisEnv), out var analysed) || analysed != iid)
                        return Text("Bu araç yalnız yapı analizinde kullanılır; integration_id analiz edilen numara olmalıdır.", true);
                    // reason must exactly match one entry of ConnectionProblem.Reasons, which
                    // Array.IndexOf compares with default, case-sensitive string equality.
                    var reason = Json.Str(a, "reason");
                    if (reason is null || Array.IndexOf(ConnectionProblem.Reasons, reason) < 0)
                        return Text("reason geçersiz; şunlardan biri olmalı: " + string.Join(", ", ConnectionProblem.Reasons) + ".", true);
                    try { ConnectionProblem.Write(iid, reason); }
                    catch (Exception ex)
                    {
                        // Only the exception type name is logged, so no exception message text
                        // enters the log.
                        Log.Warn("Bağlantı sorunu kaydedilemedi: " + ex.GetType().Name);
                        return Text("Kaydedilemedi.", true);
                    }
                    return Text("Kaydedildi. İncelemeyi burada bitir; profil kaydetme.");
                }
                case "request_verification_code":
                    return RequestCode(c, a, ct);
                case "list_servers":
                    return ListServers(c, ct);
                case "remote_file_get":
                case "remote_file_put":
                case "remote_query":
                case "remote_profile":
                case "remote_exec":
                    return RemoteCall(c, name, a, ct);
                case "delete_scheduled_task":
                    // A missing id is sent as 0, and the relay's response decides the outcome.
                    c.DeleteScheduleAsync((long)(Json.Num(a, "id") ?? 0), owner, ct).GetAwaiter().GetResult();
                    return Text("Görev silindi.");
                default:
                    return Text("Bilinmeyen araç: " + name, true);
            }
        }
        catch (Exception ex)
        {
            // Any remaining failure, such as relay errors or no sign-in, ends as a tool result
            // with isError rather than escaping to Main.
            return Text("İşlem yapılamadı: " + Brand.Scrub(ex.Message), true);
        }
    }

    /// <summary>
    /// An unset or empty variable yields null, which the remote tools answer with NoTokenMessage.
    /// </summary>
    static string? OwnerToken()
    {
        var token = Environment.GetEnvironmentVariable(OwnerTokenEnv);
        return token is { Length: > 0 } ? token : null;
    }

    /// <summary>
    /// Label is "company · name". An empty name becomes "Sunucu" and an empty company is omitted.
    /// Example: name "" with company "X" gives "X · Sunucu"; name "Depo" with no company gives
    /// "Depo".
    /// </summary>
    public static string ServerLabel(JsonNode? server)
    {
        var name = Json.OneLine(Json.Str(server, "name"));
        var label = name is { Length: > 0 } ? name : "Sunucu";
        var firm = Json.OneLine(Json.Str(server, "company"));
        return firm.Length == 0 ? label : firm + " · " + label;
    }

    /// <summary>
    /// Strips a leading "remote_" and maps the rest to a short Turkish action phrase, appending the
    /// script or file name in parentheses. Example: remote_file_get with path
    /// integrations\3\out\r.csv on server "S" gives "S — dosya alınıyor (r.csv)". A blank server
    /// name becomes "Uzak sunucu".
    /// </summary>
    public static string XopLabel(string tool, JsonNode? args, string? serverName)
    {
        var action = (tool.StartsWith("remote_", StringComparison.Ordinal) ? tool["remote_".Length..] : tool) switch
        {
            "profile" => "yapı bilgisi okunuyor",
            "query" => "kayıtlı betik çalıştırılıyor" + Nonempty(Json.Str(args, "script")),
            "exec" => "betik çalıştırılıyor",
            "file_get" => "dosya alınıyor" + Nonempty(FileName(args)),
            "file_put" => "dosya gönderiliyor" + Nonempty(FileName(args)),
            _ => "işlem yapılıyor",
        };
        var name = Json.OneLine(serverName);
        return (name is { Length: > 0 } ? name : "Uzak sunucu") + " — " + action;
    }

    static string? FileName(JsonNode? args)
    {
        var path = Json.Str(args, "path");
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Forward slashes become backslashes, and a trailing backslash is removed so a folder path
        // still yields its last segment. Example: "a/b/" gives "b"; an empty result returns null.
        var name = Path.GetFileName(path.Replace('/', '\\').TrimEnd('\\'));
        return name.Length > 0 ? name : null;
    }

    /// <summary>
    /// Returns "" for blank input, otherwise " (x)" with x flattened to one line and clipped to 60
    /// characters.
    /// </summary>
    static string Nonempty(string? x) =>
        string.IsNullOrWhiteSpace(x) ? "" : " (" + Json.Clip(Json.OneLine(x), 60) + ")";

    /// <summary>İlk satır [[xop:&lt;etiket&gt;]] olan uzak-sunucu sonucu; arayüz bunu ayırıp kart çizer.</summary>
    public static string XopMarker(string label)
    {
        // Square brackets become spaces so the label cannot close the marker early. The result is
        // flattened to one line and clipped to 160 characters.
        var safe = new string((label ?? "").Select(ch => ch is '[' or ']' ? ' ' : ch).ToArray());
        return "[[xop:" + Json.Clip(Json.OneLine(safe), 160) + "]]";
    }

    /// <summary>
    /// Accepts the first line only when it starts with "[[xop:" and, after trimming a carriage
    /// return, ends with "]]". Example: "[[xop:A]]\r\nbody" returns "[[xop:A]]"; otherwise null.
    /// </summary>
    public static string? MarkerLine(string? text)
    {
        if (text is null || !text.StartsWith("[[xop:", StringComparison.Ordinal)) return null;
        var nl = text.IndexOf('\n');
        var line = (nl < 0 ? text : text[..nl]).TrimEnd('\r');
        return line.EndsWith("]]", StringComparison.Ordinal) ? line : null;
    }

    /// <summary>
    /// 403, 503 and 401 get fixed guidance whatever message was passed. Other codes pass the
    /// message through, or a generic text when it is blank.
    /// </summary>
    public static string XopError(int status, string message) => status switch
    {
        403 => "Bu sunucuya erişim yok (yetki kaldırılmış olabilir). Kullanıcıya söyle.",
        503 => "Sunucu kapalı; kullanıcıya bilgisayarın açık olmasını söyle.",
        401 => "Oturum bilgisinin süresi dolmuş; kullanıcıdan yeni bir mesajla tekrar denemesini iste.",
        _ when string.IsNullOrWhiteSpace(message) => "Uzak işlem yapılamadı.",
        _ => message,
    };

    /// <summary>
    /// A non-JSON relay reply is replaced by a retry hint; otherwise the relay's detail text is
    /// shown.
    /// </summary>
    static string RelayMessage(RelayException ex) =>
        ex.NotJson ? "Sunucudan beklenmeyen bir yanıt geldi. Biraz sonra tekrar dene." : ex.Detail;

    /// <summary>
    /// Servers without an id are skipped, and existing ids are overwritten with the fresh label.
    /// </summary>
    static void RememberServers(JsonArray list)
    {
        lock (ServerLabels)
            foreach (var server in list.OfType<JsonObject>())
            {
                var id = Json.Str(server, "id");
                if (id is { Length: > 0 }) ServerLabels[id] = ServerLabel(server);
            }
    }

    /// <summary>
    /// Checks the cache first and fetches the server list only on a miss, with fetch errors
    /// ignored. The lock is not held during the network call. Returns null if the id is still
    /// unknown afterwards.
    /// </summary>
    static string? ServerLabelFor(RelayClient c, string token, string server, CancellationToken ct)
    {
        lock (ServerLabels) if (ServerLabels.TryGetValue(server, out var known)) return known;
        try { RememberServers(c.XopServersAsync(token, ct).GetAwaiter().GetResult()); } catch { }
        lock (ServerLabels) return ServerLabels.TryGetValue(server, out var label) ? label : null;
    }

    /// <summary>
    /// Requires the owner token. Relay errors map through XopError, and a successful list also
    /// refreshes the label cache used elsewhere.
    /// </summary>
    static JsonObject ListServers(RelayClient c, CancellationToken ct)
    {
        var token = OwnerToken();
        if (token is null) return Text(NoTokenMessage, true);
        JsonArray servers;
        try { servers = c.XopServersAsync(token, ct).GetAwaiter().GetResult(); }
        catch (RelayException ex) { return Text(XopError(ex.StatusCode, RelayMessage(ex)), true); }
        RememberServers(servers);
        var sb = new StringBuilder();
        var remote = 0;
        // Entries without an id are skipped and not counted. remote counts only entries not
        // flagged self, so a list holding just this computer still reports that no other server is
        // reachable.
        foreach (var s in servers.OfType<JsonObject>())
        {
            var sid = Json.Str(s, "id");
            if (string.IsNullOrEmpty(sid)) continue;
            var self = Json.Bool(s, "self");
            if (!self) remote++;
            sb.AppendLine($"- {ServerLabel(s)} (server: {sid})" + (Json.Bool(s, "own") ? " · kendi firman" : " · bağlı firma")
                + (self ? " · BU BİLGİSAYAR (uzak araç değil yerel araçları kullan)"
                    : Json.Bool(s, "online") ? " · açık" : " · KAPALI"));
            foreach (var e in (s["integrations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var sum = Json.OneLine(Json.Str(e, "summary"));
                // The integration id is printed from the raw node text. The summary is flattened
                // and clipped to 300 characters.
                sb.AppendLine($"    [{e["id"]}] {Json.OneLine(Json.Str(e, "label"))} ({Json.Str(e, "kind")})"
                    + (sum is { Length: > 0 } ? ": " + Json.Clip(sum, 300) : ""));
            }
        }
        // With no remote server, a lead sentence is returned, followed by whatever lines were
        // built, such as this computer's own entry.
        return remote == 0
            ? Text("Bu sohbetin sahibinin erişebildiği başka bir sunucu yok." + (sb.Length > 0 ? "\n" + sb.ToString().TrimEnd() : ""))
            : Text(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Formats with the offset carried in the parsed value, not converted to the machine's zone,
    /// using Turkish month and weekday names. Null or unparseable input gives "—".
    /// </summary>
    static string Local(string? iso) =>
        DateTimeOffset.TryParse(iso, out var at)
            ? at.ToString("d MMMM yyyy dddd HH:mm", new CultureInfo("tr-TR"))
            : "—";

    /// <summary>
    /// Owner falls back to the team's default owner, and without either it fails with an error. all
    /// is true when the caller is the default owner, and that flag goes into every CanSee check.
    /// </summary>
    static JsonObject Cards(string name, JsonObject a, string? owner)
    {
        string Show(CardDef d)
        {
            var st = CardStore.State(d.Uid);
            var value = st?["value"] is JsonObject vo ? vo.ToJsonString() : "henüz değer yok";
            var err = st is not null && Json.Str(st, "status") == "error" ? " · HATA: " + Json.Str(st, "error") : "";
            // Minutes come from RefreshSec/60 with a floor of 1. Example: 900 gives 15, and 30
            // gives 1 rather than 0.
            return $"#{d.Uid} · {d.Title} · {d.Template} · {Math.Max(1, d.RefreshSec / 60)} dk'da bir" +
                   (d.Enabled ? "" : " · duraklatıldı") +
                   (d.Alert is not null ? " · uyarı: " + d.Alert.ToJsonString() : "") +
                   $" · son değer: {value}{err}";
        }

        var team = TeamStore.Load().access;
        if (string.IsNullOrWhiteSpace(owner)) owner = team?.DefaultOwner;
        if (string.IsNullOrWhiteSpace(owner)) return Text("Kartın sahibi belirlenemedi (hesap bilgisi henüz eşitlenmedi). Biraz sonra yeniden deneyin.", true);
        var all = owner == team?.DefaultOwner;
        _ = new CultureInfo("tr-TR");

        switch (name)
        {
            case "list_watch_cards":
            {
                var cards = CardStore.List().Where(d => CardStore.CanSee(d, owner, all)).ToList();
                return Text(cards.Count == 0 ? "Henüz kart yok." : string.Join("\n", cards.Select(Show)));
            }
            case "delete_watch_card":
            {
                // A leading '#' is stripped, so ids copied from the "#uid" format that Show prints
                // still match.
                var card = CardStore.Get((Json.Str(a, "id") ?? "").TrimStart('#'));
                if (card is null || !CardStore.CanSee(card, owner, all))
                    return Text("Kart bulunamadı.", true);
                CardStore.Delete(card.Uid);
                return Text($"Kart silindi: {card.Title}. Saatte ve telefonda bir sonraki yenilemede kaybolur.");
            }
            default: {
                // For an update, the card must exist and be visible to this owner before anything
                // is saved.
                CardDef? existing = null;
                if (!string.IsNullOrWhiteSpace(Json.Str(a, "id")))
                {
                    existing = CardStore.Get(Json.Str(a, "id")!.TrimStart('#'));
                    if (existing is null || !CardStore.CanSee(existing, owner, all))
                        return Text("Kart bulunamadı. Önce list_watch_cards ile id'yi al.", true);
                }
                // Builds the card to save from the arguments, with any existing card as the base
                // and the owner applied.
                var card = CardDef.Clean(a, existing, owner);
                var script = Json.AsStr(a["script"]);
                // A blank script is treated as no script given.
                if (string.IsNullOrWhiteSpace(script)) script = null;
                Dictionary<string, string>? secrets = null;
                // String secret values are kept as they are, other JSON values are stored as their
                // JSON text, and null becomes "".
                if (a["secrets"] is JsonObject so)
                {
                    secrets = new Dictionary<string, string>();
                    foreach (var (k, v) in so)
                        secrets[k] = Json.AsStr(v) ?? v?.ToJsonString() ?? "";
                }
            // Prior values permit rollback if the test run fails.
            string? oldScript = null;
            if (existing is not null && script is not null)
                try { oldScript = File.ReadAllText(CardStore.ScriptPath(existing.Uid)); } catch { }
            // Snapshot is taken only for existing cards. oldScript stays null when no new script
            // was given, or when the old file could not be read.
            Dictionary<string, byte[]>? oldSecrets = existing is not null ? CardStore.Snapshot(existing.Uid) : null;
            // The card is saved before the trial run because the run goes through the service and
            // uses the stored card.
            CardStore.Save(card, script, secrets);
                var run = CardRequests.RunViaServiceAsync(card.Uid, CancellationToken.None).GetAwaiter().GetResult();
            if (run.Error is not null)
            {
                // On a failed trial run, a new card is deleted entirely. An existing card is
                // re-saved from its previous definition and old script, and its secrets are
                // restored from the snapshot.
                if (existing is null) CardStore.Delete(card.Uid);
                else { CardStore.Save(existing, oldScript, null); CardStore.Restore(existing.Uid, oldSecrets); }
                return Text((existing is null ? "Kart kaydedilmedi" : "Değişiklik uygulanmadı (kart eski hâliyle çalışıyor)")
                    + ": betik denemesi başarısız.\n" + run.Error +
                    "\nBetik çıktısının SON satırı tek satır JSON nesnesi olmalı. Şablona göre alanlar: " +
                    "number → {\"value\": sayı} · trend → {\"value\": sayı, \"delta\": sayı (önceki döneme göre % değişim)} · " +
                    "ring → {\"value\": sayı} (hedef format.target) · list → {\"items\": [{\"label\": \"…\", \"value\": \"…\"}]} (en çok 6) · " +
                    "status → {\"status\": \"ok|warn|bad\", \"text\": \"…\"} · spark → {\"series\": [sayılar], \"value\": sayı} (en çok 60 nokta) · " +
                    "text → {\"text\": \"…\"} (en çok 120 karakter). İsteğe bağlı her şablonda: \"note\" (kısa alt yazı), \"status\". " +
                    "Sayılar JSON sayısı olmalı (tırnaksız, ondalık ayırıcı nokta, NaN / Infinity yok).", true);
            }
            // A null Error is taken to mean run.Value is set, and the first value is echoed for
            // the model to relay.
            return Text($"Kart {(existing is null ? "oluşturuldu" : "güncellendi")}: #{card.Uid} · {card.Title} · {card.Template} · {Math.Max(1, card.RefreshSec / 60)} dk'da bir yenilenir. " +
                       $"İlk değer: {run.Value!.ToJsonString()}. Kullanıcıya değeri söyle; kart saatte ve telefonda \"jalnoRo → Saat ve kartlar\" altında görünür, " +
                       "kullanıcı oradan elle de güncelleyebilir.");
            }
        }
    }

    /// <summary>Masaüstü sohbetinde tıklanabilir onay düğmesi gösterilmez; chat kipi onayı modele sorup durdurur.</summary>
    static JsonObject RequestApproval(RelayClient c, JsonNode? a, string? owner, CancellationToken ct)
    {
        // title is required. In chat approval mode, the reply returns as an error without
        // contacting the relay, so the model stops and asks in the chat.
        var title = (Json.Str(a, "title") ?? "").Trim();
        if (title.Length == 0)
            return Text("title gerekli: kullanıcıya sorulacak tek cümlelik evet / hayır sorusu.", true);
        if (Environment.GetEnvironmentVariable(ApprovalEnv) == "chat")
            return Text(ChatApprovalReply, true);
        // Clamped to 1–30 minutes with a default of 10. Example: 45 becomes 30, and 0 becomes 1.
        var timeout = Math.Clamp((int)(Json.Num(a, "timeout_minutes") ?? 10), 1, 30);
        var req = new JsonObject
        {
            ["owner"] = owner,
            ["conversation_id"] = Environment.GetEnvironmentVariable(ConversationEnv),
            ["title"] = title,
            ["detail"] = Json.Str(a, "detail") ?? "",
            ["timeout_minutes"] = timeout,
        };
        // A missing or non-positive id means the request was not opened, so no polling starts.
        var id = (long)(Json.Num(c.ApprovalRequestAsync(req, ct).GetAwaiter().GetResult(), "id") ?? 0);
        if (id <= 0) return Text("Onay isteği açılamadı.", true);
        // Polling runs 15 seconds past the requested window, so an answer or expiry near the end
        // can still be read.
        var deadline = DateTime.UtcNow.AddMinutes(timeout).AddSeconds(15);
        var errors = 0;
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                string state;
                try
                {
                    state = c.ApprovalWaitAsync(id, ct).GetAwaiter().GetResult();
                    errors = 0;
                }
                catch (OperationCanceledException) { throw; }
                catch when (++errors < 6) { Thread.Sleep(3000); continue; }
                // Any state other than the three final ones, such as pending, loops and polls
                // again.
                switch (state)
                {
                    case "approved":
                        return Text("approved — Kullanıcı ONAYLADI. İşlemi şimdi, tam olarak onay metninde yazdığın kapsamda yap.");
                    case "rejected":
                        return Text("rejected — Kullanıcı REDDETTİ. İşlemi yapma; kullanıcıya iptal ettiğini söyle.");
                    case "expired":
                        return Text("expired — Süre içinde yanıt gelmedi. İşlemi YAPMA; kullanıcıya onay beklendiğini ve yanıt gelmediği için yapılmadığını söyle.");
                }
            }
            // The deadline passed without a final state; this is returned as a normal result, not
            // an error.
            return Text("expired — Süre içinde yanıt gelmedi. İşlemi YAPMA.");
        }
        catch
        {
            // On any escaping exception, a best-effort cancel closes the open request with a fresh
            // token; its own failure is ignored and the original exception is rethrown to Call.
            try { c.ApprovalCancelAsync(id, CancellationToken.None).GetAwaiter().GetResult(); } catch { }
            throw;
        }
    }

    /// <summary>Bir giriş adımı doğrulama kodu istediğinde kullanıcıdan kodu bekler; kod gelince hem sonuçta döner
    /// hem de betikler için scripts\code.txt'ye yazılır.</summary>
    static JsonObject RequestCode(RelayClient c, JsonNode? a, CancellationToken ct)
    {
        // Rejected when the id is non-positive, or when neither the configured integrations nor
        // the onboarding queue has this id with kind "db" or "site".
        var id = (long)(Json.Num(a, "integration_id") ?? 0);
        if (id <= 0 || IntegrationStore.Configured(SettingsStore.Load())
            .All(x => x.Id != id || (x.Kind != "db" && x.Kind != "site"))
            && new OnboardQueue(AppPaths.OnboardQueueFile).Items.All(x => x.Id != id || (x.Kind != "db" && x.Kind != "site")))
            return Text("Entegrasyon bulunamadı (yalnız bağlı veritabanı / site).", true);
        VerificationCode.Sweep();
        // Any code stored for this integration is cleared before the new request, so an earlier
        // code is not returned for this one.
        VerificationCode.Clear(id);
        // Timeout is clamped to 1–15 minutes with a default of 10. The hint is trimmed and clipped
        // to 150 characters before it goes to the relay.
        var timeout = Math.Clamp((int)(Json.Num(a, "timeout_minutes") ?? 10), 1, 15);
        c.OnboardCodeRequestAsync(id, Json.Clip((Json.Str(a, "hint") ?? "").Trim(), 150), timeout, ct).GetAwaiter().GetResult();
        var deadline = DateTime.UtcNow.AddMinutes(timeout).AddSeconds(15);
        var errors = 0;
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                (string state, string? code) r;
                try
                {
                    // Retries work as in RequestApproval: a 3-second sleep, up to five consecutive
                    // failures tolerated, and cancellation rethrown immediately.
                    r = c.OnboardCodeWaitAsync(id, ct).GetAwaiter().GetResult();
                    errors = 0;
                }
                catch (OperationCanceledException) { throw; }
                catch when (++errors < 6) { Thread.Sleep(3000); continue; }
                if (r.state == "given" && !string.IsNullOrEmpty(r.code))
                {
                    // Dosyaya yazılamasa bile kod bu yanıtta da dönüyor.
                    var file = VerificationCode.Write(id, r.code);
                    return Text("Kod: " + r.code + (file is not null ? " — ayrıca şu dosyaya yazıldı: " + file : "") +
                        ". Hemen gir (kısa sürede geçersiz olur); girişten sonra dosya duruyorsa sil. Kodu kullanıcıya, profile ya da başka bir dosyaya yazma.");
                }
                // Any state other than "waiting", including "given" with an empty code, ends
                // polling early with the expired reply.
                if (r.state != "waiting") break;
            }
            return Text("expired — Kullanıcı süre içinde kod girmedi. Girişi tamamlanmadı say; aynı turda en çok bir kez daha deneyebilirsin (yeni kod tetikleyerek).");
        }
        catch
        {
            // Best-effort cancel of the pending code request before the exception reaches Call.
            try { c.OnboardCodeCancelAsync(id, CancellationToken.None).GetAwaiter().GetResult(); } catch { }
            throw;
        }
    }
}
