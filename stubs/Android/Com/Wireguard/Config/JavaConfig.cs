// Stands in for the Java side of wireguard-android's com.wireguard.config (Config, Interface, Peer and their
// Builders, Key, InetNetwork, InetEndpoint, ParseException): parses and checks what the builders are given
// as the library does, throwing its ParseException for bad input.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Android.Runtime;

namespace Com.Wireguard.Config;

internal sealed class JavaParseException() : JavaThrowable("com/wireguard/config/ParseException")
{
    public JavaClass? ParsingClass { get; private set; }

    public string? Text { get; private set; }

    // ParseException(Class parsingClass, CharSequence text[, String message][, Throwable cause])
    public override void Construct(string signature, JavaArgs args)
    {
        (ParsingClass, Text) = (args.Get<JavaClass>(0), args[1]?.ToString());
        var next = 2;
        if (signature.Contains("Ljava/lang/String;")) Message = args.String(next++);
        if (signature.Contains("Ljava/lang/Throwable;")) Cause = args.Get<JavaThrowable>(next);
    }

    public override object? Invoke(string member, JavaArgs args) => member[..member.IndexOf('.')] switch
    {
        "getParsingClass" => ParsingClass,
        "getText" => Text is null ? null : new JavaString(Text),
        _ => base.Invoke(member, args),
    };

    /// <summary>
    /// In the library, the builders' parse methods catch such failures and throw a
    /// BadConfigException naming the section and field. Here the ParseException reaches the
    /// builder's caller unwrapped.
    /// </summary>
    public static JavaException Throw(string parsingClass, string text, string? message = null, JavaThrowable? cause = null)
        => new(new JavaParseException { ParsingClass = JavaVm.FindClass(parsingClass), Text = text, Message = message, Cause = cause });
}

// Parsers of the library's value types.
internal static partial class WgParse
{
    // Key.fromBase64: 44 characters, the last '=', decoding to 32 bytes.
    public static byte[] Key(string text)
    {
        if (text.Length != 44 || text[43] != '=') throw KeyFormat(text, "LENGTH");
        try
        {
            var key = Convert.FromBase64String(text);
            return key.Length == 32 ? key : throw KeyFormat(text, "LENGTH");
        }
        catch (FormatException)
        {
            throw KeyFormat(text, "CONTENTS");
        }
    }

    /// <summary>
    /// The library's Key.fromBase64 throws the KeyFormatException itself. Here it becomes the cause
    /// of a ParseException whose parsing class is Key.
    /// </summary>
    private static JavaException KeyFormat(string text, string type)
        => JavaParseException.Throw("com/wireguard/crypto/Key", text, null, new JavaThrowable("com/wireguard/crypto/KeyFormatException", $"BASE64 key: {type}"));

    // InetAddresses.parse: a numeric IPv4 or IPv6 address only (no name lookups).
    public static IPAddress Address(string text)
    {
        if (text.Length == 0) throw JavaParseException.Throw("java/net/InetAddress", text, "Empty address");
        var numeric = IPAddress.TryParse(text, out var address)
            && (address.AddressFamily == AddressFamily.InterNetworkV6 ? text.Contains(':') : text.Split('.').Length == 4);
        return numeric ? address! : throw JavaParseException.Throw("java/net/InetAddress", text);
    }

    // InetNetwork.parse: address[/mask], the mask defaulting to the whole address.
    public static (IPAddress Address, int Mask) Network(string text)
    {
        var slash = text.LastIndexOf('/');
        var (maskText, rawMask, rawAddress) = (slash >= 0 ? text[(slash + 1)..] : "", -1, slash >= 0 ? text[..slash] : text);
        if (slash >= 0 && !int.TryParse(maskText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out rawMask))
            throw JavaParseException.Throw("java/lang/Integer", maskText);
        var address = Address(rawAddress);
        var maxMask = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (rawMask > maxMask) throw JavaParseException.Throw("com/wireguard/config/InetNetwork", maskText, "Invalid network mask");
        return (address, rawMask >= 0 ? rawMask : maxMask);
    }

    // InetEndpoint.parse: host:port, the host a numeric address or a name resolved later.
    public static (string Host, int Port) Endpoint(string text)
    {
        if (ForbiddenEndpointCharacters().IsMatch(text)) throw JavaParseException.Throw("com/wireguard/config/InetEndpoint", text, "Forbidden characters");
        if (!Uri.TryCreate("wg://" + text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw JavaParseException.Throw("com/wireguard/config/InetEndpoint", text, "Invalid endpoint");
        if (uri.IsDefaultPort) throw JavaParseException.Throw("com/wireguard/config/InetEndpoint", text, "Missing/invalid port number");
        return (uri.Host, uri.Port);
    }

    public static int Integer(string text, int max)
    {
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            throw JavaParseException.Throw("java/lang/Integer", text);
        return value >= 0 && value <= max ? value : throw JavaParseException.Throw("java/lang/Integer", text, "Invalid value for persistent keepalive");
    }

    // Attribute.split: a comma-separated list.
    public static string[] Split(string? text) => ListSeparator().Split((text ?? "").Trim());

    public static string Join<T>(IEnumerable<T> values) => string.Join(", ", values);

    [GeneratedRegex(@"\s*,\s*")]
    private static partial Regex ListSeparator();

    [GeneratedRegex("[/?#]")]
    private static partial Regex ForbiddenEndpointCharacters();
}

internal sealed class JavaInterface(JavaInterfaceBuilder builder) : JavaObject("com/wireguard/config/Interface")
{
    public IReadOnlyList<(IPAddress Address, int Mask)> Addresses { get; } = [.. builder.Addresses];
    public IReadOnlyList<IPAddress> DnsServers { get; } = [.. builder.DnsServers];
    public IReadOnlyList<string> ExcludedApplications { get; } = [.. builder.ExcludedApplications];
    public byte[] PrivateKey { get; } = builder.PrivateKey!;

    public string ToWgQuickString()
    {
        var text = "";
        if (Addresses.Count > 0) text += $"Address = {WgParse.Join(Addresses.Select(a => $"{a.Address}/{a.Mask}"))}\n";
        if (DnsServers.Count > 0) text += $"DNS = {WgParse.Join(DnsServers)}\n";
        if (ExcludedApplications.Count > 0) text += $"ExcludedApplications = {WgParse.Join(ExcludedApplications)}\n";
        return text + $"PrivateKey = {Convert.ToBase64String(PrivateKey)}\n";
    }

}

internal sealed class JavaInterfaceBuilder() : JavaObject("com/wireguard/config/Interface$Builder")
    {
        public List<(IPAddress, int)> Addresses { get; } = [];
        public List<IPAddress> DnsServers { get; } = [];
        public List<string> ExcludedApplications { get; } = [];
        public byte[]? PrivateKey { get; private set; }

        public override object? Invoke(string member, JavaArgs args)
        {
            switch (member[..member.IndexOf('.')])
            {
                case "parsePrivateKey": PrivateKey = WgParse.Key(args.String(0)!); break;
                case "parseAddresses": Addresses.AddRange(WgParse.Split(args[0]?.ToString()).Select(WgParse.Network).Where(a => !Addresses.Contains(a))); break;
                case "parseDnsServers": DnsServers.AddRange(WgParse.Split(args[0]?.ToString()).Select(WgParse.Address).Where(a => !DnsServers.Contains(a))); break;
                case "excludeApplications": ExcludedApplications.AddRange(args.Strings(0).Where(a => !ExcludedApplications.Contains(a))); break;
                // The library's build throws IllegalArgumentException when no private key was
                // given. This stub makes the Interface anyway, with a null PrivateKey that first
                // fails when ToWgQuickString encodes it.
                case "build": return new JavaInterface(this);
                default: return base.Invoke(member, args);
            }

            return this;
        }
}

internal sealed class JavaPeer(JavaPeerBuilder builder) : JavaObject("com/wireguard/config/Peer")
{
    public IReadOnlyList<(IPAddress Address, int Mask)> AllowedIps { get; } = [.. builder.AllowedIps];
    public (string Host, int Port)? Endpoint { get; } = builder.Endpoint;
    public int PersistentKeepalive { get; } = builder.PersistentKeepalive;
    public byte[] PublicKey { get; } = builder.PublicKey!;

    public string ToWgQuickString()
    {
        var text = "";
        if (AllowedIps.Count > 0) text += $"AllowedIPs = {WgParse.Join(AllowedIps.Select(a => $"{a.Address}/{a.Mask}"))}\n";
        if (Endpoint is { } endpoint) text += $"Endpoint = {endpoint.Host}:{endpoint.Port}\n";
        if (PersistentKeepalive > 0) text += $"PersistentKeepalive = {PersistentKeepalive}\n";
        return text + $"PublicKey = {Convert.ToBase64String(PublicKey)}\n";
    }

}

internal sealed class JavaPeerBuilder() : JavaObject("com/wireguard/config/Peer$Builder")
    {
        // The longest interval WireGuard accepts, in seconds.
        private const int MaxPersistentKeepalive = 65535;

        public List<(IPAddress, int)> AllowedIps { get; } = [];
        public (string, int)? Endpoint { get; private set; }
        public int PersistentKeepalive { get; private set; }
        public byte[]? PublicKey { get; private set; }

        public override object? Invoke(string member, JavaArgs args)
        {
            switch (member[..member.IndexOf('.')])
            {
                case "parsePublicKey": PublicKey = WgParse.Key(args.String(0)!); break;
                case "parseEndpoint": Endpoint = WgParse.Endpoint(args.String(0)!); break;
                case "parseAllowedIPs": AllowedIps.AddRange(WgParse.Split(args[0]?.ToString()).Select(WgParse.Network).Where(a => !AllowedIps.Contains(a))); break;
                case "parsePersistentKeepalive": PersistentKeepalive = WgParse.Integer(args.String(0)!, MaxPersistentKeepalive); break;
                // The library's build throws IllegalArgumentException when no public key was
                // given. This stub makes the Peer anyway, with a null PublicKey.
                case "build": return new JavaPeer(this);
                default: return base.Invoke(member, args);
            }

            return this;
        }
}

internal sealed class JavaConfig(JavaConfigBuilder builder) : JavaObject("com/wireguard/config/Config")
{
    public JavaInterface Interface { get; } = builder.Interface!;
    public IReadOnlyList<JavaPeer> Peers { get; } = [.. builder.Peers];

    // Config.toWgQuickString: the configuration as a wg-quick file.
    public string ToWgQuickString() => "[Interface]\n" + Interface.ToWgQuickString() + string.Concat(Peers.Select(p => "\n[Peer]\n" + p.ToWgQuickString()));

}

internal sealed class JavaConfigBuilder() : JavaObject("com/wireguard/config/Config$Builder")
    {
        public JavaInterface? Interface { get; private set; }
        public List<JavaPeer> Peers { get; } = [];

        public override object? Invoke(string member, JavaArgs args)
        {
            switch (member[..member.IndexOf('.')])
            {
                case "setInterface": Interface = args.Get<JavaInterface>(0); break;
                case "addPeer": Peers.Add(args.Get<JavaPeer>(0)!); break;
                // The library's build throws IllegalArgumentException when setInterface was never
                // called. This stub builds a Config whose Interface is null.
                case "build": return new JavaConfig(this);
                default: return base.Invoke(member, args);
            }

            return this;
        }
}
