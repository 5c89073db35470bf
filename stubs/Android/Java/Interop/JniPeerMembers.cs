// Stands in for Java.Interop's JniPeerMembers and its method/field tables: each call names the member as
// "name.signature" and is answered by the Java side of the class the table was made for.
using Android.Runtime;

namespace Java.Interop;

public class JniPeerMembers
{
    public JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
    {
        JniPeerType = new JniType(jniPeerTypeName);
        ManagedPeerType = managedPeerType;
        InstanceMethods = new JniInstanceMethods(JniPeerType);
        StaticMethods = new JniStaticMethods(JniPeerType);
        StaticFields = new JniStaticFields(JniPeerType);
    }

    public JniType JniPeerType { get; }
    public Type ManagedPeerType { get; }
    public JniInstanceMethods InstanceMethods { get; }
    public JniStaticMethods StaticMethods { get; }
    public JniStaticFields StaticFields { get; }

    // Runs one call on the Java side; a Java exception it throws reaches the caller as its managed peer.
    internal static T Call<T>(Func<T> call)
    {
        try
        {
            return call();
        }
        catch (JavaException e)
        {
            throw JavaVm.Rethrow(e);
        }
    }

    internal static JniObjectReference Local(object? value) => new(JavaVm.NewObject((JavaObject?)value));
}

public sealed class JniType(string name)
{
    private readonly Lazy<IntPtr> _class = new(() => JavaVm.NewObject(JavaVm.FindClass(name)));

    public string Name { get; } = name;

    // A global reference to the class, made once.
    public JniObjectReference PeerReference => new(_class.Value);

    internal JavaClass Class => JavaVm.FindClass(Name);
}

public sealed unsafe class JniInstanceMethods(JniType type)
{
    /// <summary>
    /// This stub ignores the signature, declaring type and arguments and allocates the table's own
    /// Java class, leaving the constructor to FinishCreateInstance; Java.Interop uses the declaring
    /// type to pick the class.
    /// </summary>
    public JniObjectReference StartCreateInstance(string constructorSignature, Type declaringType, JniArgumentValue* parameters)
        => new(JavaVm.NewObject(type.Class.Allocate()));

    public void FinishCreateInstance(string constructorSignature, IJavaPeerable self, JniArgumentValue* parameters)
        => JniPeerMembers.Call(() =>
        {
            Target(self).Construct(constructorSignature, new JavaArgs(parameters));
            return 0;
        });

    public JniObjectReference InvokeAbstractObjectMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
        => InvokeVirtualObjectMethod(encodedMember, self, parameters);

    /// <summary>
    /// Here every call goes to the target object's own member; Java.Interop makes a nonvirtual call
    /// on the declaring class when self's type does not use virtual dispatch.
    /// </summary>
    public JniObjectReference InvokeVirtualObjectMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
    {
        var args = new JavaArgs(parameters);
        return JniPeerMembers.Call(() => JniPeerMembers.Local(Target(self).Invoke(encodedMember, args)));
    }

    public bool InvokeAbstractBooleanMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
    {
        var args = new JavaArgs(parameters);
        return JniPeerMembers.Call(() => (bool)Target(self).Invoke(encodedMember, args)!);
    }

    public void InvokeVirtualVoidMethod(string encodedMember, IJavaPeerable self, JniArgumentValue* parameters)
    {
        var args = new JavaArgs(parameters);
        JniPeerMembers.Call(() => Target(self).Invoke(encodedMember, args));
    }

    private static JavaObject Target(IJavaPeerable self) => JavaVm.Get(self.PeerReference.Handle);
}

public sealed unsafe class JniStaticMethods(JniType type)
{
    public JniObjectReference InvokeObjectMethod(string encodedMember, JniArgumentValue* parameters)
    {
        var args = new JavaArgs(parameters);
        return JniPeerMembers.Call(() => JniPeerMembers.Local(type.Class.InvokeStatic(encodedMember, args)));
    }

    public void InvokeVoidMethod(string encodedMember, JniArgumentValue* parameters)
    {
        var args = new JavaArgs(parameters);
        JniPeerMembers.Call(() => type.Class.InvokeStatic(encodedMember, args));
    }
}

public sealed class JniStaticFields(JniType type)
{
    public JniObjectReference GetObjectValue(string encodedMember)
        => JniPeerMembers.Call(() => JniPeerMembers.Local(type.Class.GetStaticField(encodedMember)));
}
