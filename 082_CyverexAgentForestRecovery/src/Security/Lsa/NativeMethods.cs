using System.Runtime.InteropServices;
using DSInternals.Common.Interop;
using DSInternals.SAM.Interop;

namespace Cyverex.Agent.ForestRecovery.Security.Lsa
{
	/// <summary>
	/// The advapi32 LSA policy calls LsaPolicyV2 makes: open the local (or named) policy, write the
	/// DNS domain information, close the handle.
	/// </summary>
	internal static class NativeMethods
	{
		private const string Advapi = "advapi32.dll";

		// POLICY_INFORMATION_CLASS.PolicyDnsDomainInformation
		private const int PolicyDnsDomainInformation = 12;

		[DllImport(Advapi, CharSet = CharSet.Unicode)]
		private static extern NtStatus LsaOpenPolicy(ref LsaString systemName, ref LsaObjectAttributes objectAttributes, LsaPolicyAccessMask desiredAccess, out SafeLsaPolicyHandle policyHandle);

		[DllImport(Advapi, CharSet = CharSet.Unicode)]
		private static extern NtStatus LsaOpenPolicy(nint systemName, ref LsaObjectAttributes objectAttributes, LsaPolicyAccessMask desiredAccess, out SafeLsaPolicyHandle policyHandle);

		[DllImport(Advapi)]
		private static extern NtStatus LsaSetInformationPolicy(SafeLsaPolicyHandle policyHandle, int informationClass, ref LsaDnsDomainInformationNativeV2 buffer);

		[DllImport(Advapi)]
		internal static extern NtStatus LsaClose(nint policyHandle);

		/// <summary>
		/// A null systemName opens the policy of the local machine.
		/// </summary>
		internal static NtStatus LsaOpenPolicy(string? systemName, LsaPolicyAccessMask desiredAccess, out SafeLsaPolicyHandle policyHandle)
		{
			var objectAttributes = new LsaObjectAttributes();
			if (string.IsNullOrEmpty(systemName))
			{
				return LsaOpenPolicy(nint.Zero, ref objectAttributes, desiredAccess, out policyHandle);
			}
			using var name = new LsaString(systemName);
			var nameCopy = name;
			return LsaOpenPolicy(ref nameCopy, ref objectAttributes, desiredAccess, out policyHandle);
		}

		internal static NtStatus LsaSetInformationPolicy(SafeLsaPolicyHandle policyHandle, LsaDnsDomainInformationNativeV2 information)
		{
			return LsaSetInformationPolicy(policyHandle, PolicyDnsDomainInformation, ref information);
		}
	}
}
