/*
 * Raised as a forbidden error from the WinRM source when credentials must be prompted for, keeping
 * the account and target for callers.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class CredentialsPromptException : ForbiddenException
	{
		public CredentialsPromptException(string account, string target)
			: base(
				message: string.Format(Errors.PS_CredentialsPrompt, account),
				source: ExceptionSource.WinRM
			)
		{
			Account = account;
			Target = target;
		}

		public string Account { get; }

		public string Target { get; }
	}
}
