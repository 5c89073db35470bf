// Stands in for the Java side of wireguard-android's GoBackend (and BackendException): it keeps the one
// tunnel it was asked to bring up, with its configuration, and reports it. wireguard-go itself is stood in
// for by GoBackendDevice, which lists the tunnels running in this process.
using System.Collections.Concurrent;
using Android.Runtime;
using Com.Wireguard.Config;

namespace Com.Wireguard.Android.Backend;

// What wireguard-go runs in this process: tunnel name -> its configuration in wg-quick form.
public static class GoBackendDevice
{
    private static readonly ConcurrentDictionary<string, string> _running = new();

    public static IReadOnlyDictionary<string, string> RunningTunnels => _running;

    internal static void TurnOn(string name, JavaConfig config) => _running[name] = config.ToWgQuickString();

    internal static void TurnOff(string name) => _running.TryRemove(name, out _);
}

internal sealed class JavaGoBackend() : JavaObject("com/wireguard/android/backend/GoBackend")
{
    // wireguard-go's version as the library reports it.
    private const string GoVersion = "0.0.20230223";

    private JavaObject? _context;
    private JavaObject? _currentTunnel;
    private JavaConfig? _currentConfig;

    private static JavaEnumClass States => (JavaEnumClass)JavaVm.FindClass("com/wireguard/android/backend/Tunnel$State");

    public override void Construct(string signature, JavaArgs args)
    {
        if (signature != "(Landroid/content/Context;)V") base.Construct(signature, args);
        _context = args[0];
    }

    public override object? Invoke(string member, JavaArgs args) => member[..member.IndexOf('.')] switch
    {
        "setState" => SetState(args[0]!, args.Get<JavaEnum>(1)!, args.Get<JavaConfig>(2)),
        "getState" => StateOf(args[0]),
        "getRunningTunnelNames" => JavaCollection.Set(_currentTunnel is null ? [] : [NameOf(_currentTunnel)]),
        "getStatistics" => new JavaStatistics(),
        "getVersion" => new JavaString(GoVersion),
        _ => base.Invoke(member, args),
    };

    private JavaEnum StateOf(JavaObject? tunnel) => States[tunnel == _currentTunnel ? "UP" : "DOWN"];

    private JavaEnum SetState(JavaObject tunnel, JavaEnum state, JavaConfig? config)
    {
        var originalState = StateOf(tunnel);
        if (state.Name == "TOGGLE") state = States[originalState.Name == "UP" ? "DOWN" : "UP"];
        if (state == originalState && tunnel == _currentTunnel && config == _currentConfig) return originalState;

        if (state.Name == "UP")
        {
            var (originalTunnel, originalConfig) = (_currentTunnel, _currentConfig);
            if (_currentTunnel is not null) SetStateInternal(_currentTunnel, null, States["DOWN"]);
            try
            {
                SetStateInternal(tunnel, config, state);
            }
            catch (JavaException)
            {
                if (originalTunnel is not null) SetStateInternal(originalTunnel, originalConfig, States["UP"]);
                throw;
            }
        }
        else if (state.Name == "DOWN" && tunnel == _currentTunnel)
        {
            SetStateInternal(tunnel, null, state);
        }

        return StateOf(tunnel);
    }

    private void SetStateInternal(JavaObject tunnel, JavaConfig? config, JavaEnum state)
    {
        if (state.Name == "UP")
        {
            if (config is null) throw BackendException("TUNNEL_MISSING_CONFIG");
            if (global::Android.Net.VpnService.Prepare((global::Android.Content.Context)_context!.Peer!) is not null) throw BackendException("VPN_NOT_AUTHORIZED");
            // Unlike the library, turning a tunnel on here creates no VPN interface and starts no
            // wireguard-go device; it only records the configuration. So a missing configuration
            // and missing VPN consent are the only failures, and none of the library's start-up or
            // activation errors can occur.
            GoBackendDevice.TurnOn(NameOf(tunnel), config);
            (_currentTunnel, _currentConfig) = (tunnel, config);
        }
        else
        {
            GoBackendDevice.TurnOff(NameOf(tunnel));
            (_currentTunnel, _currentConfig) = (null, null);
        }

        (tunnel.Peer as ITunnel)?.OnStateChange(JavaVm.GetPeer<ITunnel.State>(JavaVm.NewObject(state), JniHandleOwnership.TransferLocalRef)!);
    }

    // tunnel.getName(), answered by the managed object that implements Tunnel.
    private static string NameOf(JavaObject tunnel) => ((ITunnel)tunnel.Peer!).Name;

    private static JavaException BackendException(string reason)
    {
        var reasons = (JavaEnumClass)JavaVm.FindClass("com/wireguard/android/backend/BackendException$Reason");
        return new JavaException(new JavaBackendException { Reason = reasons[reason], Format = new JavaArray("[Ljava/lang/Object;", []) });
    }
}

internal sealed class JavaBackendException() : JavaThrowable("com/wireguard/android/backend/BackendException")
{
    public JavaEnum? Reason { get; set; }

    public JavaArray? Format { get; set; }

    public override void Construct(string signature, JavaArgs args)
    {
        if (signature != "(Lcom/wireguard/android/backend/BackendException$Reason;[Ljava/lang/Object;)V") base.Construct(signature, args);
        (Reason, Format) = (args.Get<JavaEnum>(0), args.Get<JavaArray>(1));
    }

    public override object? Invoke(string member, JavaArgs args) => member[..member.IndexOf('.')] switch
    {
        "getReason" => Reason,
        "getFormat" => Format,
        _ => base.Invoke(member, args),
    };
}

// Transfer statistics of the running tunnel: nothing to count, as no traffic passes through the stand-in.
internal sealed class JavaStatistics() : JavaObject("com/wireguard/android/backend/Statistics");
