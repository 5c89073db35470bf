/*
 * Wraps the Java exception class com/wireguard/config/ParseException so managed code can create
 * it, throw it and read its parsing class and offending text through JNI. Each constructor builds
 * a matching Java instance by filling a JNI argument array and binding the new object to this
 * managed peer, then frees its temporary references. The two getters call the Java methods by name
 * and signature through the shared _members table. The static handler methods give the Java side a
 * way to call back into managed getters, so a managed subclass that overrides them is used from
 * Java too.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Com.Wireguard.Config {
	/// <java-name>com/wireguard/config/ParseException</java-name>
	[global::Android.Runtime.Register ("com/wireguard/config/ParseException", DoNotGenerateAcw=true)]
	public class ParseException : global::Java.Lang.Exception {
		/// <summary>
		/// Cached native callback for getParsingClass; it stays null until
		/// GetGetParsingClassHandler first runs, and is then reused.
		/// </summary>
		static Delegate? cb_getParsingClass;
#pragma warning disable 0169
		/// <summary>
		/// Connector named in the Register attribute on ParsingClass: the runtime calls it when it
		/// registers an override. It builds the marshalling delegate on first use and returns the
		/// cached one afterwards.
		/// </summary>
		static Delegate GetGetParsingClassHandler ()
		{
			if (cb_getParsingClass is null)
				cb_getParsingClass = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetParsingClass);
			return cb_getParsingClass;
		}

		/// <summary>
		/// Entry point used when Java calls getParsingClass on an object backed by a managed
		/// subclass. It looks up the managed peer for the Java this-handle, reads the possibly
		/// overridden ParsingClass, and hands the result back to Java as a new local reference.
		/// </summary>
		static IntPtr n_GetParsingClass (IntPtr jnienv, IntPtr native__this)
		{
			// DoNotTransfer because the this-handle belongs to the JNI caller and must not be
			// released by the lookup.
			var __this = global::Java.Lang.Object.GetObject<Com.Wireguard.Config.ParseException> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.ToLocalJniHandle (__this.ParsingClass);
		}
#pragma warning restore 0169

#pragma warning disable 0169
		/// <summary>
		/// Same lazy create-and-cache pattern as GetGetParsingClassHandler, for the getText
		/// connector.
		/// </summary>
		static Delegate GetGetTextHandler ()
		{
			if (cb_getText is null)
				cb_getText = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetText);
			return cb_getText;
		}

		/// <summary>
		/// Java-to-managed callback for getText. It converts the managed TextFormatted value back
		/// into a local JNI reference for the caller.
		/// </summary>
		static IntPtr n_GetText (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<Com.Wireguard.Config.ParseException> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return CharSequence.ToLocalJniHandle (__this.TextFormatted);
		}
#pragma warning restore 0169

		/// <summary>
		/// Cached native callback for getText, filled by GetGetTextHandler on its first call.
		/// </summary>
		static Delegate? cb_getText;

		/// <summary>
		/// Binding table for the Java class, shared by all instances. Every constructor and getter
		/// looks up its JNI method through it using the method's name and signature.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/wireguard/config/ParseException", typeof (ParseException));

		/// <summary>
		/// Raw JNI handle of the Java class object, taken from the shared binding table.
		/// </summary>
		internal static IntPtr class_ref {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java object instead of creating one; transfer says whether this peer
		/// takes over the given reference.
		/// </summary>
		protected ParseException (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, global::Java.Lang.ICharSequence? text)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A non-zero handle means this peer is already bound to a Java object, for example
			// when the runtime built it for an existing Java instance. Creating a second Java
			// object here would replace that binding.
			if (Handle != IntPtr.Zero)
				return;

			// Local JNI reference for the text. It must be freed in the finally block, whether or
			// not construction succeeds.
			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			try {
				// Slot count matches the JNI signature: two parameter types here, so slot 0 holds
				// the class and slot 1 holds the text.
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				// The cast lets the code read Handle on the class object. A null parsingClass
				// becomes IntPtr.Zero, which Java receives as null.
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				// Passing GetType() instead of the fixed class lets the runtime choose the Java
				// type that matches a managed subclass.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;)V", GetType (), __args);
				// The handle is bound before FinishCreateInstance runs the Java constructor, so
				// any callback into overridden getters during construction already finds this
				// peer.
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;)V", this, __args);
			} finally {
				// Freeing the text reference in finally means an exception from the Java
				// constructor does not leak it.
				JNIEnv.DeleteLocalRef (native_text);
				// Keeps the managed arguments reachable until the JNI call has returned, so their
				// handles stay valid during the call.
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, string? text)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// Same flow as the ICharSequence overload. The managed string is converted with the
			// same CharSequence helper because the Java parameter is a CharSequence.
			if (Handle != IntPtr.Zero)
				return;

			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, global::Java.Lang.ICharSequence? text, string? message)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			// The message goes through NewString instead of the CharSequence helper because the
			// third Java parameter is declared as String.
			IntPtr native_message = JNIEnv.NewString (message);
			try {
				// The signature (Class, CharSequence, String) has three parameter types, so three
				// slots: 0 class, 1 text, 2 message.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				__args [2] = new JniArgumentValue (native_message);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				// Both temporary references, text and message, are freed here. The class handle is
				// borrowed from a live managed peer and is not freed.
				JNIEnv.DeleteLocalRef (native_message);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, string? text, string? message)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			// Java String for the message, released in the finally block together with the text
			// reference.
			IntPtr native_message = JNIEnv.NewString (message);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				__args [2] = new JniArgumentValue (native_message);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				JNIEnv.DeleteLocalRef (native_message);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;Ljava/lang/Throwable;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, global::Java.Lang.ICharSequence? text, string? message, global::Java.Lang.Throwable? cause)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			IntPtr native_message = JNIEnv.NewString (message);
			try {
				// Four slots for (Class, CharSequence, String, Throwable); slot 3 is the cause.
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				__args [2] = new JniArgumentValue (native_message);
				// A null cause is passed as IntPtr.Zero, so the Java exception is created without
				// a chained cause.
				__args [3] = new JniArgumentValue (cause == null ? IntPtr.Zero : cause.Handle);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;Ljava/lang/Throwable;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;Ljava/lang/Throwable;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				JNIEnv.DeleteLocalRef (native_message);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
				// The cause is kept alive as well, because only its raw handle was copied into the
				// argument array.
				global::System.GC.KeepAlive (cause);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;Ljava/lang/Throwable;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, string? text, string? message, global::Java.Lang.Throwable? cause)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			IntPtr native_message = JNIEnv.NewString (message);
			try {
				// Same four-slot layout as the ICharSequence overload: class, text, message,
				// cause.
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				__args [2] = new JniArgumentValue (native_message);
				__args [3] = new JniArgumentValue (cause == null ? IntPtr.Zero : cause.Handle);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;Ljava/lang/Throwable;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/String;Ljava/lang/Throwable;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				JNIEnv.DeleteLocalRef (native_message);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
				global::System.GC.KeepAlive (cause);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/Throwable;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, global::Java.Lang.ICharSequence? text, global::Java.Lang.Throwable? cause)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			try {
				// Three slots for (Class, CharSequence, Throwable): the cause sits at index 2
				// because this overload has no message.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				__args [2] = new JniArgumentValue (cause == null ? IntPtr.Zero : cause.Handle);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/Throwable;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/Throwable;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
				global::System.GC.KeepAlive (cause);
			}
		}

		// Metadata.xml XPath class reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']"
		[Register (".ctor", "(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/Throwable;)V", "")]
		public unsafe ParseException (global::Java.Lang.Class? parsingClass, string? text, global::Java.Lang.Throwable? cause)
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			if (Handle != IntPtr.Zero)
				return;

			// The string text becomes a local CharSequence reference here, and is deleted in the
			// finally block below.
			IntPtr native_text = CharSequence.ToLocalJniHandle (text);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((global::Java.Lang.Object?) parsingClass)?.Handle ?? IntPtr.Zero);
				__args [1] = new JniArgumentValue (native_text);
				// Uses the same null-to-IntPtr.Zero mapping for the cause as the four-argument
				// overloads.
				__args [2] = new JniArgumentValue (cause == null ? IntPtr.Zero : cause.Handle);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/Throwable;)V", GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/lang/Class;Ljava/lang/CharSequence;Ljava/lang/Throwable;)V", this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_text);
				global::System.GC.KeepAlive (parsingClass);
				global::System.GC.KeepAlive (text);
				global::System.GC.KeepAlive (cause);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']/method[@name='getParsingClass' and count(parameter)=0]"
		public unsafe virtual global::Java.Lang.Class? ParsingClass {
			// Links the getter to GetGetParsingClassHandler, so the runtime can route Java calls
			// to a managed override of this property.
			[Register ("getParsingClass", "()Ljava/lang/Class;", "GetGetParsingClassHandler")]
			get {
				// Lookup key made of the method name and its JNI signature, joined by a dot, used
				// to find the method in the binding table.
				const string __id = "getParsingClass.()Ljava/lang/Class;";
				// Virtual invocation, so an override of getParsingClass in a Java subclass is the
				// one that runs.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// TransferLocalRef lets the wrapper take over the returned local reference; a null
				// Java result yields null.
				return global::Java.Lang.Object.GetObject<global::Java.Lang.Class> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.config']/class[@name='ParseException']/method[@name='getText' and count(parameter)=0]"
		public unsafe virtual global::Java.Lang.ICharSequence? TextFormatted {
			// Connects this getter to GetGetTextHandler for managed overrides called from Java.
			[Register ("getText", "()Ljava/lang/CharSequence;", "GetGetTextHandler")]
			get {
				const string __id = "getText.()Ljava/lang/CharSequence;";
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// Wraps the result as the ICharSequence interface, since the Java method is
				// declared to return a CharSequence.
				return global::Java.Lang.Object.GetObject<global::Java.Lang.ICharSequence> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// String form of TextFormatted. It calls into Java on every read, and the result is not
		/// cached.
		/// </summary>
		public string? Text {
			get {
				// Reading the property once into a local variable makes a single JNI call, even
				// though the value is used twice.
				global::Java.Lang.ICharSequence? value = TextFormatted;
				if (value != null) {
					return value.ToString ();
				}
				// A null Java text stays null instead of becoming an empty string.
				return null;
			}
		}

	}
}
