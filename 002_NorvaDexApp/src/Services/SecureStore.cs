/*
 * Keeps the signed-in session, the per-e-mail trusted-device tokens, the device's WireGuard key
 * pair, the last chosen server and every user setting as string entries in the platform's secure
 * storage. Each getter reads one named entry and each setter overwrites it. Booleans pass through
 * GetBoolAsync and SetBoolAsync, which store "True" or "False" and fall back to a per-setting
 * default when the entry is missing. List settings are kept either as comma-separated text or, for
 * trusted networks, as a JSON array. The class itself holds no state, so any number of instances
 * see the same values.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace NorvaDex.App.Services;

/// <summary>
/// The app's session, keys and settings, kept in the platform's secure storage (Keystore-backed on
/// Android). Booleans are stored as bool.ToString() text, so BootCompletedReceiver can read
/// unsafe_network_alerts_enabled and launch_at_startup_enabled directly with bool.Parse; a key
/// never written reads as its default.
/// </summary>
public class SecureStore
{
    /// <summary>
    /// These strings are the entry names on the device, so renaming one makes an already saved
    /// value read as missing, which means null or the setting's default.
    /// </summary>
    private const string TokenKey = "auth_token";
    private const string EmailKey = "auth_email";
    private const string TrustedDeviceTokenKeyPrefix = "trusted_device_token_";
    private const string WgPrivateKeyKey = "wg_private_key";
    private const string WgPublicKeyKey = "wg_public_key";
    private const string LastServerIdKey = "last_server_id";
    private const string DidRequestInitialPermissionsKey = "did_request_initial_permissions";
    private const string AutoConnectKey = "auto_connect_enabled";
    // Read by BootCompletedReceiver under exactly these names, missing = enabled.
    private const string UnsafeNetworkAlertsKey = "unsafe_network_alerts_enabled";
    private const string LaunchAtStartupKey = "launch_at_startup_enabled";
    private const string ObfuscatedModeKey = "obfuscated_mode_enabled";
    private const string KillSwitchKey = "kill_switch_enabled";
    private const string AdBlockKey = "ad_block_enabled";
    private const string MinimizeToTrayOnCloseKey = "minimize_to_tray_on_close";
    private const string AlwaysStartMinimizedKey = "always_start_minimized";
    private const string ScheduleEnabledKey = "schedule_enabled";
    private const string ScheduledDaysKey = "scheduled_days";
    private const string ScheduledConnectTimeKey = "scheduled_connect_time";
    private const string ScheduledDisconnectTimeKey = "scheduled_disconnect_time";
    private const string SplitTunnelExclusionsKey = "split_tunnel_exclusions";
    private const string ExcludedAppPackagesKey = "excluded_app_packages";
    private const string TrustedNetworksKey = "trusted_networks";
    private const string TheftAlertSimRemovedKey = "theft_alert_sim_removed_enabled";
    private const string TheftAlertDeviceShutdownKey = "theft_alert_device_shutdown_enabled";
    private const string TheftAlertFailedUnlockKey = "theft_alert_failed_unlock_enabled";
    private const string TheftAlertUninstallProtectionKey = "theft_alert_uninstall_protection_enabled";

    /// <summary>
    /// Resolved through SecureStorage.Default on every access and static, so no instance state sits
    /// between the store and the platform.
    /// </summary>
    private static ISecureStorage Storage => SecureStorage.Default;

    /// <summary>
    /// Null when no session has been stored, or after ClearSession has removed it.
    /// </summary>
    public Task<string?> GetTokenAsync() => Storage.GetAsync(TokenKey);
    public Task SetTokenAsync(string token) => Storage.SetAsync(TokenKey, token);
    public Task SetEmailAsync(string email) => Storage.SetAsync(EmailKey, email);

    /// <summary>
    /// Sign-out: the session's token and e-mail go; the device key pair, the trusted-device tokens
    /// and the settings stay with the install.
    /// </summary>
    public void ClearSession()
    {
        // Remove is synchronous, so ClearSession can stay void; the token and e-mail entries are
        // removed one after the other.
        Storage.Remove(TokenKey);
        Storage.Remove(EmailKey);
    }

    // The login step looks the token up under the typed e-mail and the two-factor step stores it
    // under the server's, so both go through one trimmed, lower-cased key.
    public Task<string?> GetTrustedDeviceTokenAsync(string email) => Storage.GetAsync(TrustedDeviceTokenKey(email));
    public Task SetTrustedDeviceTokenAsync(string email, string token) => Storage.SetAsync(TrustedDeviceTokenKey(email), token);
    private static string TrustedDeviceTokenKey(string email) => TrustedDeviceTokenKeyPrefix + email.Trim().ToLowerInvariant();

    /// <summary>
    /// The private key is written before the public one, as two separate entries, each read back by
    /// its own getter.
    /// </summary>
    public async Task SetWgKeyPairAsync(string privateKey, string publicKey)
    {
        await Storage.SetAsync(WgPrivateKeyKey, privateKey);
        await Storage.SetAsync(WgPublicKeyKey, publicKey);
    }
    public Task<string?> GetWgPrivateKeyAsync() => Storage.GetAsync(WgPrivateKeyKey);
    public Task<string?> GetWgPublicKeyAsync() => Storage.GetAsync(WgPublicKeyKey);

    public Task<string?> GetLastServerIdAsync() => Storage.GetAsync(LastServerIdKey);
    /// <summary>
    /// Guid.ToString() gives the hyphenated 36-character form, and the getter returns that text
    /// unparsed, or null if no server was ever saved.
    /// </summary>
    public Task SetLastServerIdAsync(Guid serverId) => Storage.SetAsync(LastServerIdKey, serverId.ToString());

    /// <summary>
    /// The setter takes no value and always writes true, and this class never writes false, so once
    /// the flag is set it stays set.
    /// </summary>
    public Task<bool> GetDidRequestInitialPermissionsAsync() => GetBoolAsync(DidRequestInitialPermissionsKey, false);
    public Task SetDidRequestInitialPermissionsAsync() => SetBoolAsync(DidRequestInitialPermissionsKey, true);

    /// <summary>
    /// Off unless the user has turned it on.
    /// </summary>
    public Task<bool> GetAutoConnectEnabledAsync() => GetBoolAsync(AutoConnectKey, false);
    public Task SetAutoConnectEnabledAsync(bool enabled) => SetBoolAsync(AutoConnectKey, enabled);
    public Task<bool> GetUnsafeNetworkAlertsEnabledAsync() => GetBoolAsync(UnsafeNetworkAlertsKey, true);
    public Task SetUnsafeNetworkAlertsEnabledAsync(bool enabled) => SetBoolAsync(UnsafeNetworkAlertsKey, enabled);
    public Task<bool> GetLaunchAtStartupEnabledAsync() => GetBoolAsync(LaunchAtStartupKey, true);
    public Task SetLaunchAtStartupEnabledAsync(bool enabled) => SetBoolAsync(LaunchAtStartupKey, enabled);
    public Task<bool> GetObfuscatedModeEnabledAsync() => GetBoolAsync(ObfuscatedModeKey, false);
    public Task SetObfuscatedModeEnabledAsync(bool enabled) => SetBoolAsync(ObfuscatedModeKey, enabled);
    public Task<bool> GetKillSwitchEnabledAsync() => GetBoolAsync(KillSwitchKey, false);
    public Task SetKillSwitchEnabledAsync(bool enabled) => SetBoolAsync(KillSwitchKey, enabled);
    // On by default, as ApiClient.ConnectAsync's adBlockEnabled is.
    public Task<bool> GetAdBlockEnabledAsync() => GetBoolAsync(AdBlockKey, true);
    public Task SetAdBlockEnabledAsync(bool enabled) => SetBoolAsync(AdBlockKey, enabled);
    public Task<bool> GetMinimizeToTrayOnCloseAsync() => GetBoolAsync(MinimizeToTrayOnCloseKey, false);
    public Task SetMinimizeToTrayOnCloseAsync(bool enabled) => SetBoolAsync(MinimizeToTrayOnCloseKey, enabled);
    public Task<bool> GetAlwaysStartMinimizedAsync() => GetBoolAsync(AlwaysStartMinimizedKey, false);
    public Task SetAlwaysStartMinimizedAsync(bool enabled) => SetBoolAsync(AlwaysStartMinimizedKey, enabled);

    /// <summary>
    /// The schedule is stored as four separate entries: this flag, the days, the connect time and
    /// the disconnect time. Reading one does not check the others.
    /// </summary>
    public Task<bool> GetScheduleEnabledAsync() => GetBoolAsync(ScheduleEnabledKey, false);
    public Task SetScheduleEnabledAsync(bool enabled) => SetBoolAsync(ScheduleEnabledKey, enabled);
    /// <summary>Comma-separated day numbers, Sunday = 0.</summary>
    public Task<string?> GetScheduledDaysAsync() => Storage.GetAsync(ScheduledDaysKey);
    /// <summary>
    /// Stored exactly as given, with no check that the text is day numbers, e.g. "1,3,5" for
    /// Monday, Wednesday and Friday.
    /// </summary>
    public Task SetScheduledDaysAsync(string daysCsv) => Storage.SetAsync(ScheduledDaysKey, daysCsv);
    /// <summary>Local wall-clock "HH:mm".</summary>
    public Task<string?> GetScheduledConnectTimeAsync() => Storage.GetAsync(ScheduledConnectTimeKey);
    /// <summary>
    /// Stored without parsing, so the "HH:mm" format is kept only by the callers.
    /// </summary>
    public Task SetScheduledConnectTimeAsync(string time) => Storage.SetAsync(ScheduledConnectTimeKey, time);
    public Task<string?> GetScheduledDisconnectTimeAsync() => Storage.GetAsync(ScheduledDisconnectTimeKey);
    public Task SetScheduledDisconnectTimeAsync(string time) => Storage.SetAsync(ScheduledDisconnectTimeKey, time);

    /// <summary>Comma-separated hosts/CIDRs routed outside the tunnel.</summary>
    public Task<string?> GetSplitTunnelExclusionsAsync() => Storage.GetAsync(SplitTunnelExclusionsKey);
    /// <summary>
    /// Saved verbatim; the getter returns the same text, or null when nothing has been saved.
    /// </summary>
    public Task SetSplitTunnelExclusionsAsync(string csv) => Storage.SetAsync(SplitTunnelExclusionsKey, csv);
    /// <summary>Comma-separated package names of apps that bypass the VPN.</summary>
    public Task<string?> GetExcludedAppPackagesAsync() => Storage.GetAsync(ExcludedAppPackagesKey);
    /// <summary>
    /// Saved verbatim; null from the getter means no app has been excluded yet.
    /// </summary>
    public Task SetExcludedAppPackagesAsync(string csv) => Storage.SetAsync(ExcludedAppPackagesKey, csv);

    // Kept as a JSON array, because an SSID may itself contain commas.
    public async Task<List<string>> GetTrustedNetworksAsync()
    {
        var json = await Storage.GetAsync(TrustedNetworksKey);
        // A missing entry and a stored JSON null both come back as an empty list. Text that is not
        // a JSON string array makes Deserialize throw.
        return json is null ? new List<string>() : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
    }
    /// <summary>
    /// Serialized as a JSON array, e.g. ["Home","Cafe, 2F"], so the comma inside the second SSID
    /// survives the round trip back through the getter.
    /// </summary>
    public Task SetTrustedNetworksAsync(ObservableCollection<string> networks) => Storage.SetAsync(TrustedNetworksKey, JsonSerializer.Serialize(networks));

    /// <summary>
    /// All four theft-alert settings default to off.
    /// </summary>
    public Task<bool> GetTheftAlertSimRemovedEnabledAsync() => GetBoolAsync(TheftAlertSimRemovedKey, false);
    public Task SetTheftAlertSimRemovedEnabledAsync(bool enabled) => SetBoolAsync(TheftAlertSimRemovedKey, enabled);
    public Task<bool> GetTheftAlertDeviceShutdownEnabledAsync() => GetBoolAsync(TheftAlertDeviceShutdownKey, false);
    public Task SetTheftAlertDeviceShutdownEnabledAsync(bool enabled) => SetBoolAsync(TheftAlertDeviceShutdownKey, enabled);
    public Task<bool> GetTheftAlertFailedUnlockEnabledAsync() => GetBoolAsync(TheftAlertFailedUnlockKey, false);
    public Task SetTheftAlertFailedUnlockEnabledAsync(bool enabled) => SetBoolAsync(TheftAlertFailedUnlockKey, enabled);
    public Task<bool> GetTheftAlertUninstallProtectionEnabledAsync() => GetBoolAsync(TheftAlertUninstallProtectionKey, false);
    public Task SetTheftAlertUninstallProtectionEnabledAsync(bool enabled) => SetBoolAsync(TheftAlertUninstallProtectionKey, enabled);

    /// <summary>
    /// A missing entry returns defaultValue. bool.Parse accepts "True" or "False" in any case, and
    /// any other stored text makes it throw FormatException instead of falling back to the default.
    /// </summary>
    private static async Task<bool> GetBoolAsync(string key, bool defaultValue)
    {
        var value = await Storage.GetAsync(key);
        return value is null ? defaultValue : bool.Parse(value);
    }

    /// <summary>
    /// bool.ToString() writes "True" or "False", which is exactly what GetBoolAsync and bool.Parse
    /// read back.
    /// </summary>
    private static Task SetBoolAsync(string key, bool value) => Storage.SetAsync(key, value.ToString());
}
