/*
 * Holds the state kept between runs: relay enrollment and account, the last config fetched from
 * the relay with its admin Policy, subscription details, and local engine preferences. Secrets are
 * stored only in the *Protected strings, which SecretProtector encodes and decodes. SetAgentToken
 * writes through SettingsStore.Update, not through the instance it is called on. The JsonIgnore
 * properties are computed on each read.
 */
using System.Text.Json.Serialization;
using JalnoRo.Core.Account;

namespace JalnoRo.Core;

/// <summary>Everything the app keeps between runs (settings.json in the data folder).</summary>
public sealed class AppSettings
{
    public string? AuthMode { get; set; }
    public string? RelayUrl { get; set; }
    public bool RelayEnabled { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? DeviceRole { get; set; }
    public DateTime? EnrolledAt { get; set; }
    /// <summary>
    /// Kept only in protected form; read it through GetAgentToken.
    /// </summary>
    public string? AgentTokenProtected { get; set; }
    /// <summary>
    /// Protected form, like AgentTokenProtected.
    /// </summary>
    public string? RemoteApiKeyProtected { get; set; }
    public string? ManagedApiKeyProtected { get; set; }
    public string? AccountEmail { get; set; }
    public string? AccountName { get; set; }
    public string? SelectedServerId { get; set; }
    public string? SelectedServerName { get; set; }

    public bool ConfigActive { get; set; }
    public string? ConfigReason { get; set; }
    public long ConfigRev { get; set; } = -1;
    public string? ConfigModel { get; set; }
    public DateTime? ConfigFetchedAt { get; set; }
    public AdminPolicy? Policy { get; set; }
    /// <summary>
    /// Protected form, like AgentTokenProtected.
    /// </summary>
    public string? McpProtected { get; set; }
    public string? IntegrationsProtected { get; set; }
    public string? InstructionsSubscription { get; set; }
    public string? InstructionsDevice { get; set; }
    public long? SubscriptionId { get; set; }
    public string? SubscriptionPackage { get; set; }
    public string? SubscriptionStatus { get; set; }
    public string? SubscriptionRenewsAt { get; set; }
    public string? UsageJson { get; set; }
    /// <summary>
    /// A device-level HideTech flag, separate from Policy.HideTech.
    /// </summary>
    public bool HideTech { get; set; }

    public string? Model { get; set; }
    /// <summary>
    /// Local default mode; AdminPolicy.EffectivePermissionMode prefers an administrator-set mode
    /// over it.
    /// </summary>
    public string PermissionMode { get; set; } = "acceptEdits";
    public string? AppendSystemPrompt { get; set; }
    public string CliChannel { get; set; } = "stable";
    public string? CliVersion { get; set; }
    public string? WorkDir { get; set; }

    /// <summary>
    /// Computed by DeviceRoles.Resolve from the whole settings object, so it need not equal
    /// DeviceRole.
    /// </summary>
    [JsonIgnore] public string Role => DeviceRoles.Resolve(this);
    [JsonIgnore] public bool IsClient => Role == DeviceRoles.Client;
    /// <summary>
    /// Needs both a device id and a stored token, but does not decrypt or check the token.
    /// </summary>
    [JsonIgnore] public bool IsSignedIn => !string.IsNullOrEmpty(DeviceId) && !string.IsNullOrEmpty(AgentTokenProtected);

    /// <summary>
    /// Decrypts on every call; the result is not cached.
    /// </summary>
    public string? GetAgentToken() => SecretProtector.Unprotect(AgentTokenProtected);

    /// <summary>Saves (or with null, forgets) this device's relay token.</summary>
    public static void SetAgentToken(string? token) => SettingsStore.Update(x => x.AgentTokenProtected = SecretProtector.Protect(token));
}
