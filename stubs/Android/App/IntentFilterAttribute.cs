// Stands in for Mono.Android's Android.App.IntentFilterAttribute: the manifest intent filter of a component.
namespace Android.App;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class IntentFilterAttribute(string[] actions) : Attribute
{
    public string[] Actions { get; } = actions;
}
