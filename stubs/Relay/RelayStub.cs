// STAND-IN, not the product's relay. A small local replacement for the jalnoRo cloud server
// (relay.php), its update manifests (update.php) and its subscription (billing) service, for tests
// and local runs on 127.0.0.1 only. State lives in memory; accounts come from the command line:
//   dotnet JalnoRo.RelayStub.dll --urls http://127.0.0.1:0 --account email:password:Name[:pkg1,pkg2[:company]]
// Every account starts UNPAID (config.active=false); only a test's own POST /stub/pay {email} pays it.
// Test-only routes live under /stub/ (pay, accounts, config, revoke, approvals, codes, release, log).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRo.RelayStub;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var (app, url) = await RelayStub.StartAsync(args);
        Console.WriteLine("Now listening on: " + url);
        await app.WaitForShutdownAsync();
    }
}

public sealed class RelayStub
{
    const string Unpaid = "Aboneliğinizin ödemesi yapılmadı. jalnoRo, ödeme alınana kadar kullanılamaz.";
    static readonly string[] Days = ["Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz"];

    sealed class Account
    {
        public string Email = "", Password = "", Name = "", Company = "";
        public long Member;
        public List<(long Id, string Package)> Subs = new();
        public bool Paid, ShareAll;
        public JsonNode? Usage;
        public JsonObject Extra = new();
        public string Uid => "u" + Member;
    }

    sealed class Device
    {
        public string Id = "", Token = "", Email = "", MachineId = "", Name = "", Role = "server";
        public long SubId;
        public DateTime LastSeen = DateTime.UtcNow, LastPoll = DateTime.MinValue;
        public int Polling;
        public readonly List<Cmd> Queue = new();
        public readonly List<JsonObject> Events = new();
    }

    sealed class Cmd { public long Id; public string Type = "", To = ""; public JsonObject Payload = new(); public bool Done; public JsonNode? Result; public string? Error; }
    sealed class Ask { public string Company = "", State = ""; public string? Code; public DateTime Expires; }
    sealed class Sched { public long Id; public string Company = "", Owner = "", Title = "", Prompt = ""; public bool Enabled = true; public JsonObject When = new(); }

    readonly object _gate = new();
    TaskCompletionSource _tick = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly List<Account> _accounts = new();
    readonly Dictionary<string, Device> _devices = new();
    readonly Dictionary<string, long> _revs = new();
    readonly Dictionary<long, Cmd> _cmds = new();
    readonly Dictionary<string, Account> _ownerTokens = new();
    readonly Dictionary<string, (string Company, JsonObject Share)> _shares = new();
    readonly Dictionary<long, Sched> _schedules = new();
    readonly Dictionary<long, Ask> _approvals = new(), _codes = new();
    readonly Dictionary<string, (byte[] Data, string Type, string Name, string Company)> _files = new();
    readonly Dictionary<string, JsonObject> _releases = new();
    readonly Dictionary<string, byte[]> _downloads = new();
    readonly JsonObject _log = new() { ["notifications"] = new JsonArray(), ["guard"] = new JsonArray(), ["mcp_status"] = new JsonArray(), ["onboard"] = new JsonArray() };
    long _next = 1;
    TimeSpan _wait = TimeSpan.FromSeconds(20);
    readonly TimeSpan _commandWait = TimeSpan.FromSeconds(60);

    /// <summary>Starts the stand-in; returns the app and its base address (http://127.0.0.1:PORT).</summary>
    public static async Task<(WebApplication App, string Url)> StartAsync(params string[] args)
    {
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        b.Logging.ClearProviders();
        var urls = b.Configuration["urls"];
        if (string.IsNullOrEmpty(urls)) b.WebHost.UseUrls("http://127.0.0.1:0");
        else if (urls.Split(';').Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var x) || !x.IsLoopback))
            throw new ArgumentException("Yalnız 127.0.0.1/localhost adresleri: " + urls);
        var app = b.Build();
        var relay = new RelayStub();
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--account") relay.AddAccount(args[i + 1]);
            else if (args[i] == "--wait-seconds") relay._wait = TimeSpan.FromSeconds(double.Parse(args[i + 1]));
        relay.Map(app);
        await app.StartAsync();
        return (app, app.Urls.First().TrimEnd('/'));
    }

    public void AddAccount(string spec)
    {
        var p = spec.Split(':');
        if (p.Length < 3 || p[0].Length == 0) throw new ArgumentException("Hesap biçimi: email:password:Name[:pkg1,pkg2[:company]]");
        lock (_gate)
        {
            var a = new Account { Email = p[0], Password = p[1], Name = p[2], Company = p.Length > 4 && p[4].Length > 0 ? p[4] : p[0], Member = _next++ };
            foreach (var pkg in (p.Length > 3 && p[3].Length > 0 ? p[3] : "jalnoRo").Split(','))
                a.Subs.Add((_next++, pkg));
            _accounts.RemoveAll(x => x.Email.Equals(a.Email, StringComparison.OrdinalIgnoreCase));
            _accounts.Add(a);
            Bump(a.Company);
        }
    }

    void Map(WebApplication app)
    {
        app.Map("/jalnoro/relay.php/{**route}", (HttpContext ctx, string route) => HandleAsync(ctx, route));
        app.MapGet("/jalnoro/update.php", (string? channel) =>
        {
            lock (_gate) return _releases.TryGetValue(channel ?? "stable", out var m) ? Results.Json(m.DeepClone()) : Err(404, "Bu kanalda sürüm yok.");
        });
        app.MapGet("/jalnoro/downloads/{name}", (string name) =>
        {
            lock (_gate) return _downloads.TryGetValue(name, out var d) ? Results.File(d, "application/octet-stream", name) : Err(404, "Dosya yok.");
        });
        app.MapPost("/stub/accounts", (JsonObject b) => { AddAccount(S(b, "account") ?? ""); return Ok(); });
        app.MapPost("/stub/pay", (JsonObject b) => WithAccount(b, a => a.Paid = true));
        app.MapPost("/stub/config", (JsonObject b) => WithAccount(b, a =>
        {
            foreach (var kv in b["config"] as JsonObject ?? new()) a.Extra[kv.Key] = kv.Value?.DeepClone();
        }));
        app.MapPost("/stub/revoke", (JsonObject b) =>
        {
            lock (_gate) return _devices.Remove(S(b, "device_id") ?? "") ? Ok() : Err(404, "Cihaz yok.");
        });
        app.MapPost("/stub/approvals/{id}", (long id, JsonObject b) => Answer(_approvals, id, S(b, "state") ?? "approved", null));
        app.MapPost("/stub/codes/{id}", (long id, JsonObject b) => Answer(_codes, id, "given", S(b, "code")));
        app.MapPost("/stub/release", (HttpContext ctx, JsonObject b) =>
        {
            var data = Convert.FromBase64String(S(b, "data") ?? "");
            var name = Path.GetFileName(S(b, "file_name") ?? "setup.bin");
            lock (_gate)
            {
                _downloads[name] = data;
                _releases[S(b, "channel") ?? "stable"] = new JsonObject
                {
                    ["ok"] = true, ["latest_version"] = S(b, "version"), ["min_required_version"] = S(b, "min_required_version"),
                    ["mandatory"] = B(b, "mandatory"), ["release_notes"] = S(b, "notes"),
                    ["installer"] = new JsonObject
                    {
                        ["url"] = $"http://{ctx.Request.Host}/jalnoro/downloads/{Uri.EscapeDataString(name)}",
                        ["sha256"] = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), ["size_bytes"] = data.Length,
                    },
                };
            }
            return Ok();
        });
        app.MapGet("/stub/log", () => { lock (_gate) return Results.Json(_log.DeepClone()); });
    }

    async Task<IResult> HandleAsync(HttpContext ctx, string route)
    {
        var req = ctx.Request;
        var ct = ctx.RequestAborted;
        var body = new JsonObject();
        if (HttpMethods.IsPost(req.Method) && route != "files")
            try { body = await JsonNode.ParseAsync(req.Body, cancellationToken: ct) as JsonObject ?? body; }
            catch (JsonException) { return Err(400, "İstek JSON değil."); }
        if (route == "login") return Login(body);

        Device? dev;
        Account acc;
        lock (_gate)
        {
            dev = _devices.GetValueOrDefault(req.Headers["X-Device-Id"].ToString());
            if (dev is null || dev.Token != req.Headers["X-Agent-Token"].ToString())
                return Err(401, "Cihaz oturumu geçersiz; yeniden giriş yapın.");
            dev.LastSeen = DateTime.UtcNow;
            acc = AccountOf(dev);
        }
        var co = acc.Company;
        switch (req.Method, route.Split('/'))
        {
            case ("GET", ["servers"]): lock (_gate) return Results.Json(Servers(co));
            case ("GET", ["companies"]):
                lock (_gate) return Results.Json(new JsonArray(new JsonObject { ["id"] = co, ["name"] = co, ["role"] = Members(co)[0] == acc ? "owner" : "member" }));
            case ("POST", ["role"]):
                lock (_gate)
                {
                    dev.Role = S(body, "role") == "client" ? "client" : "server";
                    if (!string.IsNullOrWhiteSpace(S(body, "name"))) dev.Name = S(body, "name")!.Trim();
                    Bump(co);
                    return Results.Json(new JsonObject { ["ok"] = true, ["servers"] = Servers(co) });
                }
            case ("GET", ["device-config"]): lock (_gate) return Results.Json(Config(dev));
            case ("GET", ["team"]): lock (_gate) return Results.Json(Team(acc));
            case ("POST", ["logout"]): lock (_gate) { _devices.Remove(dev.Id); Bump(co); return Ok(); }
            case ("POST", ["share-all"]): lock (_gate) { acc.ShareAll = B(body, "on"); Bump(co); return Ok(); }
            case ("GET", ["share"]):
                lock (_gate)
                    return Results.Json(_shares.TryGetValue(req.Query["conversation_id"].ToString(), out var sh) && sh.Company == co
                        ? sh.Share.DeepClone() : new JsonObject { ["conversation_id"] = req.Query["conversation_id"].ToString(), ["mode"] = "none", ["members"] = new JsonArray() });
            case ("POST", ["integrations"]):
                lock (_gate)
                {
                    if (Refuse(S(body, "server_id"), co, out var srv) is { } refused) return refused;
                    if (S(body["args"], "action") is { } action && action != "list") return Err(400, "Bu işlem desteklenmiyor: " + action);
                    return Results.Json(new JsonObject { ["ok"] = true, ["integrations"] = Integrations(srv) });
                }
            case ("POST", ["notify"]): lock (_gate) return Notify(acc, body);
            case ("GET", ["notify", "recipients"]):
                lock (_gate)
                    return Results.Json(new JsonObject
                    {
                        ["members"] = Arr(Members(co).Select(m => new JsonObject { ["id"] = m.Member, ["name"] = m.Name, ["is_owner"] = m == Members(co)[0] })),
                        ["devices"] = new JsonArray(),
                    });
            case ("POST", ["guard-log"]): return Logged("guard", dev, body);
            case ("POST", ["mcp-status"]): return Logged("mcp_status", dev, body);
            case ("POST", ["onboard", var iid, "report"]): body["integration_id"] = iid; return Logged("onboard", dev, body);
            case ("POST", ["owner-token"]): lock (_gate) return Results.Json(new JsonObject { ["token"] = OwnerToken(acc) });
            case ("POST", ["usage"]):
                lock (_gate)
                {
                    var u = body["limits"]?.DeepClone() as JsonObject ?? new JsonObject();
                    u["blocked"] = false;
                    acc.Usage = u;
                    return Results.Json(new JsonObject { ["usage"] = u.DeepClone() });
                }
            case ("GET", ["schedules"]):
                lock (_gate)
                {
                    var owner = req.Query["owner"].FirstOrDefault() ?? acc.Uid;
                    return Results.Json(Arr(_schedules.Values.Where(s => s.Company == co && s.Owner == owner).Select(SchedJson)));
                }
            case ("POST", ["schedules"]): lock (_gate) return SaveSchedule(acc, body);
            case ("POST", ["schedules", var sid, var op and ("toggle" or "delete")]):
                lock (_gate)
                {
                    if (!_schedules.TryGetValue(long.TryParse(sid, out var n) ? n : 0, out var s) || s.Company != co || s.Owner != (S(body, "owner") ?? acc.Uid))
                        return Err(404, "Görev bulunamadı.");
                    if (op == "delete") { _schedules.Remove(s.Id); return Ok(); }
                    s.Enabled = B(body, "enabled");
                    return Results.Json(SchedJson(s));
                }
            case ("POST", ["approvals"]):
                lock (_gate)
                {
                    var id = _next++;
                    _approvals[id] = new Ask { Company = co, State = "pending", Expires = DateTime.UtcNow.AddMinutes(Math.Clamp(L(body, "timeout_minutes") ?? 10, 1, 30)) };
                    return Results.Json(new JsonObject { ["id"] = id });
                }
            case ("GET", ["approvals", var id, "wait"]): return await WaitAskAsync(_approvals, id, co, "pending", ct);
            case ("POST", ["approvals", var id, "cancel"]): return Answer(_approvals, long.TryParse(id, out var n1) ? n1 : 0, "cancelled", null);
            case ("POST", ["onboard", var iid, "code"]):
                lock (_gate)
                {
                    _codes[long.TryParse(iid, out var n) ? n : 0] = new Ask { Company = co, State = "waiting", Expires = DateTime.UtcNow.AddMinutes(Math.Clamp(L(body, "timeout_minutes") ?? 10, 1, 15)) };
                    return Ok();
                }
            case ("GET", ["onboard", var iid, "code", "wait"]): return await WaitAskAsync(_codes, iid, co, "waiting", ct);
            case ("POST", ["onboard", var iid, "code", "cancel"]): return Answer(_codes, long.TryParse(iid, out var n2) ? n2 : 0, "cancelled", null);

            // remote chat: server side
            case ("GET", ["poll"]):
                long rev0;
                lock (_gate) { dev.Polling++; rev0 = Rev(co); }
                try
                {
                    await WaitAsync(() => dev.Queue.Count > 0 || Rev(co) != rev0 ? dev : null, _wait, ct);
                    lock (_gate)
                    {
                        var cmds = Arr(dev.Queue.Select(c => new JsonObject { ["id"] = c.Id, ["type"] = c.Type, ["payload"] = c.Payload.DeepClone() }));
                        dev.Queue.Clear();
                        return Results.Json(new JsonObject { ["commands"] = cmds, ["config_rev"] = Rev(co) });
                    }
                }
                finally { lock (_gate) { dev.Polling--; dev.LastPoll = DateTime.UtcNow; } }
            case ("POST", ["complete"]):
                lock (_gate)
                {
                    if (!_cmds.TryGetValue(L(body, "id") ?? 0, out var c) || c.To != dev.Id) return Err(404, "Komut bulunamadı.");
                    (c.Result, c.Error, c.Done) = (body["result"]?.DeepClone(), S(body, "error"), true);
                    if (c.Type == "conv_share" && c.Error is null && S(c.Payload, "conversation_id") is { } cid)
                    {
                        _shares[cid] = (co, new JsonObject { ["conversation_id"] = cid, ["mode"] = S(c.Payload, "mode") ?? "none", ["members"] = c.Payload["members"]?.DeepClone() ?? new JsonArray() });
                        Bump(co);
                    }
                    Pulse();
                    return Ok();
                }
            case ("POST", ["push"]):
                lock (_gate)
                {
                    if (!_devices.TryGetValue(S(body, "to") ?? "", out var to) || AccountOf(to).Company != co) return Err(404, "Cihaz bulunamadı.");
                    if (to.Events.Count >= 2000) to.Events.RemoveAt(0);
                    to.Events.Add(new JsonObject { ["from"] = dev.Id, ["event"] = S(body, "event"), ["conversation_id"] = S(body, "conversation_id"), ["data"] = body["data"]?.DeepClone() });
                    Pulse();
                    return Ok();
                }

            // remote chat: client side
            case ("POST", ["command"]):
                if (S(body, "type") == "chat_send" && !acc.Paid) return Err(402, Unpaid);
                return await RunAsync(dev, acc, S(body, "server_id"), S(body, "type") ?? "", body["payload"]?.DeepClone() as JsonObject ?? new(), ct);
            case ("GET", ["events"]):
                await WaitAsync(() => dev.Events.Count > 0 ? dev : null, _wait, ct);
                lock (_gate) { var ev = Arr(dev.Events); dev.Events.Clear(); return Results.Json(ev); }
            case ("POST", ["files"]):
            {
                using var ms = new MemoryStream();
                await req.Body.CopyToAsync(ms, ct);
                var id = Guid.NewGuid().ToString("N");
                var name = Path.GetFileName(req.Query["name"].ToString());
                lock (_gate) _files[id] = (ms.ToArray(), req.ContentType ?? "application/octet-stream", name.Length > 0 ? name : "dosya", co);
                return Results.Json(new JsonObject { ["id"] = id });
            }
            case ("GET", ["files", var fid]):
                lock (_gate)
                    return _files.TryGetValue(fid, out var f) && f.Company == co ? Results.File(f.Data, f.Type, f.Name) : Err(404, "Dosya bulunamadı.");

            // cross-server calls on behalf of a chat owner
            case (_, ["xop", var op]):
                Account? chatOwner;
                lock (_gate) chatOwner = _ownerTokens.GetValueOrDefault(req.Headers["X-Owner-Token"].ToString());
                if (chatOwner is null) return Err(401, "Sahip anahtarı geçersiz.");
                if (op == "call")
                    return await RunAsync(dev, chatOwner, S(body, "server_id"), "xop",
                        new JsonObject { ["tool"] = S(body, "tool"), ["args"] = body["args"]?.DeepClone() ?? new JsonObject() }, ct);
                lock (_gate)
                    return Results.Json(Arr(Devices(chatOwner.Company).Where(d => d.Role == "server").Select(d => new JsonObject
                    {
                        ["id"] = d.Id, ["name"] = d.Name, ["company"] = chatOwner.Company, ["self"] = d.Id == dev.Id, ["own"] = true,
                        ["online"] = Online(d), ["integrations"] = Integrations(d),
                    })));
        }
        return Err(404, "Bilinmeyen istek: " + route);
    }

    IResult Login(JsonObject b)
    {
        lock (_gate)
        {
            var acc = _accounts.FirstOrDefault(a => a.Email.Equals(S(b, "email")?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (acc is null || acc.Password != S(b, "password")) return Err(401, "E-posta veya şifre hatalı.");
            var sid = L(b, "subscription_id");
            if (sid is null && acc.Subs.Count > 1)
                return Results.Json(new JsonObject
                {
                    ["need_subscription"] = true,
                    ["error"] = "Hesabınızda birden fazla paket var; bu bilgisayar için birini seçin.",
                    ["subscriptions"] = Arr(acc.Subs.Select(s => new JsonObject
                    {
                        ["id"] = s.Id, ["package"] = s.Package, ["status"] = acc.Paid ? "active" : "unpaid",
                        ["devices"] = _devices.Values.Count(d => d.SubId == s.Id), ["max_devices"] = 5,
                    })),
                });
            var sub = acc.Subs.FirstOrDefault(s => sid is null || s.Id == sid);
            if (sub.Package is null) return Err(400, "Seçilen paket bu hesapta yok.");
            var machine = S(b, "machine_id") ?? "";
            var dev = _devices.Values.FirstOrDefault(d => d.Email == acc.Email && machine.Length > 0 && d.MachineId == machine);
            if (dev is null)
            {
                dev = new Device { Id = Guid.NewGuid().ToString(), Email = acc.Email, MachineId = machine };
                _devices[dev.Id] = dev;
            }
            dev.Token = NewToken();
            dev.Name = S(b, "name") ?? "Cihaz";
            dev.Role = S(b, "role") == "client" ? "client" : "server";
            dev.SubId = sub.Id;
            Bump(acc.Company);
            return Results.Json(new JsonObject
            {
                ["device_id"] = dev.Id, ["agent_token"] = dev.Token, ["api_key"] = "stub-" + NewToken(),
                ["account"] = new JsonObject { ["email"] = acc.Email, ["name"] = acc.Name },
                ["config"] = Config(dev), ["servers"] = Servers(acc.Company),
            });
        }
    }

    // ---- views (called under _gate)
    Account AccountOf(Device d) => _accounts.First(a => a.Email == d.Email);
    List<Account> Members(string company) => _accounts.Where(a => a.Company == company).OrderBy(a => a.Member).ToList();
    IEnumerable<Device> Devices(string company) => _devices.Values.Where(d => AccountOf(d).Company == company);
    static bool Online(Device d) => d.Polling > 0 || DateTime.UtcNow - d.LastPoll < TimeSpan.FromSeconds(30);
    long Rev(string company) => _revs.GetValueOrDefault(company);
    void Bump(string company) { _revs[company] = Rev(company) + 1; Pulse(); }

    JsonArray Servers(string company) => Arr(Devices(company).Where(d => d.Role == "server").Select(d => new JsonObject
    {
        ["id"] = d.Id, ["name"] = d.Name, ["online"] = Online(d), ["active"] = AccountOf(d).Paid, ["last_seen_at"] = d.LastSeen.ToString("o"),
    }));

    // What others may see of a server's integrations: never the configured values.
    JsonArray Integrations(Device server) => Arr((AccountOf(server).Extra["integrations"] as JsonArray ?? new()).OfType<JsonObject>().Select(i => new JsonObject
    {
        ["id"] = i["id"]?.DeepClone(), ["label"] = S(i, "label"), ["kind"] = S(i, "kind"), ["summary"] = S(i, "summary"),
    }));

    JsonObject Config(Device d)
    {
        var a = AccountOf(d);
        var sub = a.Subs.First(s => s.Id == d.SubId);
        var cfg = new JsonObject
        {
            ["active"] = a.Paid, ["reason"] = a.Paid ? null : Unpaid, ["rev"] = Rev(a.Company),
            ["subscription"] = new JsonObject
            {
                ["id"] = sub.Id, ["package"] = sub.Package, ["status"] = a.Paid ? "active" : "unpaid",
                ["renews_at"] = a.Paid ? DateTime.UtcNow.AddMonths(1).ToString("yyyy-MM-dd") : null,
            },
            ["usage"] = a.Usage?.DeepClone(), ["device"] = new JsonObject { ["name"] = d.Name },
        };
        foreach (var kv in a.Extra) cfg[kv.Key] = kv.Value?.DeepClone();
        return cfg;
    }

    JsonObject Team(Account a)
    {
        var team = Members(a.Company);
        return new JsonObject
        {
            ["team"] = new JsonObject
            {
                ["self"] = a.Uid, ["all"] = team[0] == a, ["default_owner"] = team[0].Uid,
                ["owners"] = Arr(team.Where(m => m == a || m.ShareAll).Select(m => m.Uid)),
                ["convs"] = Arr(_shares.Where(kv => kv.Value.Company == a.Company && (S(kv.Value.Share, "mode") == "team"
                    || (kv.Value.Share["members"] as JsonArray ?? new()).Any(x => x?.ToString() == a.Uid))).Select(kv => kv.Key)),
                ["legacy"] = new JsonObject(Devices(a.Company).Select(d => KeyValuePair.Create(d.Id, (JsonNode?)AccountOf(d).Uid))),
                ["members"] = Arr(team.Select(m => new JsonObject
                {
                    ["id"] = m.Uid, ["name"] = m.Name, ["email"] = m.Email, ["owner"] = m == team[0], ["shareAll"] = m.ShareAll,
                })),
            },
            ["share_all"] = a.ShareAll,
        };
    }

    string OwnerToken(Account a)
    {
        var t = _ownerTokens.FirstOrDefault(kv => kv.Value == a).Key;
        if (t is null) _ownerTokens[t = NewToken()] = a;
        return t;
    }

    IResult Notify(Account acc, JsonObject b)
    {
        var team = Members(acc.Company);
        var me = team.FirstOrDefault(m => m.Uid == S(b, "owner")) ?? acc;
        var to = new HashSet<Account>();
        foreach (var t in b["to"] as JsonArray ?? new())
            if (t is JsonValue v && v.ToString() == "me") to.Add(me);
            else if (t is JsonValue w && w.ToString() == "team") to.UnionWith(team);
            else if (L(t as JsonObject, "member") is { } id && team.FirstOrDefault(m => m.Member == id) is { } m) to.Add(m);
        if (to.Count == 0) return Err(400, "Geçerli alıcı yok.");
        ((JsonArray)_log["notifications"]!).Add(new JsonObject
        {
            ["to"] = Arr(to.Select(m => m.Email)), ["title"] = S(b, "title"), ["body"] = S(b, "body"), ["content_uid"] = S(b, "content_uid"),
        });
        return Results.Json(new JsonObject { ["customer_ids"] = Arr(to.Select(m => m.Member)), ["sent_to"] = to.Count, ["muted"] = 0 });
    }

    IResult Logged(string kind, Device dev, JsonObject body)
    {
        body["device_id"] = dev.Id;
        lock (_gate) ((JsonArray)_log[kind]!).Add(body);
        return Ok();
    }

    IResult SaveSchedule(Account acc, JsonObject b)
    {
        var owner = S(b, "owner") ?? acc.Uid;
        Sched? s = null;
        if (L(b, "id") is { } id && (!_schedules.TryGetValue(id, out s) || s.Company != acc.Company || s.Owner != owner))
            return Err(404, "Görev bulunamadı.");
        var when = b["schedule"] as JsonObject;
        if (s is null && (string.IsNullOrWhiteSpace(S(b, "title")) || string.IsNullOrWhiteSpace(S(b, "prompt")) || when is null))
            return Err(400, "Başlık, görev metni ve zamanlama gerekli.");
        if (when is not null && (S(when, "type") is not ("once" or "daily" or "weekly" or "monthly")
            || Strs(when["times"]).Count == 0 || Strs(when["times"]).Any(t => !TimeOnly.TryParseExact(t, "HH:mm", out _))))
            return Err(400, "Geçersiz zamanlama.");
        s ??= new Sched { Id = _next++, Company = acc.Company, Owner = owner };
        s.Title = S(b, "title") ?? s.Title;
        s.Prompt = S(b, "prompt") ?? s.Prompt;
        if (b["enabled"] is not null) s.Enabled = B(b, "enabled");
        if (when is not null) s.When = (JsonObject)when.DeepClone();
        _schedules[s.Id] = s;
        return Results.Json(SchedJson(s));
    }

    static JsonObject SchedJson(Sched s)
    {
        var w = s.When;
        var times = string.Join(", ", Strs(w["times"]));
        return new JsonObject
        {
            ["id"] = s.Id, ["title"] = s.Title, ["prompt"] = s.Prompt, ["enabled"] = s.Enabled, ["last_status"] = null,
            ["schedule"] = w.DeepClone(),
            ["when"] = S(w, "type") switch
            {
                "once" => $"{S(w, "date")} {times}",
                "daily" => $"Her gün {times}",
                "weekly" => $"Her hafta {string.Join(", ", Nums(w["weekdays"]).Where(d => d is >= 1 and <= 7).Select(d => Days[d - 1]))} {times}",
                _ => $"Her ay {string.Join(", ", Nums(w["month_days"]).Select(d => d == -1 ? "son gün" : d.ToString()))} {times}",
            },
            ["next_run_at"] = s.Enabled ? NextRun(w, DateTime.UtcNow) : null,
        };
    }

    static string? NextRun(JsonObject w, DateTime now)
    {
        var times = Strs(w["times"]).Select(t => TimeOnly.TryParseExact(t, "HH:mm", out var x) ? x.ToTimeSpan() : TimeSpan.MaxValue).Order().ToList();
        var (wd, md) = (Nums(w["weekdays"]), Nums(w["month_days"]));
        DateTime.TryParse(S(w, "date"), out var once);
        for (var day = now.Date; day < now.Date.AddDays(400); day = day.AddDays(1))
            if (S(w, "type") switch
                {
                    "once" => day == once.Date, "daily" => true,
                    "weekly" => wd.Contains(((int)day.DayOfWeek + 6) % 7 + 1),
                    "monthly" => md.Contains(day.Day) || (md.Contains(-1) && day.AddDays(1).Day == 1), _ => false,
                })
                foreach (var t in times.Where(t => t != TimeSpan.MaxValue && day + t > now))
                    return DateTime.SpecifyKind(day + t, DateTimeKind.Utc).ToString("o");
        return null;
    }

    // ---- approvals and verification codes
    IResult Answer(Dictionary<long, Ask> asks, long id, string state, string? code)
    {
        lock (_gate)
        {
            if (!asks.TryGetValue(id, out var a)) return Err(404, "İstek bulunamadı.");
            (a.State, a.Code) = (state, code);
            Pulse();
            return Ok();
        }
    }

    async Task<IResult> WaitAskAsync(Dictionary<long, Ask> asks, string id, string company, string open, CancellationToken ct)
    {
        Ask? a;
        lock (_gate) a = asks.GetValueOrDefault(long.TryParse(id, out var n) ? n : 0);
        if (a is null || a.Company != company) return Err(404, "İstek bulunamadı.");
        string State() => a.State == open && DateTime.UtcNow > a.Expires ? "expired" : a.State;
        await WaitAsync(() => State() != open ? a : null, _wait, ct);
        lock (_gate) return Results.Json(new JsonObject { ["state"] = State(), ["code"] = State() == "given" ? a.Code : null });
    }

    // ---- commands between devices
    /// <summary>Why a caller of this company may not use the server, or null (then srv is the server).</summary>
    IResult? Refuse(string? serverId, string company, out Device srv)
    {
        if (!_devices.TryGetValue(serverId ?? "", out srv!) || srv.Role != "server") return Err(404, "Sunucu bulunamadı.");
        return AccountOf(srv).Company != company ? Err(403, "Bu sunucuya erişim yetkiniz yok.") : null;
    }

    async Task<IResult> RunAsync(Device from, Account owner, string? serverId, string type, JsonObject payload, CancellationToken ct)
    {
        Cmd cmd;
        lock (_gate)
        {
            if (Refuse(serverId, owner.Company, out var srv) is { } refused) return refused;
            if (!Online(srv)) return Err(503, "Sunucu çevrimdışı.");
            payload["from"] = from.Id;
            payload["owner"] = owner.Uid;
            payload["owner_name"] = owner.Name;
            payload["owner_token"] = OwnerToken(owner);
            cmd = new Cmd { Id = _next++, Type = type, To = srv.Id, Payload = payload };
            _cmds[cmd.Id] = cmd;
            srv.Queue.Add(cmd);
            Pulse();
        }
        try
        {
            await WaitAsync(() => cmd.Done ? cmd : null, _commandWait, ct);
            lock (_gate)
                return !cmd.Done ? Err(504, "Sunucu zamanında yanıt vermedi.")
                    : cmd.Error is not null ? Err(409, cmd.Error)
                    : Results.Json(new JsonObject { ["result"] = cmd.Result?.DeepClone() });
        }
        finally
        {
            lock (_gate)
            {
                _cmds.Remove(cmd.Id);
                foreach (var d in _devices.Values) d.Queue.Remove(cmd);
            }
        }
    }

    // ---- waiting: every change pulses; waiters re-check their condition
    void Pulse()
    {
        lock (_gate)
        {
            var t = _tick;
            _tick = new(TaskCreationOptions.RunContinuationsAsynchronously);
            t.TrySetResult();
        }
    }

    async Task WaitAsync(Func<object?> probe, TimeSpan max, CancellationToken ct)
    {
        var end = DateTime.UtcNow + max;
        while (true)
        {
            Task tick;
            lock (_gate)
            {
                if (probe() is not null) return;
                tick = _tick.Task;
            }
            var left = end - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return;
            await Task.WhenAny(tick, Task.Delay(left, ct));
            ct.ThrowIfCancellationRequested();
        }
    }

    // ---- small helpers
    IResult WithAccount(JsonObject b, Action<Account> change)
    {
        lock (_gate)
        {
            var a = _accounts.FirstOrDefault(x => x.Email.Equals(S(b, "email"), StringComparison.OrdinalIgnoreCase));
            if (a is null) return Err(404, "Hesap yok.");
            change(a);
            Bump(a.Company);
            return Ok();
        }
    }

    static IResult Ok() => Results.Json(new JsonObject { ["ok"] = true });
    static IResult Err(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static JsonArray Arr<T>(IEnumerable<T> xs) => new(xs.Select(x => x as JsonNode ?? JsonSerializer.SerializeToNode(x)).ToArray());
    static string? S(JsonNode? n, string k) => n is JsonObject o && o[k] is JsonValue v ? v.ToString() : null;
    static bool B(JsonNode? n, string k) => n is JsonObject o && o[k] is JsonValue v && v.TryGetValue<bool>(out var x) && x;
    static long? L(JsonNode? n, string k) => n is JsonObject o && o[k] is JsonValue v && v.TryGetValue<double>(out var d) ? (long)d
        : long.TryParse(S(n, k), out var l) ? l : null;
    static List<string> Strs(JsonNode? a) => (a as JsonArray ?? new()).Select(x => x?.ToString() ?? "").ToList();
    static List<int> Nums(JsonNode? a) => Strs(a).Select(x => int.TryParse(x, out var i) ? i : 0).ToList();
}
