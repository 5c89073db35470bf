// Stands in for Mono.Android's Android.OS.Bundle: an activity's saved state (none is kept on this device).
namespace Android.OS;

public class Bundle : Java.Lang.Object
{
}
