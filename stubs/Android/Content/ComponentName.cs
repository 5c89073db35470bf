// Stands in for Mono.Android's Android.Content.ComponentName: a package and the Java class name of one of its components.
using Android.OS;

namespace Android.Content;

public class ComponentName : Java.Lang.Object, IParcelable
{
    public ComponentName(string package, string className)
    {
        PackageName = package;
        ClassName = className;
    }

    public ComponentName(Context package, Java.Lang.Class cls) : this(package.PackageName!, cls.Name)
    {
    }

    public string PackageName { get; }

    public string ClassName { get; }

    // The Java name the build gives a managed component (as Java.Lang.Class.FromType does).
    internal static string JavaName(Type type) => Java.Lang.Class.FromType(type).Name;

    // The loaded managed type a Java class name stands for.
    internal static Type? FindType(string className)
        => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
            .FirstOrDefault(t => t.IsClass && t.Name == className[(className.LastIndexOf('.') + 1)..] && JavaName(t) == className);
}
