// Stands in for Mono.Android's Android.App.MetaDataAttribute: a manifest meta-data entry naming a resource.
namespace Android.App;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class MetaDataAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    public string? Resource { get; set; }
}
