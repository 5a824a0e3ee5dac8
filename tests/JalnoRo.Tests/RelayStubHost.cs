using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JalnoRo.Core;
using JalnoRo.Core.Account;
using JalnoRo.Core.Relay;

namespace JalnoRo.Tests;

/// <summary>
/// The relay stand-in (stubs/Relay) running inside this test process, started once per test run on
/// 127.0.0.1. Accounts are added per test with fresh e-mails and start unpaid; <see cref="Pay"/> pays.
/// </summary>
public static class RelayStubHost
{
    public const string Password = "sifre-123";
    static readonly Lazy<string> Base = new(() => RelayStub.RelayStub.StartAsync("--wait-seconds", "3").GetAwaiter().GetResult().Url);
    static readonly HttpClient Web = new();
    static int _n;

    /// <summary>http://127.0.0.1:PORT (update manifests at /jalnoro/update.php?channel=…).</summary>
    public static string BaseUrl => Base.Value;

    public static string RelayUrl => BaseUrl + "/jalnoro/relay.php";

    /// <summary>Starts the stand-in (once) and sets JALNORO_RELAY_URL to it; returns the relay URL.</summary>
    public static string Start()
    {
        Environment.SetEnvironmentVariable("JALNORO_RELAY_URL", RelayUrl);
        return RelayUrl;
    }

    /// <summary>Adds an unpaid account with a fresh e-mail and returns the e-mail.</summary>
    public static string AddAccount(string name = "Test Kullanıcı", string? packages = null, string? company = null, string password = Password)
    {
        var email = $"t{Interlocked.Increment(ref _n)}-{Environment.ProcessId}@test.local";
        Post("/stub/accounts", new() { ["account"] = $"{email}:{password}:{name}:{packages}:{company}" });
        return email;
    }

    /// <summary>The test's own payment: marks the account paid (config.active = true).</summary>
    public static void Pay(string email) => Post("/stub/pay", new() { ["email"] = email });

    /// <summary>A test-only route of the stand-in (/stub/…): pay, accounts, config, revoke, approvals/{id}, codes/{id}, release.</summary>
    public static JsonNode? Post(string path, JsonObject body)
    {
        using var r = Web.PostAsJsonAsync(BaseUrl + path, body).GetAwaiter().GetResult();
        r.EnsureSuccessStatusCode();
        return JsonNode.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>What the stand-in recorded: notifications, guard, mcp_status, onboard.</summary>
    public static JsonNode Log() => JsonNode.Parse(Web.GetStringAsync(BaseUrl + "/stub/log").GetAwaiter().GetResult())!;

    /// <summary>
    /// Signs this test process in as a server through JalnoRoAccount.LoginAsync (JALNORO_RELAY_URL set
    /// first): a fresh paid account unless one is given. Returns the account's e-mail.
    /// </summary>
    public static async Task<string> SignInServerAsync(string? email = null, string password = Password)
    {
        Start();
        if (email is null) Pay(email = AddAccount());
        DeviceRoles.Write(DeviceRoles.Server, "Test sunucusu");
        var r = await JalnoRoAccount.LoginAsync(email, password, null, "Test sunucusu", "1.0.0");
        return r.Ok ? email : throw new InvalidOperationException(r.Error);
    }

    /// <summary>
    /// Signs another device of the account in (not this process's settings) and returns its client,
    /// e.g. a client device that sends commands to a server.
    /// </summary>
    public static async Task<(RelayClient Client, string DeviceId)> DeviceAsync(string email, string role = "client",
        string machine = "test-client", string password = Password)
    {
        var r = await RelayClient.LoginAsync(RelayUrl, new JsonObject
        {
            ["email"] = email, ["password"] = password, ["name"] = machine, ["machine_id"] = machine, ["role"] = role,
        }, CancellationToken.None);
        var id = Json.Str(r, "device_id")!;
        var s = new AppSettings { RelayUrl = RelayUrl, DeviceId = id, AgentTokenProtected = SecretProtector.Protect(Json.Str(r, "agent_token")) };
        return (RelayClient.ForAccount(s)!, id);
    }
}
