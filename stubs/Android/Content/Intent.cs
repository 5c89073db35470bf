// Stands in for Mono.Android's Android.Content.Intent: an action, data, flags, extras and the component it names.
using Android.OS;

namespace Android.Content;

public class Intent : Java.Lang.Object
{
    public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
    public const string ActionShutdown = "android.intent.action.ACTION_SHUTDOWN";
    public const string ActionView = "android.intent.action.VIEW";
    public const string ActionMain = "android.intent.action.MAIN";

    private readonly Dictionary<string, object?> _extras = [];

    public Intent()
    {
    }

    public Intent(string? action) => Action = action;

    public Intent(string? action, Net.Uri? uri) : this(action) => Data = uri;

    public Intent(Context packageContext, Type type)
    {
        Component = new ComponentName(packageContext.PackageName!, ComponentName.JavaName(type));
        ComponentType = type;
    }

    public Intent(Intent original)
    {
        Action = original.Action;
        Data = original.Data;
        Type = original.Type;
        Flags = original.Flags;
        Package = original.Package;
        Component = original.Component;
        ComponentType = original.ComponentType;
        _extras = new(original._extras);
    }

    public string? Action { get; private set; }

    public Net.Uri? Data { get; private set; }

    public string? Type { get; private set; }

    public ActivityFlags Flags { get; private set; }

    public string? Package { get; internal set; }

    public ComponentName? Component { get; }

    /// <summary>
    /// Unlike Android's Intent, this stub keeps the managed type given to the constructor, and
    /// HostDevice uses it to create the activity or service itself.
    /// </summary>
    internal Type? ComponentType { get; }

    public Intent SetAction(string? action) { Action = action; return this; }

    public Intent SetData(Net.Uri? data) { Data = data; return this; }

    public Intent SetDataAndType(Net.Uri? data, string? type) { Data = data; Type = type; return this; }

    public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

    public Intent PutExtra(string name, string? value) { _extras[name] = value; return this; }

    public Intent PutExtra(string name, int value) { _extras[name] = value; return this; }

    public Intent PutExtra(string name, IParcelable? value) { _extras[name] = value; return this; }

    public string? GetStringExtra(string name) => GetExtra(name) as string;

    public int GetIntExtra(string name, int defaultValue) => GetExtra(name) is int value ? value : defaultValue;

    internal object? GetExtra(string name) => _extras.GetValueOrDefault(name);
}

[Flags]
public enum ActivityFlags
{
    /// <summary>
    /// Only two of Android's activity flags are defined here; their values are Android's.
    /// </summary>
    GrantReadUriPermission = 0x00000001,
    NewTask = 0x10000000,
}
