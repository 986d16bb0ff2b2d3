/*
 * Declares two security layers. ISecurNativeApi reports outcomes as bool or Win32Error.
 * ISecurService exposes similar Kerberos purge, password reset and domain trust tasks as void
 * calls, and returns trusts as a sequence instead of an out string.
 */
using Cyverex.Agent.ForestRecovery.Common.Native;
using System.Runtime.InteropServices.ObjectiveC;

namespace Cyverex.Agent.ForestRecovery.Security.Native
{
	public interface ISecurNativeApi
	{
		bool PurgeAllSessionsKerberosTickets();

		bool PurgeKerberosTickets();

		Win32Error SetAccountPassword(string accountName, string password);

		bool ResetLocalMachinePassword(string newPassword);

		bool GetDomainTrusts(out string domains);

		bool ResetDomainTrust(string domainName, string password);
	}

	public interface ISecurService
	{
		void PurgeKerberosTickets();

		void ResetAccountPassword(string accountName, string newPassword);

		void ResetComputerMachinePassword(string accountName, string newPassword);

		IEnumerable<string> GetDomainTrusts();

		void ResetDomainTrust(string domainName, string password);
	}
}
