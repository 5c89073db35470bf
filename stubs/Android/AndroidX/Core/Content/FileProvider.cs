// Stands in for AndroidX.Core.Content.FileProvider: content URIs for files in the app's cache folder, the root the
// app's file provider shares.
namespace AndroidX.Core.Content;

public class FileProvider : Java.Lang.Object
{
    public static Android.Net.Uri? GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
    {
        var root = context.CacheDir!.AbsolutePath;
        var path = Path.GetFullPath(file.AbsolutePath);
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException($"Failed to find configured root that contains {path}");
        return Android.Net.Uri.Parse($"content://{authority}/cache/{Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/')}");
    }
}
