// Stands in for Mono.Android's Android.Net.Uri: a parsed URI string.
namespace Android.Net;

public class Uri : Java.Lang.Object
{
    private readonly string _text;

    private Uri(string text) => _text = text;

    public static Uri Parse(string uriString) => new(uriString);

    public string? Scheme => _text.IndexOf(':') is var i and > 0 ? _text[..i] : null;

    // What follows "scheme:" (the package of "package:com.example").
    public string? SchemeSpecificPart => Scheme is { } scheme ? _text[(scheme.Length + 1)..] : _text;

    public override string ToString() => _text;
}
