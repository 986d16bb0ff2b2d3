using System.Runtime.InteropServices;
using Cyverex.Agent.ForestRecovery.Common.Native;

namespace Cyverex.Agent.ForestRecovery.Security.Native
{
	/// <summary>
	/// Thin instance wrapper over nativeapi.dll, so the service layer depends on ISecurNativeApi
	/// rather than on static imports.
	/// </summary>
	public class SecurNativeApi : ISecurNativeApi
	{
		#region Client

		private static class Import
		{
			private const string NativeApiDll = "nativeapi.dll";

			/// <summary>
			/// The bool-returning imports set last error, so the caller reads a false result back
			/// through Marshal.GetLastWin32Error.
			/// </summary>
			[DllImport(NativeApiDll, SetLastError = true)]
			public static extern bool PurgeAllSessionsKerberosTickets();

			[DllImport(NativeApiDll, SetLastError = true)]
			public static extern bool PurgeKerberosTickets();

			/// <summary>
			/// Returns a status code directly instead of a bool, so no last error is read for this
			/// call.
			/// </summary>
			[DllImport(NativeApiDll, CallingConvention = CallingConvention.StdCall, ExactSpelling = true, CharSet = CharSet.Unicode)]
			public static extern Win32Error SetAccountPassword([MarshalAs(UnmanagedType.BStr)] string accountName, [MarshalAs(UnmanagedType.BStr)] string password);

			[DllImport(NativeApiDll, CallingConvention = CallingConvention.StdCall, ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool ResetLocalMachinePassword([MarshalAs(UnmanagedType.BStr)] string newPassword);

			/// <summary>
			/// The marshaller copies the out BSTR into a managed string. SecurService splits that
			/// string on ';'.
			/// </summary>
			[DllImport(NativeApiDll, CallingConvention = CallingConvention.StdCall, ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool GetDomainTrusts([MarshalAs(UnmanagedType.BStr)] out string domains);

			[DllImport(NativeApiDll, CallingConvention = CallingConvention.StdCall, ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
			public static extern bool ResetDomainTrust([MarshalAs(UnmanagedType.BStr)] string domainName, [MarshalAs(UnmanagedType.BStr)] string password);
		}

		public bool PurgeAllSessionsKerberosTickets()
		{
			return Import.PurgeAllSessionsKerberosTickets();
		}

		public bool PurgeKerberosTickets()
		{
			return Import.PurgeKerberosTickets();
		}

		public Win32Error SetAccountPassword(string accountName, string password)
		{
			return Import.SetAccountPassword(accountName, password);
		}

		public bool ResetLocalMachinePassword(string newPassword)
		{
			return Import.ResetLocalMachinePassword(newPassword);
		}

		public bool GetDomainTrusts(out string domains)
		{
			return Import.GetDomainTrusts(out domains);
		}

		public bool ResetDomainTrust(string domainName, string password)
		{
			return Import.ResetDomainTrust(domainName, password);
		}

		#endregion Client
	}
}
