namespace NorvaDex.App.Services;

public static class AppVersion
{
    // The app's own version, shown as Major.Minor.Build. Anything that doesn't parse as a
    // clean version shows raw rather than garbled.
    public static string Display
    {
        get
        {
            var raw = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
            if (!System.Version.TryParse(raw, out var v))
                return raw;
            return $"{v.Major}.{Math.Max(v.Minor,0)}.{Math.Max(v.Build,0)}";
        }
    }
}
