/*
 * Exposes to managed code, over JNI, the Java GoBackend that reads and changes tunnel state, along
 * with its VpnService subclass and AlwaysOnCallback interface. Outbound calls put wrapper handles
 * into a stack-allocated argument block and invoke through the shared _members table by
 * "name.signature" key. They take over the returned local reference and keep argument wrappers
 * alive until the call returns. Inbound calls from Java run the other way: a static n_ method,
 * reached through a delegate created once and kept in a static field, finds the managed peer for
 * the Java object and calls the managed member. IAlwaysOnCallbackInvoker wraps Java-side callback
 * objects so managed code can call alwaysOnTriggered on them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Android.Content;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Android.Backend
{
    // Managed wrapper for com.wireguard.android.backend.GoBackend
    [Register("com/wireguard/android/backend/GoBackend", DoNotGenerateAcw = true)]
    public sealed class GoBackend : Java.Lang.Object, IBackend
    {
        /// <summary>
        /// JNI signature of the constructor taking an Android Context, shared by the Register
        /// attribute and both create-instance calls.
        /// </summary>
        private const string CtorSignature = "(Landroid/content/Context;)V";

        private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/android/backend/GoBackend", typeof(GoBackend));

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
        /// Wraps a Java GoBackend that already exists; transfer decides whether this wrapper takes
        /// over that reference.
        /// </summary>
        internal GoBackend(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Creates a new Java GoBackend bound to the given Context.
        /// </summary>
        [Register(".ctor", CtorSignature, "")]
        public unsafe GoBackend(Context context)
            : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            if (Handle != IntPtr.Zero)
            {
                return;
            }

            try
            {
                JniArgumentValue* args = stackalloc JniArgumentValue[1];
                // A null context is sent to Java as a null reference; the finally block keeps the
                // context wrapper alive until the call ends.
                args[0] = new JniArgumentValue(context == null ? IntPtr.Zero : context.Handle);

                // Same three-step creation as the other constructors: create the Java object, bind
                // it and take over its local reference, then finish with the same signature and
                // arguments.
                var instance = _members.InstanceMethods.StartCreateInstance(CtorSignature, GetType(), args);
                SetHandle(instance.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance(CtorSignature, this, args);
            }
            finally
            {
                GC.KeepAlive(context);
            }
        }

        /// <summary>
        /// Each read makes a JNI call; nothing is cached on the managed side.
        /// </summary>
        public unsafe bool IsAlwaysOn
        {
            [Register("isAlwaysOn", "()Z", "")]
            get => _members.InstanceMethods.InvokeAbstractBooleanMethod("isAlwaysOn.()Z", this, null);
        }

        public unsafe bool IsLockdownEnabled
        {
            [Register("isLockdownEnabled", "()Z", "")]
            get => _members.InstanceMethods.InvokeAbstractBooleanMethod("isLockdownEnabled.()Z", this, null);
        }

        public unsafe ICollection<string> RunningTunnelNames
        {
            [Register("getRunningTunnelNames", "()Ljava/util/Set;", "")]
            get
            {
                var result = _members.InstanceMethods.InvokeAbstractObjectMethod("getRunningTunnelNames.()Ljava/util/Set;", this, null);
                // The returned Java Set is wrapped as a JavaSet of strings that takes over the
                // local reference, and is handed out through ICollection.
                return JavaSet<string>.FromJniHandle(result.Handle, JniHandleOwnership.TransferLocalRef);
            }
        }

        public unsafe string Version
        {
            [Register("getVersion", "()Ljava/lang/String;", "")]
            get
            {
                var result = _members.InstanceMethods.InvokeAbstractObjectMethod("getVersion.()Ljava/lang/String;", this, null);
                // Converts the Java string to a managed string and releases the local reference.
                return JNIEnv.GetString(result.Handle, JniHandleOwnership.TransferLocalRef);
            }
        }

        [Register("getState", "(Lcom/wireguard/android/backend/Tunnel;)Lcom/wireguard/android/backend/Tunnel$State;", "")]
        public unsafe ITunnel.State GetState(ITunnel tunnel)
        {
            try
            {
                JniArgumentValue* args = stackalloc JniArgumentValue[1];
                // The tunnel's handle is reached by a cast to Java.Lang.Object, so an ITunnel that
                // is not a Java.Lang.Object throws InvalidCastException here, before Java is
                // called.
                args[0] = new JniArgumentValue(tunnel == null ? IntPtr.Zero : ((Java.Lang.Object)tunnel).Handle);

                var result = _members.InstanceMethods.InvokeAbstractObjectMethod("getState.(Lcom/wireguard/android/backend/Tunnel;)Lcom/wireguard/android/backend/Tunnel$State;", this, args);
                return GetObject<ITunnel.State>(result.Handle, JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                // Runs in finally so the tunnel wrapper stays alive past the JNI call even when
                // Java throws.
                GC.KeepAlive(tunnel);
            }
        }

        [Register("getStatistics", "(Lcom/wireguard/android/backend/Tunnel;)Lcom/wireguard/android/backend/Statistics;", "")]
        public unsafe Statistics GetStatistics(ITunnel tunnel)
        {
            try
            {
                JniArgumentValue* args = stackalloc JniArgumentValue[1];
                args[0] = new JniArgumentValue(tunnel == null ? IntPtr.Zero : ((Java.Lang.Object)tunnel).Handle);

                var result = _members.InstanceMethods.InvokeAbstractObjectMethod("getStatistics.(Lcom/wireguard/android/backend/Tunnel;)Lcom/wireguard/android/backend/Statistics;", this, args);
                return GetObject<Statistics>(result.Handle, JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                GC.KeepAlive(tunnel);
            }
        }

        [Register("setAlwaysOnCallback", "(Lcom/wireguard/android/backend/GoBackend$AlwaysOnCallback;)V", "")]
        public static unsafe void SetAlwaysOnCallback(IAlwaysOnCallback cb)
        {
            try
            {
                JniArgumentValue* args = stackalloc JniArgumentValue[1];
                // Static call on the Java class rather than on one backend instance; a null
                // callback is passed through as a null reference.
                args[0] = new JniArgumentValue(cb == null ? IntPtr.Zero : ((Java.Lang.Object)cb).Handle);

                _members.StaticMethods.InvokeVoidMethod("setAlwaysOnCallback.(Lcom/wireguard/android/backend/GoBackend$AlwaysOnCallback;)V", args);
            }
            finally
            {
                GC.KeepAlive(cb);
            }
        }

        [Register("setState", "(Lcom/wireguard/android/backend/Tunnel;Lcom/wireguard/android/backend/Tunnel$State;Lcom/wireguard/config/Config;)Lcom/wireguard/android/backend/Tunnel$State;", "")]
        public unsafe ITunnel.State SetState(ITunnel tunnel, ITunnel.State state, Com.Wireguard.Config.Config config)
        {
            try
            {
                // The three arguments are packed in Java parameter order; any null is sent as a
                // null reference.
                JniArgumentValue* args = stackalloc JniArgumentValue[3];
                args[0] = new JniArgumentValue(tunnel == null ? IntPtr.Zero : ((Java.Lang.Object)tunnel).Handle);
                args[1] = new JniArgumentValue(state == null ? IntPtr.Zero : state.Handle);
                args[2] = new JniArgumentValue(config == null ? IntPtr.Zero : config.Handle);

                var result = _members.InstanceMethods.InvokeAbstractObjectMethod("setState.(Lcom/wireguard/android/backend/Tunnel;Lcom/wireguard/android/backend/Tunnel$State;Lcom/wireguard/config/Config;)Lcom/wireguard/android/backend/Tunnel$State;", this, args);
                return GetObject<ITunnel.State>(result.Handle, JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                // All three wrappers are kept alive because only their raw handles sit in the
                // stack-allocated argument block.
                GC.KeepAlive(tunnel);
                GC.KeepAlive(state);
                GC.KeepAlive(config);
            }
        }

        // Invoker used when Java hands an AlwaysOnCallback instance to managed code
        [Register("com/wireguard/android/backend/GoBackend$AlwaysOnCallback", DoNotGenerateAcw = true)]
        internal class IAlwaysOnCallbackInvoker : Java.Lang.Object, IAlwaysOnCallback
        {
            /// <summary>
            /// Lookup table for the Java interface; Validate checks incoming objects against its
            /// class.
            /// </summary>
            private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/android/backend/GoBackend$AlwaysOnCallback", typeof(IAlwaysOnCallbackInvoker));

            /// <summary>
            /// Holds the Java-to-managed delegate once it exists, so it is built only once and
            /// stays referenced while Java can still call it.
            /// </summary>
            private static Delegate? cb_alwaysOnTriggered;

            /// <summary>
            /// Global reference to the runtime class of the wrapped Java object, not to the
            /// interface; method IDs are looked up against it.
            /// </summary>
            private IntPtr class_ref;
            /// <summary>
            /// JNI method ID for alwaysOnTriggered, filled on first use and then reused by this
            /// invoker.
            /// </summary>
            private IntPtr id_alwaysOnTriggered;

            private static IntPtr java_class_ref => _members.JniPeerType.PeerReference.Handle;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override JniPeerMembers JniPeerMembers => _members;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            protected override IntPtr ThresholdClass => class_ref;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            protected override Type ThresholdType => _members.ManagedPeerType;

            /// <summary>
            /// Validate runs before the base constructor takes the handle, so a non-matching object
            /// is rejected before this wrapper owns it.
            /// </summary>
            public IAlwaysOnCallbackInvoker(IntPtr handle, JniHandleOwnership transfer)
                : base(Validate(handle), transfer)
            {
                // GetObjectClass returns a local reference. It is promoted to a global one so it
                // outlives the current JNI frame, and the local one is then deleted.
                IntPtr localClass = JNIEnv.GetObjectClass(Handle);
                class_ref = JNIEnv.NewGlobalRef(localClass);
                JNIEnv.DeleteLocalRef(localClass);
            }

            public static IAlwaysOnCallback GetObject(IntPtr handle, JniHandleOwnership transfer)
            {
                return GetObject<IAlwaysOnCallback>(handle, transfer);
            }

            private static IntPtr Validate(IntPtr handle)
            {
                // A handle whose class does not implement the Java AlwaysOnCallback interface
                // throws InvalidCastException naming its actual Java class.
                if (!JNIEnv.IsInstanceOf(handle, java_class_ref))
                {
                    throw new InvalidCastException("Unable to convert instance of type '" + JNIEnv.GetClassNameFromInstance(handle) + "' to type 'com.wireguard.android.backend.GoBackend.AlwaysOnCallback'.");
                }

                return handle;
            }

            protected override void Dispose(bool disposing)
            {
                // Frees the global class reference first, and only then lets the base release the
                // object handle.
                if (class_ref != IntPtr.Zero)
                {
                    JNIEnv.DeleteGlobalRef(class_ref);
                }

                // Zeroing the field means a second Dispose skips the delete instead of freeing the
                // same global reference twice.
                class_ref = IntPtr.Zero;
                base.Dispose(disposing);
            }

            private static Delegate GetAlwaysOnTriggeredHandler()
            {
                // The delegate is created on the first request and reused after that.
                cb_alwaysOnTriggered ??= JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_V(n_AlwaysOnTriggered));
                return cb_alwaysOnTriggered;
            }

            /// <summary>
            /// Entry point when Java calls alwaysOnTriggered on a managed implementation.
            /// DoNotTransfer is used because the this reference belongs to the JNI caller, not to
            /// the wrapper.
            /// </summary>
            private static void n_AlwaysOnTriggered(IntPtr jnienv, IntPtr native__this)
            {
                var callback = GetObject<IAlwaysOnCallback>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                callback.AlwaysOnTriggered();
            }

            public void AlwaysOnTriggered()
            {
                // The method ID is looked up lazily against the object's runtime class and cached
                // per invoker instance.
                if (id_alwaysOnTriggered == IntPtr.Zero)
                {
                    id_alwaysOnTriggered = JNIEnv.GetMethodID(class_ref, "alwaysOnTriggered", "()V");
                }

                // Managed-to-Java call; the Java method is chosen by normal virtual dispatch on
                // the wrapped object.
                JNIEnv.CallVoidMethod(Handle, id_alwaysOnTriggered);
            }
        }

        // Managed wrapper for the backend's VPN service
        [Register("com/wireguard/android/backend/GoBackend$VpnService", DoNotGenerateAcw = true)]
        public class VpnService : global::Android.Net.VpnService
        {
            /// <summary>
            /// Lookup table for the Java GoBackend$VpnService class.
            /// </summary>
            private static readonly JniPeerMembers _members = new XAPeerMembers("com/wireguard/android/backend/GoBackend$VpnService", typeof(VpnService));

            /// <summary>
            /// Delegates for the two Java methods a managed subclass can override; each is created
            /// once on request and kept so it stays referenced.
            /// </summary>
            private static Delegate? cb_getBuilder;
            private static Delegate? cb_setOwner_Lcom_wireguard_android_backend_GoBackend_;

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
            /// Wraps an existing Java service object; protected, so it is reachable from
            /// subclasses.
            /// </summary>
            protected VpnService(IntPtr javaReference, JniHandleOwnership transfer)
                : base(javaReference, transfer)
            {
            }

            [Register(".ctor", "()V", "")]
            public unsafe VpnService()
                : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
            {
                if (Handle != IntPtr.Zero)
                {
                    return;
                }

                // The Java no-argument constructor takes no arguments, so null is passed in place
                // of an argument block.
                var instance = _members.InstanceMethods.StartCreateInstance("()V", GetType(), null);
                SetHandle(instance.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance("()V", this, null);
            }

            private static Delegate GetGetBuilderHandler()
            {
                cb_getBuilder ??= JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_L(n_GetBuilder));
                return cb_getBuilder;
            }

            private static IntPtr n_GetBuilder(IntPtr jnienv, IntPtr native__this)
            {
                // Reached when Java calls getBuilder on a managed subclass: finds the managed peer
                // without taking the caller's reference and reads its Builder, which may be an
                // override.
                var service = GetObject<VpnService>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                // The managed result becomes a new local reference that Java receives as the
                // method's return value.
                return JNIEnv.ToLocalJniHandle(service.Builder);
            }

            public virtual unsafe global::Android.Net.VpnService.Builder Builder
            {
                [Register("getBuilder", "()Landroid/net/VpnService$Builder;", "GetGetBuilderHandler")]
                get
                {
                    // InvokeVirtualObjectMethod dispatches virtually for this exact type but calls
                    // the Java method non-virtually for a managed subclass. An override calling
                    // base.Builder therefore reaches Java instead of looping back through
                    // n_GetBuilder.
                    var result = _members.InstanceMethods.InvokeVirtualObjectMethod("getBuilder.()Landroid/net/VpnService$Builder;", this, null);
                    return GetObject<global::Android.Net.VpnService.Builder>(result.Handle, JniHandleOwnership.TransferLocalRef);
                }
            }

            private static Delegate GetSetOwner_Lcom_wireguard_android_backend_GoBackend_Handler()
            {
                cb_setOwner_Lcom_wireguard_android_backend_GoBackend_ ??= JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_V(n_SetOwner_Lcom_wireguard_android_backend_GoBackend_));
                return cb_setOwner_Lcom_wireguard_android_backend_GoBackend_;
            }

            private static void n_SetOwner_Lcom_wireguard_android_backend_GoBackend_(IntPtr jnienv, IntPtr native__this, IntPtr native_owner)
            {
                var service = GetObject<VpnService>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                // Looks up the owner without taking the caller's reference; a null Java owner maps
                // to a null managed owner.
                var owner = GetObject<GoBackend>(native_owner, JniHandleOwnership.DoNotTransfer);
                service.SetOwner(owner);
            }

            [Register("setOwner", "(Lcom/wireguard/android/backend/GoBackend;)V", "GetSetOwner_Lcom_wireguard_android_backend_GoBackend_Handler")]
            public virtual unsafe void SetOwner(GoBackend owner)
            {
                try
                {
                    JniArgumentValue* args = stackalloc JniArgumentValue[1];
                    // A null owner is sent to Java as a null reference.
                    args[0] = new JniArgumentValue(owner == null ? IntPtr.Zero : owner.Handle);

                    // The same virtual or non-virtual rule as for Builder applies, so a subclass
                    // override calling base.SetOwner reaches the Java method.
                    _members.InstanceMethods.InvokeVirtualVoidMethod("setOwner.(Lcom/wireguard/android/backend/GoBackend;)V", this, args);
                }
                finally
                {
                    GC.KeepAlive(owner);
                }
            }
        }

        // Callback raised when the system's always-on VPN setting starts the backend
        [Register("com/wireguard/android/backend/GoBackend$AlwaysOnCallback", "", "Com.Wireguard.Android.Backend.GoBackend/IAlwaysOnCallbackInvoker")]
        public interface IAlwaysOnCallback : IJavaObject, IDisposable, IJavaPeerable
        {
            /// <summary>
            /// The connector string names the handler on IAlwaysOnCallbackInvoker that links Java
            /// calls to alwaysOnTriggered with managed implementations of this interface.
            /// </summary>
            [Register("alwaysOnTriggered", "()V", "GetAlwaysOnTriggeredHandler:Com.Wireguard.Android.Backend.GoBackend/IAlwaysOnCallbackInvoker, NorvaDex")]
            void AlwaysOnTriggered();
        }
    }
}
