/*
 * Installs, tracks and launches MCP servers from an encrypted subscription list kept in the
 * settings. Parse and Configured decode that list. SyncAsync runs only in the installer process
 * and only one run at a time: it drops slugs that left the list, installs each item not yet ready
 * for its current InstallHash, and records the results in state.json and with the relay. At turn
 * time BuildTurnConfig reads that state and uses Launch to turn each ready item into a server
 * entry (placeholders filled in, file values written out, environment built), then adds the
 * built-in and screen servers and writes a temporary config. The login members run the item's own
 * command with extra arguments: a long-lived login process tracked in Logins, or one-off status
 * and logout runs through RunOnceAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Setup;
using JalnoRo.Core.Screen;

namespace JalnoRo.Core.Mcp;

public static class McpManager
{
    // Son BuildTurnConfig'te kullanıcı oturumu gerektirdiği hâlde oturum bulunamadığı için atlanan MCP'ler.
    [ThreadStatic] public static List<string>? LastUnavailable;

    /// <summary>Yalnız kurucu süreçte true: kurulum yalnız orada yapılır.</summary>
    public static bool IsInstaller { get; set; }

    /// <summary>
    /// Each item has its own folder, Root/slug, holding its install output and any values written
    /// as files; state.json sits directly under Root.
    /// </summary>
    public static string Root => Path.Combine(AppPaths.DataDir, "mcp");
    /// <summary>
    /// Runtimes and caches shared by all items live here: node, uv, managed Python, the npm and uv
    /// caches, uv tool environments and the temporary download zips.
    /// </summary>
    internal static string Runtime => Path.Combine(AppPaths.DataDir, "runtime");
    private static string NodeDir => Path.Combine(Runtime, "node");
    private static string NodeExe => Path.Combine(NodeDir, "node.exe");
    private static string UvDir => Path.Combine(Runtime, "uv");
    internal static string UvExe => Path.Combine(UvDir, "uv.exe");
    /// <summary>
    /// A JSON object keyed by slug. Each entry holds state, message, hash and at, plus version and
    /// launch once an install has succeeded.
    /// </summary>
    private static string StateFile => Path.Combine(Root, "state.json");
    /// <summary>
    /// One permit. SyncAsync tries it with a zero timeout, so a second caller returns at once
    /// instead of waiting in line.
    /// </summary>
    private static readonly SemaphoreSlim SyncLock = new(1, 1);
    /// <summary>
    /// At most one login session per slug. Starting a new login kills and replaces the previous
    /// session, and logging out removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LoginSession> Logins = new();

    /// <summary>
    /// Shared by the process output handlers, the background waiter and LoginStatus. Out is guarded
    /// by locking on itself, and State moves from "running" to "ok" or "failed".
    /// </summary>
    private sealed class LoginSession
    {
        public Process? Proc;
        public readonly StringBuilder Out = new();
        public string State = "running";
        public string? Message;
    }

    // ------------------------------------------------------------- configure
    public static List<McpItem> Parse(JsonNode? arr)
    {
        var all = new List<McpItem>();
        foreach (var n in arr as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject o) continue;
            var slug = Json.Str(o, "slug");
            // The pattern needs a lowercase letter or digit, then 1 to 46 lowercase letters,
            // digits or hyphens, so a slug is 2 to 47 characters: "a" and "Tools" are rejected,
            // "gh-tools" is kept. Because the slug is also used as a folder name under Root, it
            // can never hold a dot or a path separator.
            if (slug == null || !Regex.IsMatch(slug, "^[a-z0-9][a-z0-9-]{1,46}$")) continue;
            var it = new McpItem { Slug = slug, Name = Json.Str(o, "name") ?? slug };
            // The spec is cloned so the item gets its own detached node tree rather than one still
            // owned by the parsed array.
            it.Spec = o["spec"] is JsonObject s ? (JsonObject)s.DeepClone() : [];
            // Each name listed in files marks a value that Launch writes to disk, putting the file
            // path in place of the text.
            foreach (var f in o["files"] as JsonArray ?? [])
                if (Json.AsStr(f) is { } fn) it.Files.Add(fn);
            // A value for which Json.AsStr gives null is stored as an empty string, so
            // placeholders that use it expand to nothing.
            if (o["values"] is JsonObject v)
                foreach (var kv in v) it.Values[kv.Key] = Json.AsStr(kv.Value) ?? "";
            all.Add(it);
        }
        return all;
    }

    public static List<McpItem> Configured(AppSettings s)
    {
        // Any failure, whether an empty decrypted text or invalid JSON, gives an empty list, so
        // callers treat broken settings as having no items.
        var json = SecretProtector.Unprotect(s.McpProtected);
        if (string.IsNullOrEmpty(json)) return [];
        try { return Parse(JsonNode.Parse(json)); }
        catch { return []; }
    }

    private static JsonObject LoadState()
    {
        try
        {
            // A missing file, unreadable JSON or a root that is not an object all give an empty
            // object, which makes every item count as not installed.
            return File.Exists(StateFile)
                && JsonNode.Parse(File.ReadAllText(StateFile)) is JsonObject o ? o : [];
        }
        catch { return []; }
    }

    public static bool IsReady(AppSettings s, string slug)
    {
        var it = Configured(s).FirstOrDefault(i => i.Slug == slug);
        if (it == null) return false;
        var st = LoadState()[slug] as JsonObject;
        // Ready means state "ready" recorded with the item's current InstallHash; an item whose
        // spec changed since install stops counting as ready until the next sync.
        return st != null && Json.Str(st, "state") == "ready" && Json.Str(st, "hash") == it.InstallHash;
    }

    private static void SaveState(JsonObject st)
    {
        try
        {
            Directory.CreateDirectory(Root);
            // The state is written to a side file and then moved over state.json, so readers see
            // either the whole old text or the whole new one. A failed write is only logged, so
            // memory can run ahead of disk.
            var tmp = StateFile + ".tmp";
            File.WriteAllText(tmp, st.ToJsonString());
            File.Move(tmp, StateFile, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("MCP durumu yazılamadı: " + ex.Message); }
    }

    private static void SetState(JsonObject st, McpItem it, string state, string message,
        JsonObject? launch = null)
    {
        // The stored hash ties this entry to the item's spec at this moment; comparing it with a
        // later InstallHash is how sync and turn setup detect a changed spec.
        var e = new JsonObject
        {
            ["state"] = state,
            ["message"] = Json.Truncate(message, 480),
            ["hash"] = it.InstallHash,
            ["at"] = DateTime.UtcNow,
        };
        // After a successful install, version is moved out of the launch object to the entry
        // level, so the stored launch keeps only type, command, pre and cwd. Otherwise the earlier
        // version is carried over, so "installing" and "error" entries still show the last
        // installed version.
        if (launch != null)
        {
            e["version"] = Json.Str(launch, "version");
            launch.Remove("version");
            e["launch"] = launch;
        }
        else if (st[it.Slug] is JsonObject prev && Json.Str(prev, "version") is { } pv)
            e["version"] = pv;
        st[it.Slug] = e;
    }

    public static async Task SyncAsync(CancellationToken ct = default)
    {
        if (!IsInstaller) return; // çalışma anında kurulum yapılmaz
        if (!await SyncLock.WaitAsync(0, ct)) return; // bir eş zamanlama zaten sürüyor
        try
        {
            var s = SettingsStore.Load();
            // A client installation has nothing to install locally.
            if (s.IsClient) return;
            var items = Configured(s);
            var st = LoadState();

            // Aboneliğe artık dahil olmayanlar kaldırılır.
            foreach (var slug in st.Select(kv => kv.Key).ToList())
                if (!items.Any(i => i.Slug == slug))
                {
                    // The state entry is always removed, but a folder that cannot be deleted is
                    // left in place without any error.
                    st.Remove(slug);
                    try { var d = Path.Combine(Root, slug); if (Directory.Exists(d)) Directory.Delete(d, true); }
                    catch { }
                }
            // The pruned state is saved before the long installs start.
            SaveState(st);

            foreach (var it in items)
            {
                var cur = st[it.Slug] as JsonObject;
                // Items already installed for the same hash are skipped, so a repeat sync does no
                // work for them. An item left in "error" is retried on every sync.
                if (cur != null && Json.Str(cur, "state") == "ready" && Json.Str(cur, "hash") == it.InstallHash)
                    continue;
                if (Json.Str(it.Spec, "os") == "windows" && !OperatingSystem.IsWindows())
                {
                    SetState(st, it, "unsupported", "Yalnız Windows.", null);
                    continue;
                }
                // Saving and reporting "installing" before the download lets the relay show
                // progress during installs that can take many minutes.
                SetState(st, it, "installing", "Kuruluyor…", null);
                SaveState(st);
                await ReportAsync(st, ct);
                try
                {
                    var launch = await InstallAsync(it, ct);
                    SetState(st, it, "ready", "Hazır", launch);
                    // SetState has already moved version out of launch, so the fallback to the
                    // stored entry is what supplies the version shown in the log.
                    Log.Info("MCP hazır: " + it.Slug + " " + (Json.Str(launch, "version")
                        ?? Json.Str(st[it.Slug] as JsonObject, "version")));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Also reached by an OperationCanceledException that ct did not cause, such as
                    // an HTTP timeout, which is then recorded as an item error. Only cancellation
                    // of ct aborts the whole sync, leaving that item stored as "installing".
                    Log.Warn("MCP kurulamadı (" + it.Slug + "): " + ex.Message);
                    // The stored and reported message passes through Brand.Scrub, while the log
                    // line above keeps the raw text.
                    SetState(st, it, "error", Brand.Scrub(ex.Message), null);
                }
                SaveState(st);
            }
            // A final report after every item has been handled, covering the whole state object.
            await ReportAsync(st, ct);
        }
        finally { SyncLock.Release(); }
    }

    private static async Task ReportAsync(JsonObject st, CancellationToken ct)
    {
        try
        {
            using var c = RelayClient.ForAccount(SettingsStore.Load());
            if (c == null) return;
            // Only slug, state, message and version are sent; launch paths and hashes stay local.
            // Any failure is logged and not thrown, so reporting can never stop a sync.
            var arr = new JsonArray(st.Select(kv => (JsonNode)new JsonObject
            {
                ["slug"] = kv.Key, ["state"] = Json.Str(kv.Value, "state"),
                ["message"] = Json.Str(kv.Value, "message"), ["version"] = Json.Str(kv.Value, "version"),
            }).ToArray());
            await c.McpStatusAsync(arr, ct);
        }
        catch (Exception ex) { Log.Warn("MCP durumu bildirilemedi: " + ex.Message); }
    }

    // -------------------------------------------------------------- install
    /// <summary>Kurar ve çalıştırım girdisini döndürür: type, command, pre (komut önü argümanlar), cwd, version.</summary>
    private static async Task<JsonObject> InstallAsync(McpItem it, CancellationToken ct)
    {
        // Each kind ends by returning a launch object. Local kinds give a command plus "pre"
        // arguments that Launch puts before the spec's own args.
        var dir = Path.Combine(Root, it.Slug);
        Directory.CreateDirectory(dir);
        switch (it.Kind)
        {
            case "npm":
            {
                await EnsureNodeAsync(ct);
                var pkg = Json.Str(it.Spec, "package")!;
                var cli = Path.Combine(NodeDir, "node_modules", "npm", "bin", "npm-cli.js");
                var args = new List<string>
                {
                    cli, "install", "--prefix", dir,
                    it.Version != null ? pkg + "@" + it.Version : pkg,
                };
                foreach (var w in it.Spec["with"] as JsonArray ?? [])
                    if (Json.AsStr(w) is { } x) args.Add(x);
                args.AddRange(["--no-audit", "--no-fund", "--omit=dev"]);
                await RunAsync(NodeExe, args, dir, NodeEnv(), TimeSpan.FromMinutes(10), ct);
                // Çalıştırım: package.json'daki bin alanından, paketten bağımsız.
                var pj = Path.Combine(dir, "node_modules", Path.Combine(pkg.Split('/')), "package.json");
                var meta = JsonNode.Parse(await File.ReadAllTextAsync(pj, ct));
                string? bin = null;
                // A string bin is used as given. An object bin uses the entry named by the spec's
                // "bin", or else its first entry: {"a":"dist/a.js","b":"dist/b.js"} with no spec
                // bin gives "dist/a.js".
                if (meta?["bin"] is JsonValue bv) bin = Json.AsStr(bv);
                else if (meta?["bin"] is JsonObject bm)
                    bin = Json.AsStr(bm[Json.Str(it.Spec, "bin") ?? ""] ?? bm.FirstOrDefault().Value);
                if (string.IsNullOrEmpty(bin)) throw new InvalidOperationException("Paketin çalıştırılabilir girişi bulunamadı.");
                // The bin path is relative to the package folder, so it is combined with that
                // folder and made absolute before being stored.
                var entry = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(pj)!, bin));
                return new JsonObject
                {
                    ["type"] = "stdio", ["command"] = NodeExe,
                    ["pre"] = new JsonArray(entry), ["version"] = Json.Str(meta, "version"),
                };
            }
            case "uvx":
            {
                // Hazır, kendine yetinen environment: kur sırasında oluşturulur, çalıştırımda hiçbir uvx
                // işlemi yapılmaz → web isteğini bozan "Building <paket>" yeniden derlemesi hiç olmaz.
                await EnsureUvAsync(ct);
                // UV_TOOL_BIN_DIR points uv at a bin folder for this item, so the tool's
                // executable lands in Root/slug/bin while its environment sits under the shared
                // uv-tools folder.
                var bin = Path.Combine(dir, "bin");
                Directory.CreateDirectory(bin);
                var pkg = Json.Str(it.Spec, "package")!;
                // A pinned version uses "==". --force reinstalls over an earlier install, Python
                // defaults to 3.12, and each "with" entry becomes its own "--with x" pair.
                var args = new List<string>
                {
                    "tool", "install", it.Version != null ? pkg + "==" + it.Version : pkg,
                    "--force", "--python", Json.Str(it.Spec, "python") ?? "3.12",
                };
                foreach (var w in it.Spec["with"] as JsonArray ?? [])
                    if (Json.AsStr(w) is { } x) { args.Add("--with"); args.Add(x); }
                var env = UvEnv();
                env["UV_TOOL_BIN_DIR"] = bin;
                await RunAsync(UvExe, args, dir, env, TimeSpan.FromMinutes(15), ct);
                // The expected executable is named after the spec's bin, or else the package; for
                // example package "srv" with no bin gives bin\srv.exe.
                var exe = Path.Combine(bin, (Json.Str(it.Spec, "bin") ?? pkg) + ".exe");
                if (!File.Exists(exe))
                {
                    // bin adı pakette farklı olabilir (paket-adı ≠ komut-adı); tek exe varsa onu al.
                    var exes = Directory.GetFiles(bin, "*.exe");
                    if (exes.Length == 1) exe = exes[0];
                }
                if (!File.Exists(exe)) throw new InvalidOperationException("Kurulan araçta giriş bulunamadı: " + Path.GetFileName(exe));
                var version = it.Version;
                if (version == null)
                {
                    // This runs ProcessRunner directly, so a failing "tool list" does not throw;
                    // if no line matches, the version just stays null.
                    var list = await ProcessRunner.RunAsync(UvExe, ["tool", "list"], env, dir, TimeSpan.FromMinutes(1), ct);
                    // Matches a line such as "srv v0.4.1" that starts with the package name,
                    // case-insensitively, and takes "0.4.1".
                    var m = Regex.Match(list.StdOut, "^" + Regex.Escape(pkg) + " v(\\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    if (m.Success) version = m.Groups[1].Value;
                }
                return new JsonObject { ["type"] = "stdio", ["command"] = exe, ["version"] = version };
            }
            case "git-python":
            {
                await EnsureUvAsync(ct);
                // Git is looked for beside the bash found by GitInstaller, and this kind cannot
                // install without it.
                var git = FindGit() ?? throw new InvalidOperationException("Git bulunamadı (kurulum sihirbazını yeniden çalıştırın).");
                var src = await GitCheckoutAsync(git, it, dir, ct);
                var venv = Path.Combine(dir, "venv");
                var venvEnv = UvEnv();
                // The venv sits in dir/venv, outside the checkout. --allow-existing reuses it on
                // reinstall, so git clean never touches it.
                await RunAsync(UvExe, ["venv", venv, "--python", Json.Str(it.Spec, "python") ?? "3.12",
                    "--allow-existing"], dir, venvEnv, TimeSpan.FromMinutes(10), ct);
                var vpy = Path.Combine(venv, "Scripts", "python.exe");
                // Bağımlılıklar: önce depodaki requirements.txt, sonra proje.
                var req = Path.Combine(src, "requirements.txt");
                if (File.Exists(req))
                {
                    try
                    {
                        await RunAsync(UvExe, ["pip", "install", "-r", req, "--python", vpy], src, venvEnv, TimeSpan.FromMinutes(15), ct);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Toplu kurulum başarısızsa bağımlılıklar tek tek denenir; kurulamayanlar atlanır,
                        // hiçbiri kurulamazsa hata verilir.
                        var deps = (await File.ReadAllLinesAsync(req, ct))
                            .Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0 && !l.StartsWith('-')).ToList();
                        // Each requirements line is cut at '#' and trimmed, and blank lines and
                        // option lines such as "-r other.txt" or "--index-url" are dropped:
                        // "requests>=2  # http" becomes "requests>=2".
                        var failed = new List<string>();
                        foreach (var d in deps)
                        {
                            try
                            {
                                await RunAsync(UvExe, ["pip", "install", d, "--python", vpy], src, venvEnv, TimeSpan.FromMinutes(10), ct);
                            }
                            catch (InvalidOperationException)
                            {
                                failed.Add(d);
                            }
                        }
                        // Only when every line failed is the original bulk-install error rethrown.
                        // Partial failures are just logged and the install goes on.
                        if (failed.Count == deps.Count) throw new InvalidOperationException(ex.Message, ex);
                        if (failed.Count > 0) Log.Warn("MCP " + it.Slug + ": kurulamayan bağımlılıklar atlandı: " + string.Join(", ", failed));
                    }
                }
                if (File.Exists(Path.Combine(src, "pyproject.toml")))
                {
                    var extras = Json.Str(it.Spec, "extras");
                    // The project is installed editable, with optional extras: extras "a,b" gives
                    // "src[a,b]".
                    var proj = extras is { Length: > 0 } ? src + "[" + extras + "]" : src;
                    await RunAsync(UvExe, ["pip", "install", "-e", proj, "--python", vpy], src, venvEnv, TimeSpan.FromMinutes(15), ct);
                }
                // Unlike the requirements, each "with" package must install, or the whole install
                // fails.
                foreach (var w in it.Spec["with"] as JsonArray ?? [])
                    if (Json.AsStr(w) is { } x)
                        await RunAsync(UvExe, ["pip", "install", x, "--python", vpy], src, venvEnv, TimeSpan.FromMinutes(10), ct);
                // For git-based kinds the recorded version is the commit id of the checked-out
                // HEAD.
                var comSha = (await ProcessRunner.RunAsync(git, ["-C", src, "rev-parse", "HEAD"], null, dir, TimeSpan.FromMinutes(1), ct)).StdOut.Trim();
                // A module spec runs "python -m module" from the checkout; otherwise the entry
                // file, relative to src, must exist.
                var module = Json.Str(it.Spec, "module");
                if (module is { Length: > 0 })
                    return new JsonObject { ["type"] = "stdio", ["command"] = vpy,
                        ["pre"] = new JsonArray("-m", module), ["cwd"] = src, ["version"] = comSha };
                var entry = Path.Combine(src, Json.Str(it.Spec, "entry")!);
                if (!File.Exists(entry)) throw new InvalidOperationException("Giriş dosyası yok: " + Json.Str(it.Spec, "entry"));
                return new JsonObject { ["type"] = "stdio", ["command"] = vpy,
                    ["pre"] = new JsonArray(entry), ["cwd"] = src, ["version"] = comSha };
            }
            case "git-node":
            {
                await EnsureNodeAsync(ct);
                var gitN = FindGit() ?? throw new InvalidOperationException("Git bulunamadı (kurulum sihirbazını yeniden çalıştırın).");
                var srcN = await GitCheckoutAsync(gitN, it, dir, ct);
                var npmCli = Path.Combine(NodeDir, "node_modules", "npm", "bin", "npm-cli.js");
                await RunAsync(NodeExe, [npmCli, "install", "--no-audit", "--no-fund"], srcN, NodeEnv(), TimeSpan.FromMinutes(15), ct);
                var pjText = await File.ReadAllTextAsync(Path.Combine(srcN, "package.json"), ct);
                var pjNode = JsonNode.Parse(pjText);
                // The dependency install here keeps dev dependencies, and a build runs only when
                // package.json defines scripts.build.
                if (pjNode?["scripts"]?["build"] != null)
                    await RunAsync(NodeExe, [npmCli, "run", "build"], srcN, NodeEnv(), TimeSpan.FromMinutes(15), ct);
                var entryN = Path.Combine(srcN, Json.Str(it.Spec, "entry")!);
                if (!File.Exists(entryN)) throw new InvalidOperationException("Giriş dosyası yok: " + Json.Str(it.Spec, "entry"));
                var comNSha = (await ProcessRunner.RunAsync(gitN, ["-C", srcN, "rev-parse", "HEAD"], null, dir, TimeSpan.FromMinutes(1), ct)).StdOut.Trim();
                return new JsonObject { ["type"] = "stdio", ["command"] = NodeExe,
                    ["pre"] = new JsonArray(entryN), ["cwd"] = srcN, ["version"] = comNSha };
            }
            case "remote":
                // A remote item has nothing to install; Launch builds its URL and headers fresh
                // each time.
                return new JsonObject { ["type"] = "http" }; // adresler yapılandırma aşamasında çözülür
            default:
                throw new InvalidOperationException("Bilinmeyen MCP kurulum türü: " + it.Kind);
        }
    }

    /// <summary>Depoyu src altına klonlar ya da günceller, istenen sürüme (yoksa origin/HEAD) geçer ve temizler.</summary>
    private static async Task<string> GitCheckoutAsync(string git, McpItem it, string dir, CancellationToken ct)
    {
        var src = Path.Combine(dir, "src");
        // A src folder without .git is removed so that the clone below starts from an empty
        // folder.
        if (Directory.Exists(src) && !Directory.Exists(Path.Combine(src, ".git")))
            Directory.Delete(src, true);
        if (!Directory.Exists(src))
            await RunAsync(git, ["clone", Json.Str(it.Spec, "git")!, src], dir, null, TimeSpan.FromMinutes(10), ct);
        else
            await RunAsync(git, ["-C", src, "fetch", "--all", "--tags", "--prune"], dir, null, TimeSpan.FromMinutes(5), ct);
        // Version may be any tag, branch or commit git accepts; without it the remote's default
        // branch is used.
        var rev = it.Version ?? "origin/HEAD";
        // --force discards local edits and --detach leaves HEAD detached, so the same revision
        // always gives the same tree.
        await RunAsync(git, ["-C", src, "checkout", "--force", "--detach", rev], dir, null, TimeSpan.FromMinutes(2), ct);
        // -fdx removes untracked and ignored files, except .venv and node_modules, so dependencies
        // installed in the checkout survive an update.
        await RunAsync(git, ["-C", src, "clean", "-fdx", "-e", ".venv", "-e", "node_modules"], dir, null, TimeSpan.FromMinutes(2), ct);
        return src;
    }

    /// <summary>
    /// The private node folder goes first on PATH so npm and any build scripts run the downloaded
    /// node, and npm's cache is kept under Runtime.
    /// </summary>
    private static Dictionary<string, string> NodeEnv() => new()
    {
        ["PATH"] = NodeDir + ";" + Environment.GetEnvironmentVariable("PATH"),
        ["npm_config_cache"] = Path.Combine(Runtime, "npm-cache"),
        ["npm_config_update_notifier"] = "false",
    };

    /// <summary>
    /// only-managed makes uv use only Python it downloads into Runtime/python, never a system
    /// install. Launch adds these same keys to uv-based servers so that at run time they see the
    /// same layout.
    /// </summary>
    internal static Dictionary<string, string> UvEnv() => new()
    {
        ["UV_PYTHON_INSTALL_DIR"] = Path.Combine(Runtime, "python"),
        ["UV_PYTHON_PREFERENCE"] = "only-managed",
        ["UV_CACHE_DIR"] = Path.Combine(Runtime, "uv-cache"),
        ["UV_TOOL_DIR"] = Path.Combine(Runtime, "uv-tools"),
        ["UV_NO_PROGRESS"] = "1",
        ["UV_LINK_MODE"] = "copy",
    };

    /// <summary>
    /// Returns null when bash is not found or no git.exe sits beside it.
    /// </summary>
    private static string? FindGit()
    {
        var bash = GitInstaller.FindBash();
        if (bash == null) return null;
        var git = Path.Combine(Path.GetDirectoryName(bash)!, "git.exe");
        return File.Exists(git) ? git : null;
    }

    public static async Task EnsureNodeAsync(CancellationToken ct)
    {
        if (File.Exists(NodeExe)) return;
        using var http = Http.Create(TimeSpan.FromMinutes(20), true);
        var releases = JsonNode.Parse(await http.GetStringAsync("https://nodejs.org/dist/index.json", ct)) as JsonArray
            ?? throw new InvalidOperationException("Node.js sürüm listesi alınamadı.");
        // Takes the first release in the index whose lts field gives a string and whose files
        // include the win-x64 zip.
        var rel = releases.FirstOrDefault(r => r?["lts"] is JsonValue lts && Json.AsStr(lts) != null
                && (r["files"] as JsonArray)?.Any(f => Json.AsStr(f) == "win-x64-zip") == true)
            ?? throw new InvalidOperationException("Uygun Node.js LTS sürümü bulunamadı.");
        var ver = Json.Str(rel, "version");
        var name = "node-" + ver + "-win-x64.zip";
        var sums = await http.GetStringAsync("https://nodejs.org/dist/" + ver + "/SHASUMS256.txt", ct);
        // SHASUMS256.txt lines are "hash  filename" with two spaces; the line whose filename
        // equals the zip name gives the expected hash.
        var sha = sums.Split('\n').Select(l => l.Trim().Split("  "))
            .FirstOrDefault(p => p.Length == 2 && p[1] == name)?[0]
            ?? throw new InvalidOperationException("Node.js özeti bulunamadı.");
        await DownloadExtractAsync(http, "https://nodejs.org/dist/" + ver + "/" + name, sha, NodeDir,
            "node-" + ver + "-win-x64", ct);
        Log.Info("Node.js kuruldu: " + ver);
    }

    public static async Task EnsureUvAsync(CancellationToken ct)
    {
        if (File.Exists(UvExe)) return;
        using var http = Http.Create(TimeSpan.FromMinutes(20), true);
        http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/vnd.github+json");
        var rel = JsonNode.Parse(await http.GetStringAsync("https://api.github.com/repos/astral-sh/uv/releases/latest", ct));
        var tag = Json.Str(rel, "tag_name") ?? throw new InvalidOperationException("uv sürümü alınamadı.");
        var baseUrl = "https://github.com/astral-sh/uv/releases/download/" + tag + "/";
        // The .sha256 file's first token is taken in lowercase and must be exactly 64 hex digits
        // before the download is trusted.
        var sha = (await http.GetStringAsync(baseUrl + "uv-x86_64-pc-windows-msvc.zip.sha256", ct))
            .Trim().Split(' ', '\t')[0].ToLowerInvariant();
        if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$")) throw new InvalidOperationException("uv özeti okunamadı.");
        await DownloadExtractAsync(http, baseUrl + "uv-x86_64-pc-windows-msvc.zip", sha, UvDir, null, ct);
        Log.Info("uv kuruldu: " + tag);
    }

    /// <summary>Zip'i indirir, SHA-256 özetini doğrular ve (varsa iç klasörüyle) hedefe açar.</summary>
    private static async Task DownloadExtractAsync(HttpClient http, string url, string sha256, string dest,
        string? innerDir, CancellationToken ct)
    {
        Directory.CreateDirectory(Runtime);
        // The zip gets a random name under Runtime. It is extracted to dest + ".tmp" and moved
        // into dest only after the hash matches, and the finally block removes both temporaries on
        // any path.
        var zip = Path.Combine(Runtime, Guid.NewGuid().ToString("N") + ".zip");
        var tmp = dest + ".tmp";
        try
        {
            // The hash returned by the download helper is compared case-insensitively with the
            // published one, so upper-case and lower-case hex both match.
            var got = await Http.DownloadFileAsync(http, url, zip, null, ct, null);
            if (!string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SHA-256 doğrulaması başarısız: " + Path.GetFileName(url));
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            ZipFile.ExtractToDirectory(zip, tmp);
            // A named inner folder is used if it exists. Without one, an archive with no .exe at
            // its top and exactly one subfolder is unwrapped, so a zip holding
            // "uv-x86_64.../uv.exe" ends up as UvDir/uv.exe.
            var from = innerDir != null && Directory.Exists(Path.Combine(tmp, innerDir))
                ? Path.Combine(tmp, innerDir) : tmp;
            if (innerDir == null && !Directory.EnumerateFiles(tmp, "*.exe").Any())
            {
                var dirs = Directory.GetDirectories(tmp);
                if (dirs.Length == 1) from = dirs[0];
            }
            // Directory.Move needs the target not to exist, so an old runtime folder is deleted
            // first.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(from, dest);
        }
        finally
        {
            try { File.Delete(zip); } catch { }
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }
    }

    private static async Task RunAsync(string exe, IEnumerable<string> args, string cwd,
        Dictionary<string, string>? env, TimeSpan timeout, CancellationToken ct)
    {
        // Turns a timeout or a nonzero exit into InvalidOperationException, quoting up to 400
        // characters of stderr and stdout. The dependency fallback in the git-python path catches
        // exactly that type.
        var r = await ProcessRunner.RunAsync(exe, args, env, cwd, timeout, ct);
        if (r.TimedOut) throw new InvalidOperationException(Path.GetFileName(exe) + " zaman aşımına uğradı.");
        if (r.ExitCode != 0)
            throw new InvalidOperationException(Path.GetFileName(exe) + $" başarısız ({r.ExitCode}): "
                + Json.Truncate((r.StdErr + " " + r.StdOut).Trim(), 400));
    }

    /// <summary>
    /// Tur için MCP yapılandırma dosyasını geçici klasöre yazar; dosya yolunu ve kullanılabilen
    /// sunucuların adlarını döndürür (hiç sunucu yoksa yol null).
    /// </summary>
    public static (string? ConfigPath, List<string> Servers) BuildTurnConfig(AppSettings s, string? owner = null,
        string? conversationId = null, long? analysisId = null, string? ownerToken = null,
        ScreenSessionInfo? screen = null, bool chatApproval = false)
    {
        // LastUnavailable is per thread, so a caller must read it on the same thread right after
        // this call. A client installation gets no configured items but still gets the built-in
        // server.
        LastUnavailable = [];
        var items = s.IsClient ? new List<McpItem>() : Configured(s);
        // The desktop session is looked up at most once per call, and only if some item asks for
        // one.
        SessionRunner.DesktopSession? session = null;
        var st = LoadState();
        var entries = new JsonObject();
        var usable = new List<string>();
        foreach (var it in items)
        {
            if (st[it.Slug] is not JsonObject e || Json.Str(e, "state") != "ready"
                || Json.Str(e, "hash") != it.InstallHash) continue;
            // Kullanıcı oturumu isteyen MCP'ler, süreç SYSTEM olarak çalışırken etkin bir masaüstü oturumuna ihtiyaç duyar.
            var wantSession = Json.Str(it.Spec, "session");
            bool preferFallback = false;
            // Session needs only matter when this process runs as SYSTEM; otherwise the server
            // starts as usual.
            if (wantSession is "user" or "prefer" && SessionRunner.IsSystem)
            {
                session ??= SessionRunner.Desktop();
                if (!session.Usable)
                {
                    // "user": oturum yoksa bu MCP atlanır ve adı bildirilir.
                    if (wantSession == "user") { LastUnavailable!.Add(it.Name); continue; }
                    // "prefer": gizli (headless) kipe düşülür.
                    preferFallback = true;
                }
            }
            JsonObject? launch;
            // A Launch that throws or returns null drops only that item; the other items are still
            // configured.
            try { launch = Launch(it, e["launch"] as JsonObject, preferFallback); }
            catch (Exception ex) { Log.Warn("MCP yapılandırılamadı (" + it.Slug + "): " + ex.Message); continue; }
            if (launch == null) continue;
            entries[it.Slug] = launch;
            usable.Add(it.Slug);
        }
        // Yerleşik araçlar.
        var jalnoro = BuiltinMcp.LaunchNode(s, owner, conversationId, analysisId, ownerToken,
            chatApproval);
        // The built-in server takes the key "jalnoro", which the slug pattern also allows, so a
        // configured item with that slug is overwritten here.
        if (jalnoro != null) { entries["jalnoro"] = jalnoro; usable.Add("jalnoro"); }
        // Ekran araçları yalnız açık bir ekran oturumu varsa eklenir.
        if (screen != null && !s.IsClient)
        {
            entries["screen"] = ScreenMcp.LaunchNode(screen.Exe, screen.Pipe, screen.Token, screen.Pid);
            usable.Add("screen");
        }
        // Nothing usable means no file is written and the path is null.
        if (usable.Count == 0) return (null, usable);
        // The file has a random name in the temp folder and can hold values substituted from the
        // subscription; this method does not delete it.
        var cfg = Path.Combine(Path.GetTempPath(), "jalnoro-mcp-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(cfg, new JsonObject { ["mcpServers"] = entries }.ToJsonString());
        return (cfg, usable);
    }

    /// <summary>
    /// Kurulu bir MCP için çalıştırım girdisini abonelik değerlerinden kurar. Dosya olarak istenen değerler
    /// MCP klasörüne yazılır ve yerlerine dosya yolu konur. <paramref name="headless"/> ile headless_env de uygulanır.
    /// </summary>
    private static JsonObject? Launch(McpItem it, JsonObject? launch, bool headless = false)
    {
        var dir = Path.Combine(Root, it.Slug);
        // Works on a copy, so putting file paths in place of values never changes the item's own
        // Values.
        var vals = new Dictionary<string, string>(it.Values);
        // Each file value is written to dir/<lowercased name>.json only when missing or changed,
        // and the path takes the value's place. A missing or blank value becomes "", and a failed
        // write is ignored while the path is still used.
        foreach (var fn in it.Files)
        {
            if (!vals.TryGetValue(fn, out var v) || string.IsNullOrWhiteSpace(v)) { vals[fn] = ""; continue; }
            var path = Path.Combine(dir, fn.ToLowerInvariant() + ".json");
            try { Directory.CreateDirectory(dir); if (!File.Exists(path) || File.ReadAllText(path) != v) File.WriteAllText(path, v); }
            catch { }
            vals[fn] = path;
        }
        // {{B64:A:B}} → base64("A:B"); {{WORKDIR}}, {{MCPDIR}} ve {{AD}} değerleri yerine konur.
        string Sub(string? t) =>
            Regex.Replace(
                Regex.Replace(t ?? "",
                    @"\{\{B64:([A-Z0-9_]+):([A-Z0-9_]+)\}\}",
                    m => Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        (vals.GetValueOrDefault(m.Groups[1].Value) ?? "") + ":" +
                        (vals.GetValueOrDefault(m.Groups[2].Value) ?? "")))),
                @"\{\{([A-Z0-9_]+)\}\}",
                m => m.Groups[1].Value switch
                {
                    "WORKDIR" => AppPaths.WorkDir,
                    "MCPDIR" => dir,
                    _ => vals.TryGetValue(m.Groups[1].Value, out var v) ? SubRest(v) : ""
                });
        // Değerlerin içindeki {{WORKDIR}}/{{MCPDIR}} de çözülür.
        string SubRest(string v) =>
            v.Replace("{{WORKDIR}}", AppPaths.WorkDir).Replace("{{MCPDIR}}", dir);
        // Placeholders are filled in first, and the result is expanded to existing directories by
        // ExpandDirs.
        IEnumerable<string> ExpandCollect(string p) => ExpandDirs(Sub(p));
        if (it.Kind == "remote")
        {
            // Example of Sub with CLIENT_ID="abc" and SECRET="xyz": "{{B64:CLIENT_ID:SECRET}}"
            // becomes base64 of "abc:xyz", "{{TOKEN}}" with no TOKEN becomes "", and lowercase
            // "{{token}}" is left as it is. B64 forms are replaced first, so the second pass never
            // sees them.
            var url = Sub(Json.Str(it.Spec, "url"));
            // A blank URL, such as one made only of an unset value, leaves the item out of the
            // turn.
            if (string.IsNullOrWhiteSpace(url)) return null;
            var remote = new JsonObject { ["type"] = "http", ["url"] = url };
            if (it.Spec["headers"] is JsonObject headers)
            {
                var built = new JsonObject();
                foreach (var kv in headers)
                {
                    var val = Sub(Json.AsStr(kv.Value));
                    // Değeri gelmemiş başlıklar (boş ya da "Bearer " gibi boşlukla biten) gönderilmez.
                    if (!string.IsNullOrWhiteSpace(val) && !val.EndsWith(' '))
                        built[kv.Key] = val;
                }
                remote["headers"] = built;
            }
            return remote;
        }
        // Local kinds need the stored command to still exist on disk; otherwise the item is
        // skipped.
        var command = launch != null ? Json.Str(launch, "command") : null;
        if (command == null || !File.Exists(command)) return null;

        var args = new JsonArray();
        // The install's "pre" arguments come first, for example the script path after node.exe,
        // then the spec args.
        foreach (var p in launch!["pre"] as JsonArray ?? []) args.Add(Json.AsStr(p));
        foreach (var a in it.Spec["args"] as JsonArray ?? [])
        {
            var v = Sub(Json.AsStr(a));
            if (v.Length > 0) args.Add(v); // boş bayrak argümanı (ör. --scopes "") pydantic/argparse'ı bozar
        }

        var env = new JsonObject();
        // Spec env values are substituted first. For node kinds PATH is then set to the node
        // folder plus the process PATH, replacing any spec PATH, and for uv kinds every UvEnv key
        // is set.
        foreach (var kv in it.Spec["env"] as JsonObject ?? []) env[kv.Key] = Sub(Json.AsStr(kv.Value));
        if (it.Kind is "npm" or "git-node") env["PATH"] = NodeDir + ";" + Environment.GetEnvironmentVariable("PATH");
        if (it.Kind is "uvx" or "git-python")
            foreach (var kv in UvEnv()) env[kv.Key] = kv.Value;
        // prepend_path: var olan dizinler PATH'in başına eklenir.
        var prependPath = (it.Spec["prepend_path"] as JsonArray ?? [])
            .Select(x => Json.AsStr(x)!).Where(x => x != null).SelectMany(ExpandCollect).ToList();
        // Example: ["%ProgramFiles%\\Tool*\\bin"] with Tool2 and Tool1 installed puts
        // "...\\Tool2\\bin;...\\Tool1\\bin;" in front of the PATH built above, or of the process
        // PATH when none was built.
        if (prependPath.Count > 0)
            env["PATH"] = string.Join(';', prependPath) + ";" + (env["PATH"]?.GetValue<string>()
                ?? Environment.GetEnvironmentVariable("PATH"));
        // headless_env comes last, so it wins over any key of the same name.
        if (headless)
            foreach (var kv in it.Spec["headless_env"] as JsonObject ?? [])
                env[kv.Key] = Sub(Json.AsStr(kv.Value));
        // SYSTEM olarak çalışırken oturum isteyen MCP, kullanıcı oturumunda bu programın kendisi üzerinden başlatılır.
        if (!headless && Json.Str(it.Spec, "session") is "user" or "prefer"
            && SessionRunner.IsSystem && Environment.ProcessPath is { } self)
        {
            // The env key list is built before JALNORO_SECRETS is added, so that variable is not
            // among the forwarded names. The real command and its args follow "--".
            var args2 = new JsonArray("--session-run", "--env-keys",
                string.Join(',', env.Select(kv => kv.Key)), "--", command);
            foreach (var a in args) args2.Add(a?.DeepClone());
            env["JALNORO_SECRETS"] = "";
            return new JsonObject { ["type"] = "stdio", ["command"] = self, ["args"] = args2, ["env"] = env };
        }
        env["JALNORO_SECRETS"] = "";
        return new JsonObject { ["type"] = "stdio", ["command"] = command, ["args"] = args, ["env"] = env };
    }

    /// <summary>
    /// Ortam değişkenleri açılmış yolu dizinlere çevirir. Joker karakter içeren ilk bölüm eşleşen
    /// dizinlere açılır (ada göre azalan), kalan yol eklenir ve yalnız var olanlar döner.
    /// Jokersiz yol yalnız varsa döner.
    /// </summary>
    private static IEnumerable<string> ExpandDirs(string pattern)
    {
        // Blank input gives nothing.
        if (string.IsNullOrWhiteSpace(pattern)) return [];
        pattern = Environment.ExpandEnvironmentVariables(pattern);
        var star = pattern.IndexOfAny(['*', '?']);
        if (star < 0)
            return Directory.Exists(pattern) ? new[] { pattern } : Array.Empty<string>();
        // The base keeps its backslash, so "C:\Py*" searches C:\ and not the drive's current
        // folder; a wildcard with no backslash before it gives an empty base, which matches nothing.
        var sep = pattern.LastIndexOf('\\', star);
        var baseDir = pattern[..(sep + 1)];
        var rest = pattern[(sep + 1)..];
        // Only the first wildcard segment is expanded. Example: "C:\Py*\Scripts" gives base "C:\"
        // and segments "Py*" and "Scripts", then C:\Python312\Scripts, C:\Python311\Scripts. The
        // order is a plain descending name sort, so "Python39" comes before "Python312".
        var seg = rest.Split('\\', 2);
        try
        {
            if (!Directory.Exists(baseDir)) return Array.Empty<string>();
            // Invalid patterns or folders that cannot be read give an empty result through the
            // catch below.
            return Directory.GetDirectories(baseDir, seg[0])
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => seg.Length > 1 ? Path.Combine(d, seg[1]) : d)
                .Where(Directory.Exists)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    // ---------------------------------------------------------------- login
    /// <summary>
    /// Eklentinin giriş komutunu başlatır ve çıktıda doğrulama adresi ile kodu belirene kadar (en çok 45 sn) bekler.
    /// </summary>
    public static async Task<JsonObject> StartLoginAsync(AppSettings s, string slug, CancellationToken ct)
    {
        var it = Configured(s).FirstOrDefault(x => x.Slug == slug)
            ?? throw new InvalidOperationException("Eklenti bu abonelikte açık değil.");
        var login = it.Spec["login"] as JsonObject
            ?? throw new InvalidOperationException("Bu eklentinin hesap girişi yok.");
        if (LoadState()[slug] is not JsonObject st || Json.Str(st, "state") != "ready")
            throw new InvalidOperationException("Eklenti henüz kurulmadı; kurulum bitince tekrar deneyin.");
        // Launch uses the usual (not headless) setup, so under SYSTEM a session-wanting item is
        // started through this program in the user session.
        var launch = Launch(it, st["launch"] as JsonObject)
            ?? throw new InvalidOperationException("Eklenti başlatılamadı.");
        // Any earlier login for this slug is ended first, so its output cannot mix with the new
        // one.
        if (Logins.TryRemove(slug, out var old))
        {
            try { old.Proc?.Kill(true); } catch { }
        }
        // The working folder is the item folder. Login args follow the launch args, and the launch
        // env is laid over the inherited environment.
        var psi = new ProcessStartInfo(Json.Str(launch, "command")!)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.Combine(Root, slug),
        };
        foreach (var a in launch["args"] as JsonArray ?? []) psi.ArgumentList.Add(Json.AsStr(a) ?? "");
        foreach (var a in login["args"] as JsonArray ?? []) psi.ArgumentList.Add(Json.AsStr(a) ?? "");
        foreach (var kv in launch["env"] as JsonObject ?? []) psi.Environment[kv.Key] = Json.AsStr(kv.Value) ?? "";

        var sess = new LoginSession();
        var p = Process.Start(psi) ?? throw new InvalidOperationException("Giriş başlatılamadı.");
        sess.Proc = p;
        Logins[slug] = sess;
        // Stdout and stderr go into the same buffer, so the code search below sees both.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sess.Out) sess.Out.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sess.Out) sess.Out.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _ = Task.Run(async () =>
        {
            // A background task owns the final outcome: after 15 minutes it kills the process and
            // marks it failed, and otherwise it judges the finished run.
            await Task.WhenAny(p.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(15)));
            if (!p.HasExited)
            {
                try { p.Kill(true); } catch { }
                sess.State = "failed";
                sess.Message = "Giriş 15 dakika içinde tamamlanmadı.";
                return;
            }
            string output;
            lock (sess.Out) output = sess.Out.ToString();
            // Success needs exit code 0 and none of "error", "failed" or "hata" anywhere in the
            // output, in any case; "Login failed" with exit 0 still counts as a failure.
            var ok = p.ExitCode == 0 && !Regex.IsMatch(output, "error|failed|hata", RegexOptions.IgnoreCase);
            sess.State = ok ? "ok" : "failed";
            sess.Message = ok ? "Hesap bağlandı." : "Giriş tamamlanamadı: " + Json.Truncate(output.Trim(), 400);
            Log.Info("MCP girişi (" + slug + "): " + sess.State);
        });

        // Polls every 300 ms for up to 45 seconds for a URL and a code in the output so far.
        var until = DateTime.UtcNow.AddSeconds(45);
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            string text;
            lock (sess.Out) text = sess.Out.ToString();
            var url = Regex.Match(text, @"https://\S+");
            // Needs the literal lowercase "code", whitespace, then 6 to 16 uppercase letters,
            // digits or hyphens: "enter the code ABCD-1234 to sign in" gives "ABCD-1234". Trailing
            // '.' or ',' is trimmed from the URL.
            var code = Regex.Match(text, @"code\s+([A-Z0-9-]{6,16})");
            if (url.Success && code.Success)
                return new JsonObject
                {
                    ["url"] = url.Value.TrimEnd('.', ','),
                    ["code"] = code.Groups[1].Value,
                    ["text"] = Json.Truncate(text.Trim(), 400),
                };
            // A process that ends before any code appears returns done; ok is true only if the
            // background task has already recorded success.
            if (p.HasExited)
                return new JsonObject
                {
                    ["done"] = true, ["ok"] = sess.State == "ok", ["text"] = Json.Truncate(text.Trim(), 400),
                };
            await Task.Delay(300, ct);
        }
        // On timeout the process keeps running and stays registered, so LoginStatus can still
        // report how it ends.
        throw new InvalidOperationException("Giriş kodu alınamadı (zaman aşımı).");
    }

    /// <summary>
    /// "none" means no login was started for the slug, or it was removed by a newer login or by
    /// logout.
    /// </summary>
    public static JsonObject LoginStatus(string slug) =>
        Logins.TryGetValue(slug, out var sess)
            ? new JsonObject { ["state"] = sess.State, ["message"] = sess.Message }
            : new JsonObject { ["state"] = "none" };

    /// <summary>Eklentiyi ek argümanlarla bir kez çalıştırır; çıkış kodu ve birleşik çıktıyı döndürür.</summary>
    private static async Task<(int, string)?> RunOnceAsync(AppSettings s, string slug, JsonArray? extra,
        TimeSpan timeout, CancellationToken ct)
    {
        var it = Configured(s).FirstOrDefault(x => x.Slug == slug);
        // Returns null when the item is not configured, has no extra arguments, is not ready, or
        // has no launch; so an item without status_args or logout_args never runs here.
        if (it == null || extra == null || extra.Count == 0) return null;
        if (LoadState()[slug] is not JsonObject st || Json.Str(st, "state") != "ready") return null;
        var launch = Launch(it, st["launch"] as JsonObject);
        if (launch == null || Json.Str(launch, "command") is not { } cmd) return null;
        var psi = new ProcessStartInfo(cmd)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.Combine(Root, slug),
        };
        foreach (var a in launch["args"] as JsonArray ?? []) psi.ArgumentList.Add(Json.AsStr(a) ?? "");
        foreach (var a in extra) psi.ArgumentList.Add(Json.AsStr(a) ?? "");
        foreach (var kv in launch["env"] as JsonObject ?? []) psi.Environment[kv.Key] = Json.AsStr(kv.Value) ?? "";

        using var p = Process.Start(psi);
        if (p == null) return null;
        var sb = new StringBuilder();
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Stdin is closed at once, so a command that waits for input gets end-of-file instead of
        // hanging.
        try { p.StandardInput.Close(); } catch { }
        // On timeout, and also on caller cancellation, the process is killed and (-1, "") is
        // returned rather than an exception.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            return (-1, "");
        }
        // The parameterless wait also waits for the redirected output to drain, so the buffer is
        // complete when read.
        p.WaitForExit();
        lock (sb) return (p.ExitCode, sb.ToString());
    }

    /// <summary>Çıktıdaki ilk JSON nesnesi: önce tek satırlık nesneler, sonra ilk '{' ile son '}' arası.</summary>
    private static JsonObject? FirstJson(string text)
    {
        // First pass: each trimmed line that starts with '{' and parses as an object; for example
        // a log line followed by {"success":true} returns that object.
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith('{')) continue;
            try { if (JsonNode.Parse(t) is JsonObject o) return o; }
            catch { }
        }
        // Fallback for JSON printed over several lines: the text from the first '{' to the last
        // '}', which must parse as one object.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try { return JsonNode.Parse(text[start..(end + 1)]) as JsonObject; }
            catch { }
        }
        return null;
    }

    public static async Task<JsonObject> AccountStatusAsync(AppSettings s, IEnumerable<string> slugs,
        CancellationToken ct)
    {
        var res = new JsonObject();
        var items = Configured(s);

        async Task<(string, JsonObject)> One(string slug)
        {
            // connected stays null when the state is unknown, such as a failed run, output with no
            // JSON, or no status_args.
            var o = new JsonObject { ["connected"] = null };
            var login = items.FirstOrDefault(x => x.Slug == slug)?.Spec["login"] as JsonObject;
            if (Logins.TryGetValue(slug, out var sess) && sess.State == "running") o["pending"] = true;
            try
            {
                // The status command's JSON "success" sets connected. The account name comes from
                // userData, trying userPrincipalName, mail, email and displayName in that order.
                var r = await RunOnceAsync(s, slug, login?["status_args"] as JsonArray, TimeSpan.FromSeconds(40), ct);
                if (r is { } run && FirstJson(run.Item2) is { } j)
                {
                    var ok = Json.Bool(j, "success");
                    o["connected"] = ok;
                    if (ok && j["userData"] is JsonObject u)
                        o["account"] = Json.Str(u, "userPrincipalName") ?? Json.Str(u, "mail")
                            ?? Json.Str(u, "email") ?? Json.Str(u, "displayName");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn("MCP hesap durumu (" + slug + "): " + ex.Message);
            }
            return (slug, o);
        }

        // Up to 20 distinct slugs are checked in parallel, each with its own 40-second limit; any
        // slugs beyond 20 are left out of the result.
        foreach (var (key, status) in await Task.WhenAll(slugs.Distinct().Take(20).Select(One).ToList()))
            res[key] = status;
        return res;
    }

    public static async Task<JsonObject> LogoutAsync(AppSettings s, string slug, CancellationToken ct)
    {
        // A running login is killed first. The call then throws if the item has no login spec, or
        // if RunOnceAsync returns null.
        if (Logins.TryRemove(slug, out var sess))
        {
            try { sess.Proc?.Kill(true); } catch { }
        }
        var login = Configured(s).FirstOrDefault(x => x.Slug == slug)?.Spec["login"] as JsonObject
            ?? throw new InvalidOperationException("Bu bağlantı bulunamadı.");
        // ok is true only for exit code 0; a timeout returns -1 and so gives false.
        var r = await RunOnceAsync(s, slug, login["logout_args"] as JsonArray, TimeSpan.FromSeconds(40), ct)
            ?? throw new InvalidOperationException("Bağlantı şu anda kesilemiyor.");
        Log.Info($"MCP bağlantısı kesildi ({slug}): kod {r.Item1}");
        return new JsonObject { ["ok"] = r.Item1 == 0 };
    }
}
