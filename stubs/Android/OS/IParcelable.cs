// Stands in for Mono.Android's Android.OS.IParcelable: a value an intent can carry as an extra.
namespace Android.OS;

public interface IParcelable : Runtime.IJavaObject
{
}
