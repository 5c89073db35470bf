// Stands in for the Java VM behind JNI: a handle table of Java-side objects, their managed peers, and the
// classes whose Java side this stand-in carries (looked up by JNI class name).
using System.Collections.Concurrent;
using System.Reflection;

namespace Android.Runtime;

internal static class JavaVm
{
    private static readonly ConcurrentDictionary<IntPtr, JavaObject> _refs = new();
    private static readonly ConcurrentDictionary<string, JavaClass> _classes = new();
    private static readonly ConcurrentDictionary<(string, Type), Type?> _peerTypes = new();
    private static long _nextHandle = 0x1000;

    // Java-side classes the stand-in carries; any other name is a plain class with no members of its own.
    private static readonly Dictionary<string, Func<JavaClass>> _known = new()
    {
        ["com/wireguard/android/backend/GoBackend"] = () => new JavaClass("com/wireguard/android/backend/GoBackend", "java/lang/Object", _ => new Com.Wireguard.Android.Backend.JavaGoBackend()),
        ["com/wireguard/android/backend/BackendException"] = () => new JavaClass("com/wireguard/android/backend/BackendException", "java/lang/Exception", _ => new Com.Wireguard.Android.Backend.JavaBackendException()),
        ["com/wireguard/android/backend/BackendException$Reason"] = () => new JavaEnumClass("com/wireguard/android/backend/BackendException$Reason",
            "DNS_RESOLUTION_FAILURE", "GO_ACTIVATION_ERROR_CODE", "TUNNEL_MISSING_CONFIG", "TUN_CREATION_ERROR", "UNABLE_TO_START_VPN", "UNKNOWN_KERNEL_MODULE_NAME", "VPN_NOT_AUTHORIZED", "WG_QUICK_CONFIG_ERROR_CODE"),
        ["com/wireguard/android/backend/Tunnel$State"] = () => new JavaEnumClass("com/wireguard/android/backend/Tunnel$State", "DOWN", "TOGGLE", "UP"),
        ["com/wireguard/config/ParseException"] = () => new JavaClass("com/wireguard/config/ParseException", "java/lang/Exception", _ => new Com.Wireguard.Config.JavaParseException()),
        ["com/wireguard/config/Interface$Builder"] = () => new JavaClass("com/wireguard/config/Interface$Builder", "java/lang/Object", _ => new Com.Wireguard.Config.JavaInterfaceBuilder()),
        ["com/wireguard/config/Peer$Builder"] = () => new JavaClass("com/wireguard/config/Peer$Builder", "java/lang/Object", _ => new Com.Wireguard.Config.JavaPeerBuilder()),
        ["com/wireguard/config/Config$Builder"] = () => new JavaClass("com/wireguard/config/Config$Builder", "java/lang/Object", _ => new Com.Wireguard.Config.JavaConfigBuilder()),
        ["java/lang/Throwable"] = () => new JavaClass("java/lang/Throwable", "java/lang/Object", n => new JavaThrowable(n)),
        ["java/lang/Exception"] = () => new JavaClass("java/lang/Exception", "java/lang/Throwable", n => new JavaThrowable(n)),
    };

    public static JavaClass FindClass(string name)
        => _classes.GetOrAdd(name, n => _known.TryGetValue(n, out var make) ? make() : new JavaClass(n, n == "java/lang/Object" ? null : "java/lang/Object", c => new JavaObject(c)));

    // A new local reference to a Java-side object.
    public static IntPtr NewObject(JavaObject? value)
    {
        if (value is null) return IntPtr.Zero;
        var handle = new IntPtr(Interlocked.Increment(ref _nextHandle));
        _refs[handle] = value;
        return handle;
    }

    public static IntPtr NewRef(IntPtr handle) => handle == IntPtr.Zero ? IntPtr.Zero : NewObject(Get(handle));

    public static void DeleteRef(IntPtr handle) => _refs.TryRemove(handle, out _);

    public static JavaObject Get(IntPtr handle)
        => _refs.TryGetValue(handle, out var value) ? value : throw new InvalidOperationException($"JNI ERROR: invalid reference 0x{handle:x}");

    public static JavaObject? GetOrNull(IntPtr handle) => handle == IntPtr.Zero ? null : Get(handle);

    public static void Bind(IntPtr handle, IJavaObject peer) => Get(handle).Peer = peer;

    public static void Unbind(IntPtr handle, IJavaObject peer)
    {
        if (_refs.TryGetValue(handle, out var value) && value.Peer == peer) value.Peer = null;
    }

    // The managed peer of a Java object: the one already bound, else a new instance of the managed type
    // registered for its Java class (or for a superclass, or the invoker of an interface).
    public static T? GetPeer<T>(IntPtr handle, JniHandleOwnership transfer) where T : class
    {
        var peer = (T?)PeerOf(GetOrNull(handle), typeof(T));
        if (transfer != JniHandleOwnership.DoNotTransfer) DeleteRef(handle);
        return peer;
    }

    public static object? PeerOf(JavaObject? value, Type wanted)
    {
        if (value is null) return null;
        if (value.Peer is { } existing && wanted.IsInstanceOfType(existing)) return existing;

        var type = PeerType(value.ClassName, wanted) ?? throw new InvalidCastException($"No managed type for '{value.ClassName}' as '{wanted}'.");
        return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [NewObject(value), JniHandleOwnership.TransferLocalRef], null);
    }

    private static Type? PeerType(string className, Type wanted) => _peerTypes.GetOrAdd((className, wanted), key =>
    {
        for (string? name = key.Item1; name is not null; name = FindClass(name).SuperName)
        {
            foreach (var type in RegisteredTypes(name))
            {
                if (type.IsInterface) continue;
                if (wanted.IsAssignableFrom(type)) return type;
            }
        }

        // An interface is wrapped by the invoker its Register attribute names.
        if (wanted.IsInterface && wanted.GetCustomAttribute<RegisterAttribute>()?.Connector is { Length: > 0 } invoker)
            return wanted.Assembly.GetType(invoker.Replace('/', '+'));
        return wanted.IsAbstract || wanted.IsInterface ? null : wanted;
    });

    // Managed types are looked for, as the platform's type map does, in the assemblies built against Mono.Android.
    private static IEnumerable<Type> RegisteredTypes(string name)
        => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a == typeof(JavaVm).Assembly || (!a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(JavaVm).Assembly.GetName().Name)))
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
            .Where(t => t.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);

    // A Java exception thrown by the Java side reaches managed code as its managed peer.
    public static Exception Rethrow(JavaException thrown)
        => GetPeer<Java.Lang.Throwable>(NewObject(thrown.Value), JniHandleOwnership.TransferLocalRef)!;
}
