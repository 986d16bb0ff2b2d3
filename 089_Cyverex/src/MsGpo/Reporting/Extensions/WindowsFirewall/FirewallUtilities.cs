/*
 * Resolves an indirect resource string through the Windows shell function SHLoadIndirectString,
 * and falls back to the input text when that fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	internal class FirewallUtilities
	{
		private class NativeMethods
		{
			[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
			public static extern uint SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, uint cchOutBuf, IntPtr ppvReserved);

			private NativeMethods() { }
		}

		private FirewallUtilities()
		{
		}

		public static string LoadIndirectStringInternal(string indirectString)
		{
			// Output is capped at 2048 characters, the same count passed as cchOutBuf.
			StringBuilder sb = new StringBuilder(2048);

			uint result = NativeMethods.SHLoadIndirectString(indirectString, sb, (uint)2048, IntPtr.Zero);

			// A nonzero HRESULT returns indirectString unchanged, so callers get the input back
			// instead of an error.
			if (result == 0) //S_OK
				return sb.ToString();
			else
				return indirectString;
		}
	}
}
