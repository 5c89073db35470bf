using Android.Content;

namespace NorvaDex.App.Platforms.Android;

/// <summary>
/// The "SIM card removed" theft alert: Android broadcasts every SIM state change, and a SIM that is gone reports
/// ABSENT. The alert is sent only while its setting (DeviceSecurityPage) is on.
/// </summary>
[BroadcastReceiver(Enabled = true, Exported = true)]
[global::Android.App.IntentFilter(new[] { ActionSimStateChanged })]
public class SimStateChangedReceiver : BroadcastReceiver
{
    private const string ActionSimStateChanged = "android.intent.action.SIM_STATE_CHANGED";

    public override void OnReceive(Context? context, Intent? intent)
    {
        if (intent?.Action != ActionSimStateChanged || intent.GetStringExtra("ss") != "ABSENT")
            return;

        _ = TheftProtectionDeviceAdminReceiver.SendTheftAlertAsync("sim_removed", "The SIM card was removed from this device.",
            store => store.GetTheftAlertSimRemovedEnabledAsync());
    }
}
