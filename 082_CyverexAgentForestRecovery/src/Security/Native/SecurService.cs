using System.ComponentModel;
using System.Runtime.InteropServices;
using Cyverex.Agent.ForestRecovery.Common.Native;
using Cyverex.Agent.ForestRecovery.Options;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery.Security.Native
{
	public partial class SecurService : ISecurService
	{
		private readonly ISecurNativeApi SecurApi;
		private readonly ILog logger;
		private readonly int retryCount;
		private readonly int retryTimeout;

		/// <summary>
		/// Retry settings are read once here, so later option changes do not reach an existing
		/// instance.
		/// </summary>
		public SecurService(ISecurNativeApi nativeApi, IOptions<WorkerConfig> options, ILog logger)
		{
			this.SecurApi = nativeApi;
			this.logger = logger;
			retryCount = options.Value.ResetPasswordAttempts;
			retryTimeout = options.Value.ResetPasswordRetryTimeout;
		}

		public void PurgeKerberosTickets()
		{
			logger.Info("Puring tickets");

			var res = SecurApi.PurgeKerberosTickets();

			if (!res)
			{
				throw GetLastWin32Exception();
			}

			logger.Info("Tickets purged");
		}

		public void ResetComputerMachinePassword(string accountName, string newPassword)
		{
			#region Reset Machine Password

			// ResetAccountPassword runs first with the same password. If it throws, the local
			// machine secret is left unchanged.
			ResetAccountPassword(accountName, newPassword);

			logger.Info($"Resetting machine password: {accountName}");

			if (!SecurApi.ResetLocalMachinePassword(newPassword))
			{
				throw GetLastWin32Exception();
			}

			logger.Info($"Machine password reset: {accountName}");

			#endregion Reset Machine Password
		}

		/// <summary>
		/// Calls func up to retryCount times and stops on the first result not in retryableErrors,
		/// returning the last result. It sleeps timeout ms after each retryable result, including
		/// the last. With 10 attempts and 5000 ms, that is up to 10 calls and 50 s of waiting.
		/// </summary>
		private Win32Error RetryOnError(Func<Win32Error> func, int timeout, int retryCount, string operation, params Win32Error[] retryableErrors)
		{
			Win32Error res = 0;
			while (retryCount-- > 0)
			{
				res = func();
				logger.Info($"{operation} ivoked. Result: {res}");
				if (!retryableErrors.Contains(res))
				{
					break;
				}

				logger.Info($"Retrying {operation} Count left: {retryCount}");

				System.Threading.Thread.Sleep(timeout);
			}
			return res;
		}

		public IEnumerable<string> GetDomainTrusts()
		{
			if (SecurApi.GetDomainTrusts(out string domains))
			{
				// Entries are trimmed and blank ones are dropped, so "a; ;b;" gives ["a", "b"].
				return domains.Split(';').Select(a => a.Trim()).Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
			}
			else
			{
				throw GetLastWin32Exception();
			}
		}

		public void ResetDomainTrust(string domainName, string password)
		{
			logger.Info($"Resetting trust: {domainName}");

			// The last error must be read inside the lambda, straight after the native call,
			// before logging or sleeping can overwrite it.
			var res = RetryOnError(
				() => SecurApi.ResetDomainTrust(domainName, password) ? Win32Error.SUCCESS : (Win32Error)Marshal.GetLastWin32Error(),
				retryTimeout, retryCount,
				"ResetDomainTrust",
				Win32Error.ERROR_DS_NO_RIDS_ALLOCATED
			);

			if (res != Win32Error.SUCCESS)
			{
				throw new Win32Exception((int)res);
			}

			logger.Info($"Trust reset: {domainName}");
		}

		/// <summary>
		/// Call this straight after the failing native call, since any P/Invoke in between may
		/// replace the last error.
		/// </summary>
		public static Win32Exception GetLastWin32Exception()
		{
			return new Win32Exception(Marshal.GetLastWin32Error());
		}
	}
}
