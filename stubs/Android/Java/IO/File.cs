// Stands in for Mono.Android's Java.IO.File: a path on the device.
namespace Java.IO;

public class File(string pathname) : Lang.Object
{
    public string AbsolutePath => System.IO.Path.GetFullPath(pathname);
}
