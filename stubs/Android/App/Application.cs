// Stands in for Mono.Android's Android.App.Application: the app's process-wide context.
namespace Android.App;

public class Application : Content.Context
{
    public static Content.Context Context { get; } = new Application();
}
