// Stands in for Mono.Android's Android.App.ApplicationAttribute: the manifest's application class, created first
// when the app's process starts (HostDevice.LaunchApp).
namespace Android.App;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ApplicationAttribute : Attribute
{
}
