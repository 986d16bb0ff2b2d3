using System.ComponentModel;
using Cyverex.Agent.ForestRecovery.Common.Native;

namespace Cyverex.Agent.ForestRecovery.Security.Native
{
	public partial class SecurService
	{
		/// <summary>
		/// Sets the account's password through the native API, retrying while the controller has no
		/// RID pool yet (as a freshly restored controller may not), like ResetDomainTrust.
		/// </summary>
		public void ResetAccountPassword(string accountName, string newPassword)
		{
			logger.Info($"Resetting account password: {accountName}");

			var res = RetryOnError(
				() => SecurApi.SetAccountPassword(accountName, newPassword),
				retryTimeout, retryCount,
				"SetAccountPassword",
				Win32Error.ERROR_DS_NO_RIDS_ALLOCATED
			);

			if (res != Win32Error.SUCCESS)
			{
				throw new Win32Exception((int)res);
			}

			logger.Info($"Account password reset: {accountName}");
		}
	}
}
