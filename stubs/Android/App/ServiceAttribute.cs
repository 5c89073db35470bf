// Stands in for Mono.Android's Android.App.ServiceAttribute: the manifest entry of a service and the permission a
// caller needs to bind it.
namespace Android.App;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceAttribute : Attribute
{
    public string? Permission { get; set; }
}
