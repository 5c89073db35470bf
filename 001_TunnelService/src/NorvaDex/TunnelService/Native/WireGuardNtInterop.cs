using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace NorvaDex.TunnelService.Native;

/// <summary>
/// Calls WireGuardNT's wireguard.dll directly to create and configure the WireGuard
/// adapter in-process.
///
/// WireGuardNT's structs have alignment padding between fields and wireguard.dll
/// expects that layout, so these are modeled with explicit offsets.
/// </summary>
internal static partial class WireGuardNtInterop
{
    private const string DllName = "wireguard.dll";
    private const string AdapterName = "NorvaDex";

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr WireGuardCreateAdapter(string name, string tunnelType, in Guid requestedGuid);

    [DllImport(DllName, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr WireGuardOpenAdapter(string name);

    [DllImport(DllName)]
    private static extern void WireGuardCloseAdapter(IntPtr adapter);

    [DllImport(DllName, SetLastError = true)]
    private static unsafe extern bool WireGuardSetConfiguration(IntPtr adapter, byte* config, uint bytes);

    [DllImport(DllName, SetLastError = true)]
    private static extern bool WireGuardSetAdapterState(IntPtr adapter, AdapterState state);

    [DllImport(DllName)]
    private static extern void WireGuardGetAdapterLUID(IntPtr adapter, out ulong luid);

    [DllImport("iphlpapi.dll")]
    private static extern uint ConvertInterfaceLuidToIndex(in ulong interfaceLuid, out uint interfaceIndex);

    private const string KillSwitchGroup = "NorvaDex-KillSwitch";

    /// <summary>
    /// Everything Disconnect() needs later — the underlying adapter handle plus the
    /// host/route/firewall/split-tunnel/IPv6 state captured at Connect() time.
    /// </summary>
    public sealed record TunnelHandle(
        IntPtr Adapter,
        string ServerIp,
        IReadOnlyList<string> Ipv6DisabledAdapters,
        IReadOnlyList<string> SplitTunnelExclusions,
        bool KillSwitchEnabled);

    /// <summary>
    /// True if the bundled wireguard.dll is present. Cheap, filesystem-only check.
    /// </summary>
    public static bool NativeBinaryPresent()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Native", DllName);
        return File.Exists(path);
    }

    // Debug breadcrumb trail — records how far each Connect()/Disconnect() step gets,
    // written under ProgramData so it resolves the same regardless of the service's
    // own profile environment variables.
    private static readonly string DebugLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorvaDex", "tunnel-debug.log");

    private static void LogStep(Stopwatch sw, string step)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DebugLogPath)!);
            File.AppendAllText(DebugLogPath, $"{DateTime.Now:HH:mm:ss.fff} [+{sw.ElapsedMilliseconds,6}ms] {step}{Environment.NewLine}");
        }
        catch { }
    }

    private static void EnsureLibraryLoaded()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Native", DllName);
        if (!File.Exists(path))
            throw new InvalidOperationException("wireguard.dll is missing from this install.");

        // Load explicitly by path rather than relying on the DLL search path.
        NativeLibrary.Load(path);
    }

    public static TunnelHandle Connect(
        TunnelConfig config,
        bool killSwitchEnabled,
        IReadOnlyList<string> splitTunnelExclusions)
    {
        var sw = Stopwatch.StartNew();
        LogStep(sw, "Connect() start");

        splitTunnelExclusions ??= Array.Empty<string>();

        EnsureLibraryLoaded();
        LogStep(sw, "NativeLibrary.Load done");

        // Captured before bringing the tunnel up, while the original default route
        // is still in place.
        var (originalGateway, originalIfIndex) = GetOriginalDefaultRoute();
        LogStep(sw, $"GetOriginalDefaultRoute done (gateway={originalGateway}, ifIndex={originalIfIndex})");
        // Only the text before the first ':' is used, so the endpoint must be an IPv4 literal with
        // a port. A hostname or a bracketed IPv6 endpoint makes IPAddress.Parse throw, and IPv6
        // has been disabled by this point.
        var serverIp = IPAddress.Parse(config.ServerEndpoint.Split(':')[0].Trim()).ToString();

        // IPv6 doesn't get tunneled — disable it on the physical adapters for this
        // tunnel's lifetime.
        var disabledIpv6Adapters = DisableIPv6OnPhysicalAdapters();
        LogStep(sw, $"DisableIPv6OnPhysicalAdapters done ({disabledIpv6Adapters.Count} adapters)");

        // The adapter can still be present from a previous run; reuse it if so.
        var adapter = WireGuardOpenAdapter(AdapterName);
        LogStep(sw, $"WireGuardOpenAdapter done (found existing: {adapter != IntPtr.Zero})");
        var createdNew = adapter == IntPtr.Zero;
        var createError = 0;
        if (createdNew)
        {
            adapter = WireGuardCreateAdapter(AdapterName, "WireGuard", Guid.NewGuid());
            // Read before LogStep: its file I/O overwrites the last error.
            createError = Marshal.GetLastWin32Error();
            LogStep(sw, "WireGuardCreateAdapter done");
        }

        // This covers both a failed open followed by a failed create. IPv6 is already off at this
        // point, so it is turned back on before throwing.
        if (adapter == IntPtr.Zero)
        {
            RestoreIPv6(disabledIpv6Adapters);
            throw new InvalidOperationException($"WireGuardCreateAdapter failed (error {createError}).");
        }

        var addedSplitRoutes = new List<string>();
        try
        {
            ApplyConfiguration(adapter, config);
            LogStep(sw, "ApplyConfiguration done");

            if (!WireGuardSetAdapterState(adapter, AdapterState.Up))
                throw new InvalidOperationException($"WireGuardSetAdapterState failed (error {Marshal.GetLastWin32Error()}).");
            LogStep(sw, "WireGuardSetAdapterState(Up) done");

            AssignIpAddress(AdapterName, config);
            LogStep(sw, "AssignIpAddress done");
            ConfigureRouting(adapter, serverIp, originalGateway, originalIfIndex);
            LogStep(sw, "ConfigureRouting done");
            SetDns(AdapterName, config);
            LogStep(sw, "SetDns done");

            foreach (var cidr in splitTunnelExclusions)
            {
                // A false return means the CIDR did not parse and no route was added, so it is
                // kept out of the handle and is not deleted later.
                if (AddSplitTunnelRoute(cidr, originalGateway, originalIfIndex))
                    addedSplitRoutes.Add(cidr);
            }
            LogStep(sw, "Split tunnel routes done");

            if (killSwitchEnabled)
            {
                EnableKillSwitch(serverIp);
                LogStep(sw, "EnableKillSwitch done");
            }
        }
        catch (Exception ex)
        {
            // The unwind runs in roughly reverse order of setup, and only split routes that were
            // actually added are removed. DisableKillSwitch runs even if the kill switch was never
            // enabled, because removing a group that does not exist is silenced.
            LogStep(sw, "FAILED: " + ex.GetType().Name + ": " + ex.Message);
            foreach (var cidr in addedSplitRoutes)
                RemoveSplitTunnelRoute(cidr);
            RunRoute($"delete {serverIp}");
            DisableKillSwitch();
            RestoreIPv6(disabledIpv6Adapters);
            // The adapter is closed whether it was reused or newly created, so a failed connect
            // leaves no adapter handle open.
            WireGuardCloseAdapter(adapter);
            throw;
        }

        LogStep(sw, "Connect() success");
        return new TunnelHandle(adapter, serverIp, disabledIpv6Adapters, addedSplitRoutes, killSwitchEnabled);
    }

    /// <summary>
    /// Disconnect path used when the in-memory TunnelHandle from Connect() is gone —
    /// the adapter is reopened by name and torn down using the persisted state.
    /// </summary>
    public static void DisconnectByName(PersistedTunnelStateData state)
    {
        EnsureLibraryLoaded();
        // No adapter by that name means there is nothing to close (WireGuardCloseAdapter ignores a
        // null handle); the persisted firewall, route and IPv6 state is still undone.
        var adapter = WireGuardOpenAdapter(AdapterName);
        Disconnect(new TunnelHandle(
            adapter,
            state.ServerIp,
            state.Ipv6DisabledAdapters,
            state.SplitTunnelExclusions,
            state.KillSwitchEnabled));
    }

    public static void Disconnect(TunnelHandle handle)
    {
        var sw = Stopwatch.StartNew();
        LogStep(sw, "Disconnect() start");

        // The kill switch is removed first, so the teardown commands and any traffic after the
        // tunnel goes away are not blocked by the Block All rule.
        DisableKillSwitch();
        LogStep(sw, "DisableKillSwitch done");

        foreach (var cidr in handle.SplitTunnelExclusions)
            RemoveSplitTunnelRoute(cidr);
        LogStep(sw, "RemoveSplitTunnelRoute(s) done");

        // This removes the /32 host route to the server that ConfigureRouting added. The /1 routes
        // are bound to the tunnel interface and are not deleted here.
        if (IPAddress.TryParse(handle.ServerIp, out var serverAddress))
            RunRoute($"delete {serverAddress}");
        LogStep(sw, "route delete done");

        WireGuardCloseAdapter(handle.Adapter);
        LogStep(sw, "WireGuardCloseAdapter done");

        RestoreIPv6(handle.Ipv6DisabledAdapters);
        LogStep(sw, "Disconnect() success");
    }

    // --- Kill switch -------------------------------------------------------------

    private static void EnableKillSwitch(string serverIp)
    {
        // Existing rules in the group are cleared first, so reconnecting does not stack duplicate
        // Allow or Block rules.
        RunPowerShell($"Remove-NetFirewallRule -Group '{KillSwitchGroup}' -ErrorAction SilentlyContinue");
        RunPowerShell(
            $"New-NetFirewallRule -Group '{KillSwitchGroup}' " +
            $"-DisplayName 'NorvaDex Kill Switch - Allow Tunnel' " +
            $"-Direction Outbound -InterfaceAlias '{AdapterName}' -Action Allow -Enabled True | Out-Null");
        // Windows Firewall gives block rules precedence over allow rules that match, so the Block
        // rule leaves out the tunnel adapter and the server address that carries its packets.
        var server = BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(serverIp).GetAddressBytes());
        RunPowerShell(
            $"New-NetFirewallRule -Group '{KillSwitchGroup}' " +
            $"-DisplayName 'NorvaDex Kill Switch - Block All' " +
            $"-Direction Outbound -InterfaceAlias (Get-NetAdapter | Where-Object Name -ne '{AdapterName}').Name " +
            $"-RemoteAddress 0.0.0.0-{Ipv4(server - 1)},{Ipv4(server + 1)}-255.255.255.255 -Action Block -Enabled True | Out-Null");
    }

    private static string Ipv4(uint address) => new IPAddress((uint)IPAddress.HostToNetworkOrder((int)address)).ToString();

    private static void DisableKillSwitch()
    {
        RunPowerShell($"Remove-NetFirewallRule -Group '{KillSwitchGroup}' -ErrorAction SilentlyContinue");
    }

    // --- Split tunnel (excluded-from-VPN subnets) --------------------------------

    private static bool AddSplitTunnelRoute(string cidr, string originalGateway, int originalIfIndex)
    {
        if (!TryParseCidr(cidr, out var network, out var mask))
            return false;

        RunRoute($"add {network} mask {mask} {originalGateway} metric 5 if {originalIfIndex}");
        return true;
    }

    private static void RemoveSplitTunnelRoute(string cidr)
    {
        if (!TryParseCidr(cidr, out var network, out var mask))
            return;
        RunRoute($"delete {network} mask {mask}");
    }

    private static bool TryParseCidr(string cidr, out string network, out string mask)
    {
        network = "";
        mask = "";
        var parts = cidr.Trim().Split('/');
        // Only IPv4 prefixes of 0..32 are accepted; anything else makes the caller skip the entry,
        // so a malformed exclusion is never added and never removed.
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !int.TryParse(parts[1], out var prefixLength) || prefixLength is < 0 or > 32)
            return false;

        network = ip.ToString();
        var maskBytes = new byte[4];
        for (var i = 0; i < 4; i++)
        {
            var octetBits = prefixLength - (i * 8);
            // Builds one mask byte from the bits of the prefix that fall in this octet: 8 or more
            // gives 255, 0 or less gives 0, otherwise the top bits are set. For /20 the third
            // octet has 4 bits, so 256 - (1 << 4) = 240 and the mask is 255.255.240.0.
            maskBytes[i] = octetBits >= 8 ? (byte)255 : octetBits <= 0 ? (byte)0 : (byte)(256 - (1 << (8 - octetBits)));
        }
        mask = new IPAddress(maskBytes).ToString();
        return true;
    }

    // --- IPv6 leak-prevention ----------------------------------------------------

    private static List<string> DisableIPv6OnPhysicalAdapters()
    {
        return RunPowerShellForNames(
            "Get-NetAdapterBinding -ComponentID ms_tcpip6 | Where-Object { $_.Enabled } | " +
            "ForEach-Object { Disable-NetAdapterBinding -Name $_.Name -ComponentID ms_tcpip6; $_.Name } | ConvertTo-Json -Compress");
    }

    private static void RestoreIPv6(IReadOnlyList<string> adapterNames)
    {
        foreach (var name in adapterNames)
            RunPowerShell($"Enable-NetAdapterBinding -Name '{EscapeForPowerShell(name)}' -ComponentID ms_tcpip6");
    }

    /// <summary>
    /// Inside a single-quoted PowerShell string, a quote is escaped by doubling it, so "Bob's"
    /// becomes 'Bob''s'.
    /// </summary>
    private static string EscapeForPowerShell(string value) => value.Replace("'", "''");

    private static List<string> RunPowerShellForNames(string command)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -Command \"{command}\"",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi);
        if (process is null)
            return new List<string>();

        var output = ReadOutputBounded(process);
        if (string.IsNullOrWhiteSpace(output))
            return new List<string>();

        using var doc = JsonDocument.Parse(output);
        // ConvertTo-Json emits a bare string for a single item and an array for several, so both
        // shapes are handled. Any other shape gives an empty list.
        return doc.RootElement.ValueKind switch
        {
            JsonValueKind.Array => doc.RootElement.EnumerateArray().Select(e => e.GetString()!).ToList(),
            JsonValueKind.String => new List<string> { doc.RootElement.GetString()! },
            _ => new List<string>()
        };
    }

    private static void RunPowerShell(string command)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(command))}",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi);
        WaitBounded(process);
    }

    // --- Process helpers with bounded waits --------------------------------------
    //
    // A 15s cap keeps a hung powershell/route/netsh from stalling the service
    // indefinitely.
    private static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(15);

    // Reads stdout before waiting for exit, so a child that fills the stdout pipe
    // can't deadlock against WaitForExit.
    private static string ReadOutputBounded(Process process)
    {
        // Reading starts before any wait, so a child that fills the stdout pipe cannot block while
        // this side waits for exit. On timeout the child is killed and "" is returned, which
        // callers treat as empty output.
        var readTask = process.StandardOutput.ReadToEndAsync();
        if (!readTask.Wait(ProcessTimeout))
        {
            TryKill(process);
            return "";
        }
        WaitBounded(process);
        return readTask.Result;
    }

    private static void WaitBounded(Process? process)
    {
        if (process is null) return;
        if (!process.WaitForExit((int)ProcessTimeout.TotalMilliseconds))
            TryKill(process);
    }

    private static void TryKill(Process process)
    {
        try { process.Kill(entireProcessTree: true); } catch { /* already gone / no permission — nothing else to do */ }
    }

    private static void ConfigureRouting(IntPtr adapter, string serverIp, string originalGateway, int originalIfIndex)
    {
        WireGuardGetAdapterLUID(adapter, out var luid);
        // The tunnel's interface index is used for the if argument of route. It is taken from the
        // adapter's LUID rather than from its name.
        ConvertInterfaceLuidToIndex(luid, out var ifIndex);

        // Keep the path to the VPN server itself going out the original route —
        // otherwise its own handshake packets would loop into the tunnel.
        RunRoute($"add {serverIp} mask 255.255.255.255 {originalGateway} metric 5 if {originalIfIndex}");

        // Then split 0.0.0.0/0 into two /1s, which cover the same range but are more
        // specific than the existing default route — so they win without having to
        // delete the original default route at all.
        RunRoute($"add 0.0.0.0 mask 128.0.0.0 0.0.0.0 metric 1 if {ifIndex}");
        RunRoute($"add 128.0.0.0 mask 128.0.0.0 0.0.0.0 metric 1 if {ifIndex}");
    }

    /// <summary>
    /// 0.0.0.0/0's next hop + interface index right now, before the tunnel takes
    /// over — needed both to keep the VPN server itself reachable outside the
    /// tunnel and to add split-tunnel bypass routes the same way.
    /// </summary>
    private static (string NextHop, int IfIndex) GetOriginalDefaultRoute()
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -Command \"Get-NetRoute -DestinationPrefix '0.0.0.0/0' -AddressFamily IPv4 | Sort-Object -Property RouteMetric | Select-Object -First 1 -Property NextHop,ifIndex | ConvertTo-Json -Compress\"",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        // An empty output here is treated as a timeout, but it is also what a machine with no IPv4
        // default route returns.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to query the current default route.");
        var output = ReadOutputBounded(process);
        if (string.IsNullOrWhiteSpace(output))
            throw new InvalidOperationException("Timed out querying the current default route.");

        using var doc = JsonDocument.Parse(output);
        var root = doc.RootElement;
        // This assumes exactly one object. Select-Object -First 1 guarantees that, so the root is
        // never an array.
        return (
            root.GetProperty("NextHop").GetString()!,
            root.GetProperty("ifIndex").GetInt32());
    }

    private static void RunRoute(string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "route",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi);
        WaitBounded(process);
    }

    private static unsafe void CopyKey(byte[] key, byte* destination)
    {
        // At most 32 bytes are copied. A shorter key leaves the remaining destination bytes
        // unchanged, and a longer key is truncated.
        for (var i = 0; i < 32 && i < key.Length; i++)
            destination[i] = key[i];
    }

    /// <summary>
    /// SOCKADDR_INET (28 bytes) for the peer endpoint, built by hand: address
    /// family, port in network byte order, IPv4 address, zeroed remainder.
    /// </summary>
    private static byte[] ParseEndpoint(string endpoint)
    {
        var parts = endpoint.Split(':');
        var ipAddress = IPAddress.Parse(parts[0]);
        var port = ushort.Parse(parts[1]);

        var sockaddr = new byte[28];
        // The family field is host-order (little-endian) while the port is network order. For
        // example, port 51820 (0xCA6C) is stored as CA 6C.
        BinaryPrimitives.WriteUInt16LittleEndian(sockaddr.AsSpan(0, 2), 2); // AF_INET
        BinaryPrimitives.WriteUInt16BigEndian(sockaddr.AsSpan(2, 2), port);
        // Bytes 4..7 hold the IPv4 address. GetAddressBytes returns 16 bytes for IPv6, so only the
        // first 4 would be copied.
        Array.Copy(ipAddress.GetAddressBytes(), 0, sockaddr, 4, 4);
        return sockaddr;
    }

    private static void AssignIpAddress(string adapterName, TunnelConfig config)
    {
        var ip = IPAddress.Parse(config.AssignedIp.Split('/')[0].Trim()).ToString();
        // The adapter is point-to-point, no gateway — a /32 mask.
        RunNetsh($"interface ip set address name=\"{adapterName}\" static {ip} 255.255.255.255");
    }

    private static void SetDns(string adapterName, TunnelConfig config)
    {
        // No configured DNS = leave system DNS alone for this adapter.
        if (!string.IsNullOrWhiteSpace(config.Dns))
        {
            var dns = IPAddress.Parse(config.Dns.Trim()).ToString();
            RunNetsh($"interface ip set dns name=\"{adapterName}\" static {dns}");
        }
    }

    private static void RunNetsh(string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi);
        WaitBounded(process);
    }

    private enum AdapterState : uint
    {
        Down = 0,
        Up = 1
    }

    [Flags]
    private enum InterfaceFlag : uint
    {
        /// <summary>
        /// These bit positions must match WireGuardNT's flag enums exactly. Gaps such as bit 0 for
        /// the interface are values that are not used here.
        /// </summary>
        HasPrivateKey = 1 << 1,
        ReplacePeers = 1 << 3
    }

    [Flags]
    private enum PeerFlag : uint
    {
        HasPublicKey = 1 << 0,
        HasPersistentKeepalive = 1 << 2,
        HasEndpoint = 1 << 3,
        ReplaceAllowedIps = 1 << 5
    }

    // Explicit layout because the native structs have alignment padding between
    // fields (e.g. a uint64 must be 8-byte aligned after a byte array) and
    // wireguard.dll expects exactly that layout.

    [StructLayout(LayoutKind.Explicit, Size = 80)]
    private unsafe struct WIREGUARD_INTERFACE
    {
        [FieldOffset(0)] public uint Flags;
        [FieldOffset(4)] public ushort ListenPort;              // 0 = unset
        [FieldOffset(6)] public fixed byte PrivateKey[32];
        [FieldOffset(38)] public fixed byte PublicKey[32];
        /// <summary>
        /// Bytes 70..71 are padding so that this uint starts at 72. The struct size of 80 rounds
        /// the layout up to 8-byte alignment.
        /// </summary>
        [FieldOffset(72)] public uint PeersCount;
    }

    [StructLayout(LayoutKind.Explicit, Size = 136)]
    private unsafe struct WIREGUARD_PEER
    {
        [FieldOffset(0)] public uint Flags;
        [FieldOffset(4)] public uint Reserved;
        [FieldOffset(8)] public fixed byte PublicKey[32];
        [FieldOffset(40)] public fixed byte PresharedKey[32];
        [FieldOffset(72)] public ushort PersistentKeepalive;
        /// <summary>
        /// Bytes 74..75 are padding. The 28-byte endpoint ends at 104, which keeps TxBytes 8-byte
        /// aligned.
        /// </summary>
        [FieldOffset(76)] public fixed byte Endpoint[28];       // SOCKADDR_INET
        [FieldOffset(104)] public ulong TxBytes;
        [FieldOffset(112)] public ulong RxBytes;
        [FieldOffset(120)] public ulong LastHandshake;
        [FieldOffset(128)] public uint AllowedIPsCount;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private unsafe struct WIREGUARD_ALLOWED_IP
    {
        // IN_ADDR / IN6_ADDR (16 bytes).
        [FieldOffset(0)] public fixed byte Address[16];
        /// <summary>
        /// The address is 16 bytes wide for both IPv4 and IPv6. An IPv4 entry uses the first 4
        /// bytes, and AddressFamily decides which form is read.
        /// </summary>
        [FieldOffset(16)] public ushort AddressFamily;
        [FieldOffset(18)] public byte Cidr;
        [FieldOffset(20)] public uint Flags;
    }
}
