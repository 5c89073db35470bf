// Stands in for Xamarin.Android.Net.AndroidMessageHandler, the HTTP handler over Android's network stack: here the
// machine's own.
namespace Xamarin.Android.Net;

public class AndroidMessageHandler : HttpClientHandler
{
}
