using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using JalnoRo.Core.Relay;
using JalnoRo.Core.Team;
using JalnoRo.Core.Update;

namespace JalnoRo.Core.Account;

/// <summary>
/// jalnoRo hesap girişi/çıkışı ve ortak yapılandırmayı (ekip çerçevesi) çeker.
/// e-posta+şifre tek seferlik gönderilip düşürülür; cihaz jetonu korumalı
/// depolanır (SettingsStore).
/// </summary>
public static class JalnoRoAccount
{
    public const string DefaultRelayUrl = "https://portal.example/jalnoro/relay.php";
    public const string SubscribeUrl = "https://portal.example/jalnoro#paketler";
    public const string ForgotPasswordUrl = "https://portal.example/m/login";

    // Aynı makine aynı kimliği versin: kayıt defteri MachineGuid (yoksa
    // makine adı) özetlenir.
    public static string MachineId()
    {
        string guid;
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value falls back to the machine name, so the ID
            // changes if the machine is renamed.
            guid = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch
        {
            guid = Environment.MachineName;
        }
        // The "jalnoro|" prefix keeps this hash distinct from any other SHA-256 of the same
        // MachineGuid; the result is always 64 lowercase hex characters, so it is stable across
        // runs on one machine.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("jalnoro|" + guid))).ToLowerInvariant();
    }

    public static JsonObject DeviceInfo(string appVersion, AppSettings s) => new()
    {
        ["host"] = Environment.MachineName,
        ["user"] = Environment.UserName,
        ["os"] = Setup.SystemRequirements.OsDescription,
        ["app_version"] = appVersion,
        ["cli_version"] = s.CliVersion,
    };

    /// <summary>
    /// jalnoRo hesabına giriş. Sonuç: ok=false + needSubs (çok hesap → seçim),
    /// ok=false + error (hatalı giriş/limit) veya ok=true (+servers=sunucular,
    /// needServer=sunucu seçilmemiş). Şifre diske yazılmaz.
    /// </summary>
    public static async Task<LoginOutcome> LoginAsync(string email, string password,
        long? subscriptionId, string deviceName, string appVersion, CancellationToken ct = default)
    {
        var s = SettingsStore.Load();
        // JALNORO_RELAY_URL (http loopback only) points tests and local runs at a relay on this machine.
        var local = UpdateService.LoopbackSetting("JALNORO_RELAY_URL");
        var relay = local ?? (string.IsNullOrWhiteSpace(s.RelayUrl) ? DefaultRelayUrl : s.RelayUrl);
        // A stored relay that fails the trust check is replaced by the default here, and that
        // default is what gets persisted after a successful login.
        if (local is null && !UpdateService.IsTrustedUrl(relay)) relay = DefaultRelayUrl; // güvenilmeyen relay adresi varsayılana döner

        // Öncül doğrulama: e-posta ve şifre boş mu, uzunluk limitleri aşılmış mı?
        if (string.IsNullOrWhiteSpace(email) || email.Length > 190 || password.Length == 0 || password.Length > 256)
            return new LoginOutcome(false, "E-posta veya şifre geçersiz.");

        var body = new JsonObject
        {
            ["email"] = email.Trim(),
            ["password"] = password,
            ["name"] = string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim(),
            ["machine_id"] = MachineId(),
            ["role"] = s.Role,
            ["info"] = DeviceInfo(appVersion, s),
        };
        // Only a positive ID is sent; null, zero or negative means no package has been chosen yet.
        if (subscriptionId is > 0) body["subscription_id"] = subscriptionId;

        JsonNode obj;
        try { obj = await RelayClient.LoginAsync(relay, body, ct); }
        catch (RelayException rx) { return new LoginOutcome(false, rx.Message); }
        catch (Exception ex) { return new LoginOutcome(false, "Sunucuya bağlanılamadı: " + ex.Message); }

        // Çok hesap: paket seçimi gerekli; kimlik bilgisi saklanmadı.
        if (obj["need_subscription"]?.GetValue<bool>() == true)
        {
            // A missing or non-array "subscriptions" yields an empty list, and then NeedsChoice is
            // false even though Ok is also false.
            var subs = (obj["subscriptions"] as JsonArray) ?? new JsonArray();
            var choices = subs.Select(x => new SubscriptionChoice(
                Json.Num(x, "id") is { } cid ? (long)cid : 0,
                Json.Str(x, "package") ?? "jalnoRo",
                Json.Str(x, "status") ?? "",
                Json.Num(x, "devices") is { } d ? (int)d : 0,
                Json.Num(x, "max_devices") is { } m ? (int)m : 1)).ToList();
            return new LoginOutcome(false, Json.Str(obj, "error"), Choices: choices);
        }

        var deviceId = Json.Str(obj, "device_id");
        var token = Json.Str(obj, "agent_token");
        // Both values are required before anything is saved; otherwise the settings keep the
        // previous session untouched.
        if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(token))
            return new LoginOutcome(false, "Sunucu yanıtı eksik.");

        SettingsStore.Update(x =>
        {
            x.RelayUrl = relay; // güvenilir adres kalıcılaşır
            x.AuthMode = "jalnoro";
            x.DeviceId = deviceId;
            // Reads back the name actually sent, so the trimmed or machine-name fallback is what
            // gets stored.
            x.DeviceName = Json.Str(body, "name") ?? Environment.MachineName;
            x.AgentTokenProtected = SecretProtector.Protect(token);
            // The API key may be absent; it is passed to Protect as is.
            x.RemoteApiKeyProtected = SecretProtector.Protect(Json.Str(obj, "api_key"));
            x.RelayEnabled = true;
            x.EnrolledAt = DateTime.UtcNow;
            x.AccountEmail = Json.Str(obj["account"], "email") ?? email.Trim();
            x.AccountName = Json.Str(obj["account"], "name");
            // Applied inside the same update, so a config that carries a device name overrides the
            // name stored just above.
            ApplyConfig(x, obj["config"]);
        });
        var servers = ServerInfo.ParseList(obj["servers"]);
        // Checks the role from the settings loaded before the update; the update does not change
        // the role.
        if (s.IsClient) KeepValidSelection(servers); // yerel müşteri rolünde (Full GUI)
        // Ekip bilgisini (paylaşım tercihi + ortak proje uygulama) okuma
        // anahtarıyla hemen çek — sayfa/daemon döngüsü sonraya sarkmasın
        using (var tc = RelayClient.ForAccount(SettingsStore.Load()))
            if (tc != null)
                await RefreshTeamAsync(tc, ct);
        Log.Info($"jalnoRo hesabıyla giriş yapıldı: {email.Trim()} (cihaz {deviceId}, rol {s.Role})");
        return new LoginOutcome(true, null, Servers: servers);
    }

    /// <summary>
    /// Seçili uzak sunucu artık listede yoksa (silinmiş/iptal) temizlenir;
    /// tek seçenek varsa otomatik seçilir.
    /// </summary>
    public static void KeepValidSelection(IReadOnlyList<ServerInfo> servers)
    {
        var self = SettingsStore.Load().DeviceId;
        // The device's own ID is excluded so it can never select itself as its remote server.
        var usable = servers.Where(x => x.Id != self).ToList();
        SettingsStore.Update(x =>
        {
            var cur = usable.FirstOrDefault(v => v.Id == x.SelectedServerId);
            // An invalid selection is cleared to null unless exactly one usable server remains, in
            // which case that one is picked.
            if (cur == null && usable.Count == 1) cur = usable[0];
            x.SelectedServerId = cur?.Id;
            x.SelectedServerName = cur?.Name;
        });
    }

    /// <summary>
    /// Hesabın kayıtlı Dağıtıcı cihazlarını getirir (arayüz çoklu-uzak
    /// sunucu seçtirir). Hata olursa istisna (üst çağıran bildirir).
    /// </summary>
    public static async Task<List<ServerInfo>> GetServersAsync(CancellationToken ct = default)
    {
        using var client = RelayClient.ForAccount(SettingsStore.Load())
                           ?? throw new InvalidOperationException("Önce giriş yapın.");
        var list = await client.GetServersAsync(ct);
        // Silinen uzak host seçimde kalmasın.
        if (SettingsStore.Load().IsClient) KeepValidSelection(list);
        return list;
    }

    /// <summary>Hesabın şirketleri ve kalıcı rolleri (Yayıncı şirket seçtirir).</summary>
    public static async Task<JsonArray> GetCompaniesAsync(CancellationToken ct = default)
    {
        using var client = RelayClient.ForAccount(SettingsStore.Load())
                           ?? throw new InvalidOperationException("Önce giriş yapın.");
        return await client.GetCompaniesAsync(ct);
    }

    /// <summary>
    /// Cihaz rolünü değiştirir; sunucu rolüne geçince uzak host seçimi
    /// temizlenir. Hesaptaki sunucu listesini döndürür.
    /// </summary>
    public static async Task<List<ServerInfo>> SetRoleAsync(string role, string? name,
        CancellationToken ct = default)
    {
        role = DeviceRoles.Normalize(role);
        var s = SettingsStore.Load();
        var servers = new List<ServerInfo>();
        // Without an account client the role still changes locally and an empty list is returned.
        using (var client = RelayClient.ForAccount(s))
            if (client != null) servers = await client.SetRoleAsync(role, name, ct);
        DeviceRoles.Write(role, name ?? DeviceRoles.InstallerName());
        SettingsStore.Update(x =>
        {
            if (!string.IsNullOrWhiteSpace(name)) x.DeviceName = name.Trim();
            if (role == "server")
            {
                x.SelectedServerId = null;
                x.SelectedServerName = null;
                // Relay stays on only while signed in, since the host role needs a live device
                // session.
                x.RelayEnabled = x.IsSignedIn; // artık sunucu: bu cihaz host
            }
        });
        Log.Info("Cihaz rolü: " + role + (name != null ? " (" + name + ")" : ""));
        return servers;
    }

    /// <summary>
    /// Sunucudan cihaz yapılandırmasını çeker (aktiflik, anahtar, model).
    /// Yalnız oturum açıksa anlamlı; değilse false.
    /// </summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    public static async Task<bool> RefreshConfigAsync(CancellationToken ct = default, bool waitForLock = false)
    {
        var s = SettingsStore.Load();
        if (!s.IsSignedIn) return false;
        // Daemon, GUI açılışı ve elle yenileme aynı anda çalışabilir;
        // yenileme tek noktadan yapılsın.
        if (!await RefreshLock.WaitAsync(waitForLock ? TimeSpan.FromSeconds(30) : TimeSpan.Zero, ct))
            return true; // başka bir denetim taze tutuyor
        try
        {
            JsonNode cfg;
            using (var client = RelayClient.ForAccount(s))
            {
                // Returning inside the try still runs the finally, so the lock is always released.
                if (client == null) return false; // sunucu rolü: kendi anahtarımız
                cfg = await client.GetConfigAsync(ct);
                SettingsStore.Update(x => ApplyConfig(x, cfg));
                await RefreshTeamAsync(client, ct);
                // MCP kataloğunu arka planda eşitle.
                if (Mcp.McpManager.IsInstaller) _ = Task.Run(() => Mcp.McpManager.SyncAsync());
                return true;
            }
        }
        catch (RelayException rx) when (rx.StatusCode == 401)
        {
            // Sunucu bu cihaz oturumunu iptal etmiş (yönetici cihazı
            // uzaktan sildi, şifre değişti, hesap devredildi): cihaz
            // yapılandırması kesin sonuçtur, yeniden girişe bırak.
            Log.Warn("jalnoRo cihaz oturumu sunucuda iptal edilmiş: " + rx.Message);
            SettingsStore.Update(x => ClearSession(x, "Cihaz bağlantısı yönetici tarafından kaldırıldı. Yeniden giriş yapın."));
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("jalnoRo yapılandırması alınamadı: " + ex.Message);
            return false; // ağ/sunucu hatası: kalıcı yapılandırmaya dokunma
        }
        finally { RefreshLock.Release(); }
    }

    /// <summary>
    /// Never throws: any failure, including cancellation, is logged and swallowed, so login and
    /// refresh continue without team data.
    /// </summary>
    public static async Task RefreshTeamAsync(RelayClient client, CancellationToken ct = default)
    {
        try
        {
            var t = await client.GetTeamAsync(ct);
            if (t["team"] is JsonNode team)
            {
                // Owner migration runs only in the server role and only when the team JSON parses
                // into an access object.
                TeamStore.Save(team, Json.Bool(t, "share_all"));
                if (SettingsStore.Load().Role == "server" &&
                    TeamAccess.FromJson(team) is { } own)
                    TeamStore.MigrateOwners(own);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Ekip bilgisi alınamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Çıkış: sunucuda cihaz silinir, yerel oturum ve yapılandırma temizlenir.
    /// </summary>
    public static async Task LogoutAsync(CancellationToken ct = default)
    {
        var s = SettingsStore.Load();
        try
        {
            using var client = RelayClient.ForAccount(s);
            if (client != null) await client.LogoutAsync(ct);
        }
        catch (Exception ex) { Log.Warn("Sunucuda çıkış yapılamadı: " + ex.Message); }
        // Local cleanup runs even when the server call failed, so the device always ends up signed
        // out locally.
        SettingsStore.Update(x => ClearSession(x, null));
        Log.Info("jalnoRo hesabından çıkış yapıldı.");
    }

    /// <summary>
    /// Cihaz oturumunu (jeton + aktiflik + yapılandırma + ekip çerçevesi)
    /// yerelden temizler. Çıkışta ve sunucunun reddettiği (401) cihazda kullanılır.
    /// </summary>
    private static void ClearSession(AppSettings x, string? reason)
    {
        TeamStore.Clear();
        x.DeviceId = null;
        x.AgentTokenProtected = null;
        x.RemoteApiKeyProtected = null;
        x.ManagedApiKeyProtected = null;
        x.RelayEnabled = false;
        x.ConfigActive = false;
        x.ConfigReason = reason;
        // -1 is below any rev that ApplyConfig can store from a missing value (0), so the first
        // fetch after a new login is never treated as unchanged.
        x.ConfigRev = -1;
        x.InstructionsSubscription = null;
        x.InstructionsDevice = null;
        x.ConfigModel = null;
        x.Policy = null;
        x.McpProtected = null;
        x.IntegrationsProtected = null;
        x.UsageJson = null;
    }

    /// <summary>Cihaz yapılandırması (relay /device-config) → AppSettings.</summary>
    public static void ApplyConfig(AppSettings x, JsonNode? cfg)
    {
        // A null config leaves every field as it was, including ConfigFetchedAt.
        if (cfg == null) return;
        var managedKey = Json.Str(cfg, "anthropic_key");
        // A missing "active" counts as inactive; a non-boolean value throws out of GetValue.
        x.ConfigActive = cfg["active"]?.GetValue<bool>() ?? false;
        x.ConfigReason = Json.Str(cfg, "reason");
        x.ConfigRev = (long)(Json.Num(cfg, "rev") ?? 0);
        x.ConfigModel = Json.Str(cfg, "model");
        x.Policy = AdminPolicy.FromJson(cfg["policy"]);
        // Empty or absent arrays store null rather than an encrypted "[]".
        x.McpProtected = cfg["mcp"] is JsonArray mj && mj.Count > 0
            ? SecretProtector.Protect(mj.ToJsonString()) : null;
        x.IntegrationsProtected = cfg["integrations"] is JsonArray ij && ij.Count > 0
            ? SecretProtector.Protect(ij.ToJsonString()) : null;
        x.ManagedApiKeyProtected = string.IsNullOrEmpty(managedKey)
            ? null : SecretProtector.Protect(managedKey);
        x.InstructionsSubscription = Json.Str(cfg["instructions"], "subscription");
        x.InstructionsDevice = Json.Str(cfg["instructions"], "device");
        var sub = cfg["subscription"];
        x.SubscriptionId = Json.Num(sub, "id") is { } sid ? (long)sid : null;
        x.SubscriptionPackage = Json.Str(sub, "package");
        x.SubscriptionStatus = Json.Str(sub, "status");
        x.SubscriptionRenewsAt = Json.Str(sub, "renews_at");
        x.UsageJson = cfg["usage"]?.ToJsonString();
        var dev = cfg["device"]; // sunucu adı değiştirmiş olabilir
        // An empty or blank name from the server never overwrites the local device name.
        if (!string.IsNullOrWhiteSpace(Json.Str(dev, "name")))
            x.DeviceName = Json.Str(dev, "name")!;
        x.ConfigFetchedAt = DateTime.UtcNow;
    }
}
