// Stands in for Mono.Android's Android.Runtime.JNIEnv: the JNI calls the bindings make, on the stand-in's Java VM.
using System.Collections.Concurrent;

namespace Android.Runtime;

public static class JNIEnv
{
    private static readonly ConcurrentDictionary<IntPtr, string> _methodIds = new();
    private static long _nextMethodId;

    public static IntPtr NewString(string? text) => text is null ? IntPtr.Zero : JavaVm.NewObject(new JavaString(text));

    public static string? GetString(IntPtr value, JniHandleOwnership transfer)
    {
        var text = JavaVm.GetOrNull(value)?.ToString();
        if (transfer != JniHandleOwnership.DoNotTransfer) DeleteLocalRef(value);
        return text;
    }

    public static void DeleteLocalRef(IntPtr value) => JavaVm.DeleteRef(value);

    public static IntPtr NewGlobalRef(IntPtr value) => JavaVm.NewRef(value);

    public static void DeleteGlobalRef(IntPtr value) => JavaVm.DeleteRef(value);

    public static IntPtr ToLocalJniHandle(IJavaObject? value) => value is null ? IntPtr.Zero : JavaVm.NewRef(value.Handle);

    public static IntPtr NewArray(Java.Lang.Object[]? array)
        => array is null ? IntPtr.Zero : JavaVm.NewObject(new JavaArray("[Ljava/lang/Object;", [.. array.Select(JavaObject.Of)]));

    // Element changes the Java side made are copied back into the managed array.
    public static void CopyArray(IntPtr source, Java.Lang.Object[] destination)
    {
        var items = ((JavaArray)JavaVm.Get(source)).Items;
        for (var i = 0; i < destination.Length; i++)
            destination[i] = (Java.Lang.Object)JavaVm.PeerOf(items[i], typeof(Java.Lang.Object))!;
    }

    public static Array? GetArray(IntPtr array, JniHandleOwnership transfer, Type elementType)
    {
        if (array == IntPtr.Zero) return null;
        var items = ((JavaArray)JavaVm.Get(array)).Items;
        var result = Array.CreateInstance(elementType, items.Length);
        for (var i = 0; i < items.Length; i++) result.SetValue(JavaVm.PeerOf(items[i], elementType), i);
        if (transfer != JniHandleOwnership.DoNotTransfer) DeleteLocalRef(array);
        return result;
    }

    public static IntPtr GetObjectClass(IntPtr value) => JavaVm.NewObject(JavaVm.FindClass(JavaVm.Get(value).ClassName));

    public static bool IsInstanceOf(IntPtr value, IntPtr javaClass)
        => ((JavaClass)JavaVm.Get(javaClass)).IsAssignableFrom(JavaVm.Get(value).ClassName);

    public static string GetClassNameFromInstance(IntPtr value) => JavaVm.Get(value).ClassName.Replace('/', '.');

    /// <summary>
    /// Ignores the class and gives each call a fresh id with no lookup, so an unknown method never
    /// fails here, unlike JNI's GetMethodID, which throws NoSuchMethodError.
    /// </summary>
    public static IntPtr GetMethodID(IntPtr javaClass, string name, string signature)
    {
        var id = new IntPtr(Interlocked.Increment(ref _nextMethodId));
        _methodIds[id] = name + "." + signature;
        return id;
    }

    public static unsafe void CallVoidMethod(IntPtr value, IntPtr method)
        => Java.Interop.JniPeerMembers.Call(() => JavaVm.Get(value).Invoke(_methodIds[method], new JavaArgs(null)));
}

// Stands in for Mono.Android's Android.Runtime.CharSequence: strings and ICharSequence handed to Java.
public static class CharSequence
{
    public static IntPtr ToLocalJniHandle(string? value) => JNIEnv.NewString(value);

    public static IntPtr ToLocalJniHandle(Java.Lang.ICharSequence? value) => JNIEnv.ToLocalJniHandle(value);
}

// Stands in for Mono.Android's Android.Runtime.JavaSet<T>: a java.util.Set read as a managed collection.
public sealed class JavaSet<T>
{
    public static ICollection<T> FromJniHandle(IntPtr handle, JniHandleOwnership transfer)
    {
        var items = handle == IntPtr.Zero ? [] : ((JavaCollection)JavaVm.Get(handle)).Items;
        var result = new HashSet<T>(items.Select(i => typeof(T) == typeof(string) ? (T)(object)i!.ToString() : (T)JavaVm.PeerOf(i, typeof(T))!));
        if (transfer != JniHandleOwnership.DoNotTransfer) JNIEnv.DeleteLocalRef(handle);
        return result;
    }
}

// Stands in for Mono.Android's Android.Runtime.JNINativeWrapper: the delegate registered as a Java native method.
public static class JNINativeWrapper
{
    /// <summary>
    /// Returns the delegate as it is, whereas Mono.Android wraps it so that an exception thrown by
    /// the managed callback is caught instead of crossing into Java.
    /// </summary>
    public static Delegate CreateDelegate(Delegate dlg) => dlg;
}
