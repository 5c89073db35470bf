// Stands in for the marshal delegates the Xamarin.Android binding generator emits (native method callbacks:
// P = pointer argument, L = reference result, V = void).
public delegate IntPtr _JniMarshal_PP_L(IntPtr jnienv, IntPtr klass);

public delegate void _JniMarshal_PP_V(IntPtr jnienv, IntPtr klass);

public delegate void _JniMarshal_PPL_V(IntPtr jnienv, IntPtr klass, IntPtr p0);
