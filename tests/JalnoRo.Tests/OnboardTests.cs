/*
 * Exercises the onboarding pieces with literal inputs and no tool server: signature parsing and
 * matching of scan facts, parsing the classifier's reply, analysis prompts and drafts, and the
 * retry decision. It also covers the protected integration list, the secret scrubber and
 * verification-code files. Most checks call static methods and compare their output.
 * IntegrationStore.SaveProfile and VerificationCode write under the shared data folder.
 */
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Onboard;
using Xunit;

namespace JalnoRo.Tests;

public class OnboardTests
{
    /// <summary>
    /// Parse drops the entry without a slug and the bare number, and trims and lower-cases rule
    /// types, so " Registry " becomes "registry".
    /// </summary>
    static readonly List<Signature> Sigs = Signature.Parse(JsonNode.Parse("""
        [{"slug":"logo","name":"Logo","kind":"app","detect":[{"type":" Registry ","pattern":"Logo*"},{"type":"process","pattern":"msedge.exe"},{"type":"","pattern":"x"}]},
         {"slug":"ty","name":"Trendyol","kind":"site","detect":[{"type":"domain","pattern":"trendyol.com"},{"type":"domain","pattern":"mybank.com"}]},
         {"name":"slug yok"}, 5]
        """));

    /// <summary>
    /// mybank.com also appears in the ty signature, yet being forbidden keeps its 9 visits out of
    /// ty's evidence and out of the candidates.
    /// </summary>
    static readonly string[] Forbidden = ["mybank.com"];

    [Fact]
    public void Scan_facts_match_signatures_and_leave_candidates_and_unknown_programs()
    {
        var f = new ScanFacts { Programs = ["Logo Tiger 3", "MySQL Workbench 8", "Notepad++", "Zoom 5", "notepad++"], Processes = ["msedge"] };
        // The first number is the visit count shown as evidence. Only entries whose flag is true
        // yield candidate domains, which keeps out news.site.org despite its 50 visits.
        f.Domains["www.trendyol.com"] = new(40, 12, true);
        f.Domains["mybank.com"] = new(9, 30, true);
        f.Domains["shop.example.com"] = new(3, 6, true);
        f.Domains["blog.example.com"] = new(1, 2, false);
        f.Domains["news.site.org"] = new(50, 20, false);
        f.Domains["a.b.shop.co.uk"] = new(5, 5, true);

        Assert.Equal(["logo", "ty"], Sigs.Select(s => s.Slug));
        Assert.Equal("registry", Sigs[0].Rules[0].Type);
        var found = Matcher.Match(f, Sigs, Forbidden);
        Assert.Equal("logo:Bilgisayarda kurulu/Açık; ty:Son 90 günde 40 ziyaret",
            string.Join("; ", found.Select(x => x.Slug + ":" + string.Join('/', x.Evidence))));
        // Candidates are registrable domains: shop.example.com gives example.com and
        // a.b.shop.co.uk gives shop.co.uk. Known and forbidden domains are left out.
        Assert.Equal(["example.com", "shop.co.uk"], Matcher.CandidateDomains(f, Sigs, [], Forbidden));
        Assert.Equal(["shop.co.uk"], Matcher.CandidateDomains(f, Sigs, ["example.com"], Forbidden));
        // notepad++ is a case-only duplicate, and only the first spelling is kept; Zoom 5 is left
        // out by the Zoom* pattern.
        Assert.Equal(["Notepad++"], Matcher.UnknownPrograms(f, Sigs, ["Zoom*"]));
        // Scheme, user, port and path are stripped, and com.tr counts as a two-part suffix.
        Assert.Equal("example.com.tr", Matcher.RegistrableDomain("https://u@a.b.example.com.tr:8080/x"));
        Assert.Equal("10.0.0.1", Matcher.RegistrableDomain("10.0.0.1"));
        // A host matches only at a dot boundary, so a bare suffix is not enough.
        Assert.False(Matcher.HostMatches("example.com", "badexample.com"));
    }

    [Fact]
    public void Classifier_keeps_only_business_items_from_the_input()
    {
        string[] programs = ["Logo Tiger", "MySQL Workbench 8", "Oyun"];
        string[] domains = ["bank.com", "shop.example.com"];
        Assert.Contains("- shop.example.com", Classifier.BuildPrompt(programs, domains));
        var reply = """
            Örnek: ```json [] ```
            ```json
            [{"name":"Logo Tiger","source":"program","verdict":"business","kind":"db","label":"Logo"},
             {"name":"bank.com","source":"site","verdict":"Business","kind":"site","label":"Banka"},
             {"name":"MySQL Workbench 8","source":"program","verdict":"business","kind":"db","label":"MySQL"},
             {"name":"shop.example.com","source":"site","verdict":"business","kind":"app","label":"Mağaza\npanel"},
             {"name":"logo tiger","source":"program","verdict":"business","kind":"app","label":"LOGO"},
             {"name":"Oyun","source":"program","verdict":"personal","kind":"app","label":"Oyun"},
             {"name":"Başka","source":"program","verdict":"business","kind":"app","label":"Başka"}]
            ```
            """;
        // The inline ```json [] ``` example is passed over for the real fenced array. bank.com is
        // forbidden, the second logo tiger is a case-only duplicate, Oyun is personal and Başka
        // was never in the input. A site keeps kind "site" whatever the reply says, and the
        // newline in its label becomes a space.
        var items = Classifier.Parse(reply, programs, domains, ["bank.com"]);
        Assert.Equal(new ClassifiedItem[] { new("Logo Tiger", "program", "db", "Logo"), new("shop.example.com", "site", "site", "Mağaza panel") }, items);
        // No fence: the last whole array in the text.
        Assert.Single(Classifier.Parse("Sonuç [{\"name\":\"Oyun\",\"source\":\"program\",\"verdict\":\"business\",\"label\":\"]\"}] bitti", programs, domains, []));
        Assert.Empty(Classifier.Parse(null, programs, domains, []));
    }

    [Fact]
    public void Analysis_prompts_and_a_scrubbed_draft_from_the_profile()
    {
        var db = new IntegrationInfo(3, "Muhasebe DB", "db", null, null, null, "pending");
        var app = new IntegrationInfo(4, "Logo", "app", "logo", null, null, "pending");
        var site = new IntegrationInfo(5, "panel.example.com.tr", "site", null, null, null, "pending");
        // Only the db integration gets the connection-recipe section; the app's prompt states that
        // no ready plugin exists.
        Assert.Contains("## Bağlantı tarifi", AnalysisPrompt.Build(db, "  bilinen\n\n"));
        Assert.DoesNotContain("Bağlantı tarifi", AnalysisPrompt.Build(app, ""));
        Assert.Contains("hazır bir eklenti yok", AnalysisPrompt.Build(app, ""));
        // The hidden part lists the secret field names and the code-file path for integration 5.
        var hidden = AnalysisPrompt.Hidden(site, ["URL", "PASSWORD"]);
        Assert.Contains("alanlar: URL, PASSWORD", hidden);
        Assert.Contains(VerificationCode.PathFor(5), hidden);
        Assert.DoesNotContain("JALNORO_SECRETS", AnalysisPrompt.Hidden(app));

        // Draft drops the Bilinmeyenler section, keeps the ### subsection under Genel bakış and
        // turns CRLF into LF.
        var md = "## Genel bakış\r\nA hunter2pw\n### Alt\nB\n## Bilinmeyenler\nC\n## Yapı\nD";
        var draft = AnalysisPrompt.Draft(app, md);
        Assert.Equal("## Genel bakış\nA hunter2pw\n### Alt\nB\n## Yapı\nD", Json.Str(draft, "notes")!.ReplaceLineEndings("\n"));
        var secret = new IntegrationSecret(5, "x", "site", new Dictionary<string, string> { ["URL"] = "https://x.shop.co.uk/giris", ["PASSWORD"] = "hunter2pw" });
        // The password is masked in the notes. The name is the registrable domain of the site's
        // label, example.com.tr, and the domain comes from the URL secret, shop.co.uk.
        var safe = AnalysisPrompt.SafeDraft(site, md, secret)!;
        Assert.Contains("A •••", Json.Str(safe, "notes"));
        Assert.Equal(("example.com.tr", "shop.co.uk"), (Json.Str(safe, "name"), Json.Str(safe, "domain")));
        // A db integration yields no safe draft.
        Assert.Null(AnalysisPrompt.SafeDraft(db, md, secret));
    }

    [Fact]
    public void Retry_decision_waits_for_the_quota_then_retries_once()
    {
        var now = new DateTime(2030, 1, 1, 9, 50, 0, DateTimeKind.Utc);
        var blocked = """{"blocked":true,"resets_at":"2030-01-01T10:00:00"}""";
        // With now at 09:50 and quota reset at 10:00, the pause lasts until 10:01, 11 minutes on.
        Assert.Equal(new RetryDecision("pause", now.AddMinutes(11)), AnalysisRetry.Decide(blocked, 1, now));
        Assert.Equal(now.AddMinutes(11), AnalysisRetry.BlockedUntil(blocked, now));
        // A block without resets_at pauses for 30 minutes.
        Assert.Equal(new RetryDecision("pause", now.AddMinutes(30)), AnalysisRetry.Decide("""{"blocked":1}""", 0, now));
        // An hour later the reset has passed: attempt 0 gives a retry at 10:52, 2 minutes past the
        // new now.
        Assert.Equal(new RetryDecision("retry", now.AddMinutes(62)), AnalysisRetry.Decide(blocked, 0, now.AddHours(1)));
        // Text that is not valid JSON gives fail with no time.
        Assert.Equal(new RetryDecision("fail", null), AnalysisRetry.Decide("{bozuk", 1, now));
        Assert.Null(AnalysisRetry.BlockedUntil(null, now));
    }

    [Fact]
    public void Integration_store_reads_protected_settings_and_saves_profiles()
    {
        // Id 0 and the blank label are dropped, labels are trimmed and a missing status becomes
        // pending. Only integration 3 yields secrets, and only its HOST and PASSWORD; bad-key and
        // the numeric PORT are not kept.
        var json = """
            [{"id":3,"label":" DB ","kind":"db","status":"done","summary":"Stok\nve cari","values":{"HOST":"h","PASSWORD":"p4ss","bad-key":"x","PORT":1433}},
             {"id":4,"label":"Logo","kind":"app","status":"done","values":{"PASSWORD":"y"}},
             {"id":5,"label":"Site","kind":"site"},{"id":0,"label":"yok"},{"id":6,"label":" "}]
            """;
        var s = new AppSettings { IntegrationsProtected = SecretProtector.Protect(json) };
        var items = IntegrationStore.Configured(s);
        Assert.Equal(["3:DB:db:done", "4:Logo:app:done", "5:Site:site:pending"], items.Select(x => $"{x.Id}:{x.Label}:{x.Kind}:{x.Status}"));
        var sec = Assert.Single(IntegrationStore.Secrets(s));
        Assert.Equal((3L, "HOST,PASSWORD"), (sec.Id, string.Join(',', sec.Values.Keys)));
        // A value that is not protected text gives an empty list instead of an exception.
        Assert.Empty(IntegrationStore.Configured(new AppSettings { IntegrationsProtected = "düz" }));

        Assert.True(IntegrationStore.NeedsSafetyRule(items));
        Assert.NotEqual(IntegrationStore.SafetyRuleFor(true), IntegrationStore.SafetyRule);
        var index = IntegrationStore.IndexText(items).Split('\n');
        Assert.Equal(3, index.Length);
        // The summary's newline is flattened, and the db entry also points at its scripts folder.
        Assert.EndsWith($"- [3] DB (veritabanı) — Stok ve cari — profil: {IntegrationStore.ProfilePath(3)} — bağlantı tarifi: {Path.Combine(IntegrationStore.Dir(3), "scripts")}", index[1].TrimEnd());
        // With no done integration the index is empty, with no header line.
        Assert.Equal("", IntegrationStore.IndexText(items.Where(x => x.Status != "done")));

        IntegrationStore.SaveProfile(3, "# Profil ş");
        Assert.Equal("# Profil ş", File.ReadAllText(IntegrationStore.ProfilePath(3)));
        // 110 × 1024 characters of ş, two bytes each in UTF-8, is too large; the refusal comes
        // before the folder is created.
        Assert.Throws<ArgumentException>(() => IntegrationStore.SaveProfile(90210, new string('ş', 110 * 1024)));
        Assert.False(Directory.Exists(IntegrationStore.Dir(90210)));
    }

    [Fact]
    public void Scrubber_masks_secrets_in_streams_json_and_summaries()
    {
        var secrets = new IntegrationSecret?[] { null, new(1, "a", "db", new Dictionary<string, string> { ["USERNAME"] = "admin1", ["PASSWORD"] = "hunter2pw", ["API_KEY"] = "a\"b\\cd" }) };
        var sc = SecretScrubber.ForTurn(secrets);
        // The username stays visible. Two back-to-back copies of the password collapse into one
        // mark.
        Assert.Equal("admin1 •••", sc.Scrub("admin1 hunter2pwhunter2pw"));
        var st = sc.NewStream();
        // A secret split across Feed calls is held back until it can be masked whole; Flush
        // releases what remains.
        Assert.Equal("pass is ••• ok", st.Feed("pass is hun") + st.Feed("ter2pw ok") + st.Flush());
        var node = JsonNode.Parse("""{"a":["x a\"b\\cd y",{"k":"hunter2pw"}],"n":5}""")!;
        sc.ScrubInPlace(node);
        // The JSON-escaped form of a value with a quote and a backslash is matched inside strings,
        // and numbers are left alone.
        Assert.Equal("""{"a":["x ••• y",{"k":"•••"}],"n":5}""", node.ToJsonString(Json.Options));
        Assert.Equal("""{"v":"•••"}""", sc.Scrub("""{"v":"a\"b\\cd"}"""));
        Assert.Equal("x ab y", SecretScrubber.None.Scrub("x ab y"));

        var item = new IntegrationSecret(2, "s", "site", new Dictionary<string, string> { ["URL"] = "https://panel.example.com/giris" });
        // The URL's host is masked, and the summary's line break becomes a space.
        Assert.Equal("••• sitesine bağlandım", SecretScrubber.SafeSummary("panel.example.com\nsitesine bağlandım", item));
    }

    [Fact]
    public void Verification_code_file_is_written_cleared_and_swept()
    {
        var path = VerificationCode.Write(7, "123456")!;
        Assert.Equal(Path.Combine(AppPaths.IntegrationsDir, "7", "scripts", "code.txt"), path);
        Assert.Equal("123456", File.ReadAllText(path));
        var old = VerificationCode.Write(8, "1")!;
        // A file written 16 minutes ago is swept while the fresh one for 7 stays.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-16));
        VerificationCode.Sweep();
        Assert.True(File.Exists(path));
        Assert.False(File.Exists(old));
        VerificationCode.Clear(7);
        Assert.False(File.Exists(path));
    }
}
