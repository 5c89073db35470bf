// Stands in for the Java side of JNI: the objects, classes, strings, arrays and collections the Java VM holds,
// and a Java exception in flight.
using System.Runtime.CompilerServices;
using Java.Interop;

namespace Android.Runtime;

// A Java object. Its class answers the calls JNI makes on it by "name.signature".
internal class JavaObject(string className)
{
    public string ClassName { get; } = className;

    public IJavaObject? Peer { get; set; }

    public virtual void Construct(string signature, JavaArgs args)
    {
        if (signature != "()V") throw JavaException.NoSuchMethod(ClassName, "<init>" + signature);
    }

    public virtual object? Invoke(string member, JavaArgs args) => throw JavaException.NoSuchMethod(ClassName, member);

    public override string ToString() => $"{ClassName.Replace('/', '.')}@{RuntimeHelpers.GetHashCode(this):x}";

    // The Java object a managed peer stands for (its own one when it has none bound yet).
    public static JavaObject? Of(IJavaObject? peer) => peer is null ? null : JavaVm.GetOrNull(peer.Handle);
}

internal class JavaClass(string name, string? superName, Func<string, JavaObject> allocate) : JavaObject("java/lang/Class")
{
    public string Name { get; } = name;

    public string? SuperName { get; } = superName;

    public JavaObject Allocate() => allocate(Name);

    public virtual object? InvokeStatic(string member, JavaArgs args) => throw JavaException.NoSuchMethod(Name, member);

    public virtual JavaObject? GetStaticField(string member) => throw JavaException.NoSuchMethod(Name, member);

    public bool IsAssignableFrom(string className)
    {
        for (string? name = className; name is not null; name = JavaVm.FindClass(name).SuperName)
            if (name == Name) return true;
        return false;
    }

    public override string ToString() => "class " + Name.Replace('/', '.');
}

internal sealed class JavaEnum(string className, string name, int ordinal) : JavaObject(className)
{
    public string Name { get; } = name;

    public int Ordinal { get; } = ordinal;

    public override string ToString() => Name;
}

// An enum class: one constant per name, read as static fields, valueOf and values.
internal sealed class JavaEnumClass : JavaClass
{
    private readonly JavaEnum[] _constants;

    public JavaEnumClass(string name, params string[] constants) : base(name, "java/lang/Enum", _ => throw new InvalidOperationException("enums are not instantiable"))
        => _constants = constants.Select((c, i) => new JavaEnum(name, c, i)).ToArray();

    public JavaEnum this[string name] => _constants.FirstOrDefault(c => c.Name == name)
        ?? throw new JavaException(new JavaThrowable("java/lang/IllegalArgumentException", $"No enum constant {Name.Replace('/', '.')}.{name}"));

    public override JavaObject? GetStaticField(string member) => this[member[..member.IndexOf('.')]];

    public override object? InvokeStatic(string member, JavaArgs args) => member[..member.IndexOf('.')] switch
    {
        "valueOf" => this[args.String(0)!],
        "values" => new JavaArray("[L" + Name + ";", [.. _constants]),
        _ => base.InvokeStatic(member, args),
    };
}

internal class JavaThrowable(string className, string? message = null, JavaThrowable? cause = null) : JavaObject(className)
{
    public string? Message { get; protected set; } = message;

    public JavaThrowable? Cause { get; protected set; } = cause;

    public override string ToString() => Message is null ? ClassName.Replace('/', '.') : $"{ClassName.Replace('/', '.')}: {Message}";
}

internal sealed class JavaString(string value) : JavaObject("java/lang/String")
{
    public string Value { get; } = value;

    public override string ToString() => Value;
}

internal sealed class JavaArray(string className, JavaObject?[] items) : JavaObject(className)
{
    public JavaObject?[] Items { get; } = items;
}

// java.util collections: an insertion-ordered set (LinkedHashSet) or a list.
internal sealed class JavaCollection(string className, IEnumerable<JavaObject?> items) : JavaObject(className)
{
    public List<JavaObject?> Items { get; } = [.. items];

    public static JavaCollection Set(IEnumerable<string> values)
        => new("java/util/LinkedHashSet", values.Distinct().Select(v => new JavaString(v)));
}

// A Java exception being thrown through the Java side; JNI hands it to managed code as its peer.
internal sealed class JavaException(JavaThrowable value) : Exception(value.ToString())
{
    public JavaThrowable Value { get; } = value;

    public static JavaException NoSuchMethod(string className, string member)
        => new(new JavaThrowable("java/lang/NoSuchMethodError", $"{className.Replace('/', '.')}.{member}"));
}

// The arguments of one JNI call, read as the signature says.
internal readonly unsafe struct JavaArgs(JniArgumentValue* args)
{
    public JavaObject? this[int index] => JavaVm.GetOrNull(args[index].Reference);

    public T? Get<T>(int index) where T : JavaObject => (T?)this[index];

    public string? String(int index) => Get<JavaString>(index)?.Value;

    public IEnumerable<string> Strings(int index) => Get<JavaCollection>(index)?.Items.Select(i => i?.ToString() ?? "") ?? [];
}
