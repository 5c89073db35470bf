// Stands in for Mono.Android's Java.Lang.Class: the peer of a java.lang.Class.
using Android.Runtime;

namespace Java.Lang;

[Register("java/lang/Class", DoNotGenerateAcw = true)]
public sealed class Class(IntPtr handle, JniHandleOwnership transfer) : Object(handle, transfer)
{
    // The Java class of a managed type: its Register name, else the name the build gives a managed
    // subclass (lower-cased namespace, then the type name).
    public static Class FromType(Type type)
    {
        var name = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<RegisterAttribute>(type, false)?.Name
            ?? (type.Namespace?.ToLowerInvariant().Replace('.', '/') + "/" + type.Name).TrimStart('/');
        return GetObject<Class>(JavaVm.NewObject(JavaVm.FindClass(name)), JniHandleOwnership.TransferLocalRef)!;
    }

    // Java's getName(): the binary name with dots.
    public string Name => ((JavaClass)JavaVm.Get(Handle)).Name.Replace('/', '.');
}
