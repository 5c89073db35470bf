using Android.Runtime;
using System;
using System.Collections.Generic;

#nullable enable

namespace Com.Wireguard.Android.Backend {

	/// <summary>
	/// Binding for the <c>com.wireguard.android.backend.Backend</c> interface.
	/// </summary>
	/// <java-name>com/wireguard/android/backend/Backend</java-name>
	[global::Android.Runtime.Register ("com/wireguard/android/backend/Backend", "", "Com.Wireguard.Android.Backend.IBackendInvoker")]
	public interface IBackend : global::Android.Runtime.IJavaObject, IDisposable, global::Java.Interop.IJavaPeerable
	{
		/// <summary>
		/// Binding for <c>boolean com.wireguard.android.backend.Backend.isAlwaysOn()</c>.
		/// </summary>
		unsafe bool IsAlwaysOn {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='isAlwaysOn' and count(parameter)=0]"
			[global::Android.Runtime.Register ("isAlwaysOn", "()Z", "GetIsAlwaysOnHandler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
			get;
		}

		/// <summary>
		/// Binding for <c>boolean com.wireguard.android.backend.Backend.isLockdownEnabled()</c>.
		/// </summary>
		unsafe bool IsLockdownEnabled {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='isLockdownEnabled' and count(parameter)=0]"
			[global::Android.Runtime.Register ("isLockdownEnabled", "()Z", "GetIsLockdownEnabledHandler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
			get;
		}

		/// <summary>
		/// Binding for <c>java.util.Set com.wireguard.android.backend.Backend.getRunningTunnelNames()</c>.
		/// </summary>
		unsafe global::System.Collections.Generic.ICollection<string> RunningTunnelNames {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='getRunningTunnelNames' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getRunningTunnelNames", "()Ljava/util/Set;", "GetGetRunningTunnelNamesHandler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
			get;
		}

		/// <summary>
		/// Binding for <c>java.lang.String com.wireguard.android.backend.Backend.getVersion()</c>.
		/// </summary>
		unsafe string Version {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='getVersion' and count(parameter)=0]"
			[global::Android.Runtime.Register ("getVersion", "()Ljava/lang/String;", "GetGetVersionHandler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
			get;
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='getState' and count(parameter)=1 and parameter[1][@type='com.wireguard.android.backend.Tunnel']]"
		[global::Android.Runtime.Register ("getState", "(Lcom/wireguard/android/backend/Tunnel;)Lcom/wireguard/android/backend/Tunnel$State;", "GetGetState_Lcom_wireguard_android_backend_Tunnel_Handler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
		ITunnel.State GetState (ITunnel p0);

		// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='getStatistics' and count(parameter)=1 and parameter[1][@type='com.wireguard.android.backend.Tunnel']]"
		[global::Android.Runtime.Register ("getStatistics", "(Lcom/wireguard/android/backend/Tunnel;)Lcom/wireguard/android/backend/Statistics;", "GetGetStatistics_Lcom_wireguard_android_backend_Tunnel_Handler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
		Com.Wireguard.Android.Backend.Statistics? GetStatistics (ITunnel p0);

		/// <summary>
		/// Binding for <c>com.wireguard.android.backend.Tunnel.State com.wireguard.android.backend.Backend.setState(com.wireguard.android.backend.Tunnel, com.wireguard.android.backend.Tunnel.State, com.wireguard.config.Config)</c>.
		/// </summary>
		// Metadata.xml XPath method reference: path="/api/package[@name='com.wireguard.android.backend']/interface[@name='Backend']/method[@name='setState' and count(parameter)=3 and parameter[1][@type='com.wireguard.android.backend.Tunnel'] and parameter[2][@type='com.wireguard.android.backend.Tunnel.State'] and parameter[3][@type='com.wireguard.config.Config']]"
		[global::Android.Runtime.Register ("setState", "(Lcom/wireguard/android/backend/Tunnel;Lcom/wireguard/android/backend/Tunnel$State;Lcom/wireguard/config/Config;)Lcom/wireguard/android/backend/Tunnel$State;", "GetSetState_Lcom_wireguard_android_backend_Tunnel_Lcom_wireguard_android_backend_Tunnel_State_Lcom_wireguard_config_Config_Handler:Com.Wireguard.Android.Backend.IBackendInvoker, NorvaDex")]
		ITunnel.State SetState (ITunnel p0, ITunnel.State p1, Com.Wireguard.Config.Config p2);
	}
}
