/*
 * Asks a model to sort scanned program names and site domains into business, personal, forbidden
 * or component, and then checks its answer locally. Parse reads the last ```json block, or if
 * there is none, the last complete top-level array. It keeps only "business" entries whose name
 * appears in the input list for their source. It drops forbidden sites and database components,
 * normalises kind and label, and skips repeated labels. Entries keep the order of the model's
 * array.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

public sealed record ClassifiedItem(string Name, string Source, string Kind, string Label);

// Taranan program ve site adları yapay zekâya sınıflatılır; yanıt yerel süzgeçten geçer
// (yalnız girdideki, yasaklı olmayan, veritabanı bileşeni olmayan işletme öğeleri kalır).
public static class Classifier
{
    public static string BuildPrompt(IReadOnlyList<string> programs, IReadOnlyList<string> domains)
    {
        var b = new StringBuilder();
        b.AppendLine("Aşağıda bir işletme bilgisayarında bulunan program adları ve sık girilen site alan adları var.");
        b.AppendLine("Hiçbir araç kullanma; yalnız verilen adlara bakarak karar ver.");
        b.AppendLine("Her öğe için bir karar ver (verdict):");
        b.AppendLine("- business: işletme yönetimi için kullanılan yazılım ya da site (muhasebe, ön muhasebe, ERP, CRM, e-ticaret paneli, pazaryeri, kargo, B2B portalı, veritabanı).");
        b.AppendLine("- personal: kişisel kullanım (sosyal medya, eğlence, haber, oyun, genel araçlar).");
        b.AppendLine("- forbidden: banka, ödeme, kripto ya da bahis ile ilgili her şey.");
        b.AppendLine("- component: bir veritabanı sunucusunun bileşeni, sürücüsü, kurulum ya da yönetim aracı.");
        b.AppendLine("Bir veritabanı sunucusunun bileşenleri, sürücüleri, kurulum ve yönetim araçları (ör. SQL Server Browser / Setup / CLR / OLE DB, MySQL Workbench, HeidiSQL) ayrı öğe değildir: verdict = component.");
        b.AppendLine("Aynı şirketin birden çok giriş / panel adresi tek öğedir; label'a şirketin ya da ürünün adını yaz ('Giriş', 'Panel', 'Hesap' kelimelerini ekleme).");
        b.AppendLine("kind: app (masaüstü program), db (veritabanı kullanan program), site (web sitesi).");
        b.AppendLine("label: kullanıcıya gösterilecek kısa, sade Türkçe ad.");
        b.AppendLine();
        b.AppendLine("Programlar:");
        // Program and domain names are written verbatim, one per line, and Parse later matches the
        // returned names against these same lists.
        foreach (var p in programs) b.AppendLine($"- {p}");
        b.AppendLine();
        b.AppendLine("Siteler:");
        foreach (var d in domains) b.AppendLine($"- {d}");
        b.AppendLine();
        b.AppendLine("Yanıtın yalnız tek bir ```json bloğu olsun; başka metin yazma. Biçim:");
        b.AppendLine("```json");
        b.AppendLine("[{ \"name\": \"girdideki ad\", \"source\": \"program|site\", \"verdict\": \"business|personal|forbidden|component\", \"kind\": \"app|db|site\", \"label\": \"Kısa ad\" }]");
        b.AppendLine("```");
        return b.ToString();
    }

    // Güvenlik ağı: kişisel olanlar elenir; verdict='business' ile listede kalanlar süzgeçten geçer
    public static List<ClassifiedItem> Parse(string? text, IReadOnlyCollection<string> programs,
        IReadOnlyCollection<string> domains, IEnumerable<string> forbidden)
    {
        var result = new List<ClassifiedItem>();
        // Null text is treated as empty. If no array is found, the result is an empty list.
        var array = ExtractArray(text ?? "");
        if (array == null) return result;
        var forbiddenList = forbidden.ToList();
        // Holds folded labels, so the first entry with a given label wins and any later duplicate
        // is skipped.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in array)
        {
            if (entry is not JsonObject o) continue;
            if (!string.Equals((Json.Str(o, "verdict") ?? "").Trim(), "business", StringComparison.OrdinalIgnoreCase)) continue;
            var name = Json.Str(o, "name") ?? "";
            var src = Json.Str(o, "source") ?? "";
            if (src != "program" && src != "site") continue;
            // Girdideki öğeyle aynı tarama sonucunda olmalı
            if (!(src == "site" ? domains : programs).Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            if (src == "site" && Matcher.IsForbidden(name, forbiddenList)) continue;
            if (src == "program" && Matcher.IsDbComponent(name)) continue; // Sunucu / Setup / Manager…
            var kind = Json.Str(o, "kind") ?? "";
            // An unknown kind falls back to "site" or "app" by source, and a site source is always
            // forced to "site". A program keeps a valid kind, even "site".
            if (kind is not ("app" or "db" or "site")) kind = src == "site" ? "site" : "app";
            if (src == "site") kind = "site";
            // The label is put on one line, falls back to the input name when empty, and is cut to
            // 80 characters before the duplicate check.
            var label = Json.OneLine(Json.Str(o, "label"));
            if (label.Length == 0) label = name;
            label = Json.Clip(label, 80);
            if (!keys.Add(TrFold(label))) continue; // Aynı etiket yalnız bir kez
            result.Add(new ClassifiedItem(name, src, kind, label));
        }
        return result;
    }

    /// <summary>
    /// Maps 'İ' to 'i' and 'I' to 'ı' before ToLowerInvariant, which would otherwise turn 'I' into
    /// 'i'. For example, "ISIK" folds to "ısık", so it matches "ışık" only by its own letters.
    /// </summary>
    private static string TrFold(string s)
        => s.Replace('İ', 'i').Replace('I', 'ı').ToLowerInvariant();

    // Son ```json bloğu
    private static JsonArray? ExtractArray(string text)
    {
        // The last fence wins, and marker + 7 skips the "```json" text. If there is no closing
        // fence or the block is empty, the result is null with no fallback to the bare scan.
        var marker = text.LastIndexOf("```json", StringComparison.OrdinalIgnoreCase);
        if (marker >= 0)
        {
            var st = marker + 7;
            var en = text.IndexOf("```", st, StringComparison.Ordinal);
            return en > st ? TryArray(text[st..en]) : null;
        }
        // Bloksuz yedek: düzgün kapanan son dizi
        string? fenced = null;
        var depth = 0;
        var start = -1;
        var inStr = false;
        var esc = false;
        // Strings are tracked only inside an array, so quotes in prose outside it do not toggle
        // state, and backslash escapes are honoured. Each return to depth 0 replaces fenced, so
        // the last complete array wins. For example, "[1] text [2,[3]]" gives "[2,[3]]".
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
            if (depth > 0 && c == '"') { inStr = true; continue; }
            if (c == '[') { if (depth == 0) start = i; depth++; }
            else if (c == ']' && depth > 0 && --depth == 0) fenced = text[start..(i + 1)];
        }
        return fenced != null ? TryArray(fenced) : null;
    }

    private static JsonArray? TryArray(string s)
    {
        // Valid JSON that is not an array also yields null.
        try { return JsonNode.Parse(s.Trim()) as JsonArray; } catch (System.Text.Json.JsonException) { return null; }
    }
}
