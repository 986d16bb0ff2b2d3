/*
 * Declares sequential native layouts for LSA data: DNS domain details with the domain GUID and a
 * SID pointer, and an object attributes block whose private fields stay zero when
 * default-constructed.
 */
using Cyverex.Agent.ForestRecovery.Security.Native;
using System.Runtime.InteropServices;

namespace Cyverex.Agent.ForestRecovery.Security.Lsa
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct LsaDnsDomainInformationNativeV2
	{
		internal LsaString Name;
		internal LsaString DnsDomainName;
		internal LsaString DnsForestName;
		internal Guid DomainGuid;
		internal nint Sid;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct LsaObjectAttributes
	{
		private uint Length;
		private nint RootDirectory;
		private nint ObjectName;
		private uint Attributes;
		private nint SecurityDescriptor;
		private nint SecurityQualityOfService;
	}
}
