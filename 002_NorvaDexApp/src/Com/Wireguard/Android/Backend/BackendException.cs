/*
 * Lets managed code create, throw and inspect the Java BackendException and read its Reason enum
 * constants through JNI. Each member calls through the shared _members table by a "name.signature"
 * key. It then turns the returned local reference into a managed wrapper that takes ownership of
 * it. The nested Reason type reads a constant from its Java static field on every property access,
 * and also exposes the enum's valueOf and values methods.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Android.Backend
{
    // Managed wrapper for com.wireguard.android.backend.BackendException
    [Register("com/wireguard/android/backend/BackendException", DoNotGenerateAcw = true)]
    public sealed class BackendException : Java.Lang.Exception
    {
        /// <summary>
        /// JNI signature of the one Java constructor used here: a Reason and an Object varargs
        /// array, returning void. It must match the Register attribute below and the key passed to
        /// both create-instance calls.
        /// </summary>
        private const string CtorSignature = "(Lcom/wireguard/android/backend/BackendException$Reason;[Ljava/lang/Object;)V";

        /// <summary>
        /// Per-class JNI lookup table. Every member below resolves Java methods and fields through
        /// it, so the class name string must match the Java class exactly.
        /// </summary>
        private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/android/backend/BackendException", typeof(BackendException));

        internal static IntPtr class_ref => _members.JniPeerType.PeerReference.Handle;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers => _members;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass => _members.JniPeerType.PeerReference.Handle;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override Type ThresholdType => _members.ManagedPeerType;

        /// <summary>
        /// Used when a Java exception object already exists and only a managed wrapper is needed.
        /// The transfer value decides whether this wrapper takes over the given reference.
        /// </summary>
        internal BackendException(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        [Register(".ctor", CtorSignature, "")]
        public unsafe BackendException(Reason reason, params Java.Lang.Object[] format)
            : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // If a Java object is already attached, creating another would leave two Java objects
            // behind one wrapper, so construction stops here.
            if (Handle != IntPtr.Zero)
            {
                return;
            }

            // The managed format array is copied into a new Java Object array, held as a local
            // reference that the finally block releases.
            IntPtr nativeFormat = JNIEnv.NewArray(format);
            try
            {
                JniArgumentValue* args = stackalloc JniArgumentValue[2];
                // A null reason goes to Java as a null reference rather than failing on the
                // managed side.
                args[0] = new JniArgumentValue(reason == null ? IntPtr.Zero : reason.Handle);
                args[1] = new JniArgumentValue(nativeFormat);

                // StartCreateInstance creates the Java object, SetHandle binds it to this wrapper
                // and takes over its local reference, and FinishCreateInstance completes
                // construction. The three steps must run in this order with the same signature and
                // arguments.
                var instance = _members.InstanceMethods.StartCreateInstance(CtorSignature, GetType(), args);
                SetHandle(instance.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance(CtorSignature, this, args);
            }
            finally
            {
                // Copy-back and release run only for a non-null format, even when construction
                // threw. Java's array elements are written back into the managed array, then the
                // local reference is deleted so it does not build up in the JNI local frame.
                if (format != null)
                {
                    JNIEnv.CopyArray(nativeFormat, format);
                    JNIEnv.DeleteLocalRef(nativeFormat);
                }

                // Only raw handles went into the argument block, so both wrappers are kept
                // reachable until after the JNI call; this stops a finalizer from releasing those
                // Java objects mid-call.
                GC.KeepAlive(reason);
                GC.KeepAlive(format);
            }
        }

        [Register("getFormat", "()[Ljava/lang/Object;", "")]
        public unsafe Java.Lang.Object[] GetFormat()
        {
            var result = _members.InstanceMethods.InvokeAbstractObjectMethod("getFormat.()[Ljava/lang/Object;", this, null);
            // Converts the returned Java Object array into a managed array and releases the local
            // reference it arrived in.
            return (Java.Lang.Object[])JNIEnv.GetArray(result.Handle, JniHandleOwnership.TransferLocalRef, typeof(Java.Lang.Object));
        }

        [Register("getReason", "()Lcom/wireguard/android/backend/BackendException$Reason;", "")]
        public unsafe Reason GetReason()
        {
            var result = _members.InstanceMethods.InvokeAbstractObjectMethod("getReason.()Lcom/wireguard/android/backend/BackendException$Reason;", this, null);
            // Wraps the returned Java Reason constant and takes over the local reference.
            return Java.Lang.Object.GetObject<Reason>(result.Handle, JniHandleOwnership.TransferLocalRef);
        }

        // Managed wrapper for the BackendException.Reason Java enum
        [Register("com/wireguard/android/backend/BackendException$Reason", DoNotGenerateAcw = true)]
        public sealed class Reason : Java.Lang.Enum
        {
            /// <summary>
            /// Separate lookup table for the nested Java enum class; inside Reason it hides the
            /// outer _members.
            /// </summary>
            private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/android/backend/BackendException$Reason", typeof(Reason));

            /// <summary>
            /// Each constant property performs a fresh static-field read through GetValue on every
            /// access. The name strings must match the Java constant names exactly.
            /// </summary>
            [Register("DNS_RESOLUTION_FAILURE")]
            public static Reason DnsResolutionFailure => GetValue("DNS_RESOLUTION_FAILURE");

            [Register("GO_ACTIVATION_ERROR_CODE")]
            public static Reason GoActivationErrorCode => GetValue("GO_ACTIVATION_ERROR_CODE");

            [Register("TUNNEL_MISSING_CONFIG")]
            public static Reason TunnelMissingConfig => GetValue("TUNNEL_MISSING_CONFIG");

            [Register("TUN_CREATION_ERROR")]
            public static Reason TunCreationError => GetValue("TUN_CREATION_ERROR");

            [Register("UNABLE_TO_START_VPN")]
            public static Reason UnableToStartVpn => GetValue("UNABLE_TO_START_VPN");

            [Register("UNKNOWN_KERNEL_MODULE_NAME")]
            public static Reason UnknownKernelModuleName => GetValue("UNKNOWN_KERNEL_MODULE_NAME");

            [Register("VPN_NOT_AUTHORIZED")]
            public static Reason VpnNotAuthorized => GetValue("VPN_NOT_AUTHORIZED");

            [Register("WG_QUICK_CONFIG_ERROR_CODE")]
            public static Reason WgQuickConfigErrorCode => GetValue("WG_QUICK_CONFIG_ERROR_CODE");

            internal static IntPtr class_ref => _members.JniPeerType.PeerReference.Handle;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override JniPeerMembers JniPeerMembers => _members;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            protected override IntPtr ThresholdClass => _members.JniPeerType.PeerReference.Handle;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            protected override Type ThresholdType => _members.ManagedPeerType;

            internal Reason(IntPtr javaReference, JniHandleOwnership transfer)
                : base(javaReference, transfer)
            {
            }

            private static Reason GetValue(string fieldName)
            {
                // The field key is the constant name, a dot and the field's JNI type descriptor;
                // for VpnNotAuthorized it is VPN_NOT_AUTHORIZED followed by
                // ".Lcom/wireguard/android/backend/BackendException$Reason;".
                var field = _members.StaticFields.GetObjectValue(fieldName + ".Lcom/wireguard/android/backend/BackendException$Reason;");
                return GetObject<Reason>(field.Handle, JniHandleOwnership.TransferLocalRef);
            }

            [Register("valueOf", "(Ljava/lang/String;)Lcom/wireguard/android/backend/BackendException$Reason;", "")]
            public static unsafe Reason ValueOf(string name)
            {
                // The managed name becomes a Java string local reference, deleted in finally
                // whether or not valueOf throws.
                IntPtr nativeName = JNIEnv.NewString(name);
                try
                {
                    JniArgumentValue* args = stackalloc JniArgumentValue[1];
                    args[0] = new JniArgumentValue(nativeName);

                    // Java's enum valueOf needs an exact constant name; an unknown name makes the
                    // Java call throw rather than return null.
                    var result = _members.StaticMethods.InvokeObjectMethod("valueOf.(Ljava/lang/String;)Lcom/wireguard/android/backend/BackendException$Reason;", args);
                    return GetObject<Reason>(result.Handle, JniHandleOwnership.TransferLocalRef);
                }
                finally
                {
                    JNIEnv.DeleteLocalRef(nativeName);
                }
            }

            [Register("values", "()[Lcom/wireguard/android/backend/BackendException$Reason;", "")]
            public static unsafe Reason[] Values()
            {
                // Java's values() returns a new array of all constants in declaration order,
                // converted here to managed Reason wrappers.
                var result = _members.StaticMethods.InvokeObjectMethod("values.()[Lcom/wireguard/android/backend/BackendException$Reason;", null);
                return (Reason[])JNIEnv.GetArray(result.Handle, JniHandleOwnership.TransferLocalRef, typeof(Reason));
            }
        }
    }
}
