// Stands in for the wireguard-android binding of com.wireguard.android.backend.Statistics (no member is called).
using Android.Runtime;

namespace Com.Wireguard.Android.Backend;

[Register("com/wireguard/android/backend/Statistics", DoNotGenerateAcw = true)]
public class Statistics(IntPtr javaReference, JniHandleOwnership transfer) : Java.Lang.Object(javaReference, transfer);
