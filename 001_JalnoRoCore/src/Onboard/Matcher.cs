using System.Text.RegularExpressions;

namespace JalnoRo.Core.Onboard;

/// <summary>Tarama bulgusu: hangi imza, neden (kanıt) tuttu.</summary>
public sealed record Finding(string Slug, string Kind, List<string> Evidence);

/// <summary>Tarama gerçeklerini imza kurallarıyla eşleştirir.
/// Eşleşme büyük/küçük harfe duyarsız.</summary>
public static class Matcher
{
    private static readonly string[] MultiPartSuffixes =
    {
        "com.tr", "net.tr", "org.tr", "gov.tr", "edu.tr", "k12.tr", "bel.tr", "gen.tr",
        "web.tr", "biz.tr", "info.tr", "av.tr", "dr.tr", "pol.tr", "tsk.tr", "name.tr",
        "tv.tr", "co.uk", "org.uk", "ac.uk", "com.au", "co.jp", "com.br", "co.za",
        "or.jp", "ne.jp", "go.jp", "ac.jp", "go.kr", "or.kr", "co.kr", "com.cn",
        "co.in", "co.nz", "com.mx",
    };

    private static readonly HashSet<string> SecondLevelLabels = new(StringComparer.Ordinal)
        { "com", "co", "net", "org", "gov", "edu", "ac", "mil" };

    /// <summary>eTLD+1: son iki etiket; ikinci seviye etiketli bölgelerde (com.tr,
    /// co.uk, gov.tr, k12.tr, bel.tr, ...) son üç etiket. IP adresleri olduğu gibi döner.</summary>
    public static string RegistrableDomain(string host)
    {
        var h = NormalizeHost(host);
        // A colon means an IPv6 host and four numeric groups mean an IPv4 address; neither has
        // labels to trim, so both are returned unchanged.
        if (h.Length == 0 || h.Contains(':') || Regex.IsMatch(h, @"^\d+(\.\d+){3}$")) return h;
        var lb = h.Split('.');
        if (lb.Length <= 2) return h;
        var last2 = lb[^2] + "." + lb[^1];
        // Three labels are kept for a listed suffix, or for a two-letter ASCII country code
        // preceded by a generic label, so "a.b.example.com.tr" gives "example.com.tr" and
        // "x.shop.co.de" gives "shop.co.de"; otherwise "a.b.example.org" gives "example.org".
        int drop = MultiPartSuffixes.Contains(last2)
                   || (lb[^1].Length == 2 && lb[^1].All(char.IsAsciiLetter) && SecondLevelLabels.Contains(lb[^2]))
                   ? 3 : 2;
        return string.Join('.', lb[^drop..]);
    }

    /// <summary>Veritabanı sunucusu, istemcisi ve aracı bileşenlerinin ad desenleri;
    /// bunlar bilinmeyen program listesine girmez.</summary>
    private static readonly string[] DbComponentPatterns =
    {
        "*SQL Server*Browser*", "*SQL Server*Setup*", "*SQL Server*CLR*", "*SQL Server*VSS*",
        "*SQL Server*Writer*", "*SQL Server*Management Objects*",
        "*OLE DB*", "*ODBC*", "*Native Client*", "*Management Studio*", "*LocalDB*",
        "*T-SQL*", "*Data-Tier*",
        "MySQL Connector*", "MySQL Workbench*", "MySQL Shell*", "MySQL Router*", "MySQL Installer*",
        "HeidiSQL*", "DBeaver*", "Navicat*", "pgAdmin*", "Azure Data Studio*", "FlameRobin*",
        "IBExpert*", "XAMPP*",
        "Browser for SQL Server*", "Microsoft System CLR Types*",
        "Microsoft VSS Writer*", "Microsoft SQL Server 20*", "MySQL Server*", "MariaDB*",
        "PostgreSQL*", "Firebird*",
    };
    /// <summary>Program adı bir veritabanı bileşeni mi? Bkz. DbComponentPatterns.</summary>
    public static bool IsDbComponent(string programName)
    {
        var n = programName ?? "";
        return DbComponentPatterns.Any(p => Like(p, n));
    }

    /// <summary>İmza ve yok sayma kurallarının kapsamadığı, yasaklı olmayan alan adlarını
    /// kayıt edilebilir alan adına (eTLD+1) göre toplar. En az 5 gün ziyaret edilen ve
    /// oturum izi taşıyanlardan, gün sayısına göre sıralı en fazla 60 tanesini döndürür.</summary>
    public static List<string> CandidateDomains(ScanFacts f,
        IEnumerable<Signature> sigs, IEnumerable<string> ignore, IEnumerable<string> forbidden)
    {
        var relevant = sigs.SelectMany(s => s.Rules).Where(r => r.Type == "domain").Select(r => r.Pattern).ToList();
        var ign = ignore.ToList();
        var forb = forbidden.ToList();
        var byReg = new Dictionary<string, (int Visits, int MaxDays, bool Trace, bool Skip)>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in f.Domains)
        {
            var reg = RegistrableDomain(kv.Key);
            if (reg.Length == 0) continue;
            byReg.TryGetValue(reg, out var acc);
            // A forbidden registrable domain is marked Skip so that no subdomain can make it a
            // candidate, even if other subdomains were counted earlier.
            if (IsForbidden(reg, forb)) { acc.Skip = true; byReg[reg] = acc; continue; }     // zaten yasaklı
            // Only this host is dropped here; its siblings under the same registrable domain can
            // still be counted.
            if (IsForbidden(kv.Key, forb)) continue;                                          // ana makinenin kendisi yasaklı

            bool covered = relevant.Any(r => HostMatches(r, kv.Key)) || ign.Any(r => HostMatches(r, kv.Key));
            // One covered host marks the whole registrable domain Skip, so it is left out even if
            // other subdomains had enough visits.
            if (covered) { acc.Skip = true; byReg[reg] = acc; continue; }                     // imza veya yok sayma listesiyle kapsanıyor
            acc.Visits += kv.Value.Visits;
            // Days are combined by maximum, not summed, because visits to different subdomains can
            // fall on the same days; visits are summed but do not affect the filter or the order.
            acc.MaxDays = Math.Max(acc.MaxDays, kv.Value.Days);
            acc.Trace  = acc.Trace || kv.Value.LoginTrace;
            byReg[reg] = acc;
        }
        // Ties on day count are broken by name so the list of up to 60 stays the same from run to
        // run.
        return byReg.Where(kv => kv.Value is { Skip: false, MaxDays: >= 5, Trace: true })
            .OrderByDescending(kv => kv.Value.MaxDays)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Take(60)
            .Select(kv => kv.Key).ToList();
    }

    /// <summary>Joker '*' (durum duyarsız) ile metin karşılaştırma.</summary>
    public static bool Like(string pattern, string? value)
    {
        try
        {
            // Each literal piece is escaped and each '*' becomes ".*", so "MySQL*" matches only
            // names that start with MySQL; an empty pattern matches only an empty value.
            var re = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
            // Singleline lets '*' also match across line breaks in the value.
            return Regex.IsMatch(value ?? "", re, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }
        catch { return false; }
    }

    /// <summary>Ana makine normalleştirmesi (şema, yol, kullanıcı bilgisi ve bağlantı
    /// noktası atılır; baştaki/sondaki noktalar ve www. öneki çıkarılır).</summary>
    public static string NormalizeHost(string hostOrUrl)
    {
        var h = (hostOrUrl ?? "").Trim().ToLowerInvariant();
        var i = h.IndexOf("://", StringComparison.Ordinal); if (i >= 0) h = h[(i + 3)..];
        var cut = h.IndexOfAny(['/', '?', '#']); if (cut >= 0) h = h[..cut];
        var at = h.LastIndexOf('@'); if (at >= 0) h = h[(at + 1)..];
        var col = h.LastIndexOf(':');
        // A colon after any ']' is taken as a port separator, so "[::1]:8080" keeps "[::1]"; an
        // unbracketed IPv6 address loses its last group here.
        if (col >= 0 && h.IndexOf(']') < col) h = h[..col];   // köşeli parantezli ipv6 adresini bölme
        h = h.Trim('.');
        return h.StartsWith("www.", StringComparison.Ordinal) ? h[4..] : h;
    }

    /// <summary>Süreç adı desenindeki sondaki ".exe"yi atar: "msedge.exe" deseni
    /// ".exe"siz süreç adıyla da eşleşsin.</summary>
    public static string ProcessPattern(string pattern)
    {
        var p = (pattern ?? "").Trim();
        return p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p[..^4] : p;
    }

    public static bool HostMatches(string rule, string host)
    {
        var r = NormalizeHost(rule);
        var h = NormalizeHost(host);
        // The rule is matched at a label boundary, so "example.com" covers "a.example.com" but not
        // "badexample.com"; an empty rule or host never matches.
        return r.Length > 0 && h.Length > 0 && (h == r || h.EndsWith("." + r, StringComparison.Ordinal));
    }

    public static bool IsForbidden(string host, IEnumerable<string> forbidden)
        => forbidden.Any(f => HostMatches(f, host));

    /// <summary>Tarama gerçeklerini imzalarla eşleştirir. Yasaklı alanlara dayalı kurallar
    /// ve yasaklı ana makineler sessizce atlanır; alan kuralı en az 1 gün ziyaret ister.</summary>
    public static List<Finding> Match(ScanFacts f, IEnumerable<Signature> sigs, IEnumerable<string> forbidden)
    {
        var forb = forbidden.ToList();
        var findings = new List<Finding>();
        foreach (var sig in sigs)
        {
            var ev = new List<string>();
            // Repeated evidence strings are kept only once, so several install rules give a single
            // "Bilgisayarda kurulu".
            void add(string e) { if (!ev.Contains(e)) ev.Add(e); }
            foreach (var rule in sig.Rules)
            {
                switch (rule.Type)
                {
                    case "registry" when f.Programs.Any(p => Like(rule.Pattern, p)):
                        add("Bilgisayarda kurulu"); break;
                    case "path" when f.Paths.Any(p => Like(rule.Pattern, p)):
                        add("Bilgisayarda kurulu"); break;
                    case "service" when f.Services.Any(s => Like(rule.Pattern, s)):
                        add("Arka planda çalışıyor"); break;
                    case "process" when f.Processes.Any(p => Like(ProcessPattern(rule.Pattern), p)):
                        add("Açık"); break;
                    // A domain rule that is itself forbidden is ignored completely, and each
                    // matching host that is not forbidden adds one line of evidence with its own
                    // visit count.
                    case "domain" when !IsForbidden(rule.Pattern, forb):
                        foreach (var (host, st) in f.Domains)
                            if (st.Days >= 1 && HostMatches(rule.Pattern, host) && !IsForbidden(host, forb))
                                add($"Son 90 günde {st.Visits} ziyaret");
                        break;
                }
            }
            // A signature with no evidence produces no finding, so an empty rule list never
            // reports.
            if (ev.Count > 0) findings.Add(new Finding(sig.Slug, sig.Kind, ev));
        }
        return findings;
    }

    /// <summary>Hiçbir imzanın tutmadığı, veritabanı bileşeni ya da gürültü olmayan
    /// yüklü programlar (tekil, sıralı, en fazla 150).</summary>
    public static List<string> UnknownPrograms(ScanFacts f, IEnumerable<Signature> sigs, IEnumerable<string> noise)
    {
        var reg = sigs.SelectMany(s => s.Rules).Where(r => r.Type == "registry").Select(r => r.Pattern).ToList();
        var nz = noise.ToList();
        // Only registry rules count as known here; a program matched by a path or process rule can
        // still be listed as unknown.
        var rest = f.Programs.Where(p => !string.IsNullOrWhiteSpace(p)
            && !IsDbComponent(p)
            && !reg.Any(r => Like(r, p)) && !nz.Any(n => Like(n, p)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(150);
        return rest.ToList();
    }
}
