using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Cyverex.Api.OAuth.IdentityProviders;
using Cyverex.Graph.Common;

namespace Cyverex.Api.OAuth.WindowsIntegrated
{
	/// <summary>
	/// Gets a Windows identity with the resource-owner password grant: the user name and password are checked by a
	/// network logon on this machine.
	/// </summary>
	internal sealed class PasswordGrantWindowsProvider : IdentityProvider
	{
		private const int LogonNetwork = 3;
		private const int ProviderDefault = 0;

		private readonly string _userName;
		private readonly SecureString _password;

		internal PasswordGrantWindowsProvider(string clientId, IEnumerable<string> scope, string userName, SecureString password)
			: base(clientId, scope)
		{
			ExceptionHelper.CheckArgumentNotNull(userName, nameof(userName));
			ExceptionHelper.CheckArgumentNotNull(password, nameof(password));
			_userName = userName;
			_password = password;
		}

		public override Task<ClaimsIdentity> AcquireIdentityAsync()
		{
			string domain = null;
			string user = _userName;
			int slash = user.IndexOf('\\');
			if (slash >= 0)
			{
				domain = user.Substring(0, slash);
				user = user.Substring(slash + 1);
			}
			IntPtr password = Marshal.SecureStringToGlobalAllocUnicode(_password);
			IntPtr token = IntPtr.Zero;
			try
			{
				if (!LogonUser(user, domain, password, LogonNetwork, ProviderDefault, out token))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				using (var windowsIdentity = new WindowsIdentity(token))
				{
					var identity = new ClaimsIdentity(windowsIdentity.Claims, OAuthConstants.AuthenticationTypes.Windows, windowsIdentity.NameClaimType, windowsIdentity.RoleClaimType);
					BuildIdentityClaims(identity);
					return Task.FromResult(identity);
				}
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(password);
				if (token != IntPtr.Zero)
				{
					CloseHandle(token);
				}
			}
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);
	}
}
