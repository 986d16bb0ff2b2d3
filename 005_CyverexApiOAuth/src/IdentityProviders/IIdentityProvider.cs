/*
 * Contract for a disposable source that produces a claims identity asynchronously.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cyverex.Api.OAuth.IdentityProviders
{
	internal interface IIdentityProvider : IDisposable
	{
		Task<ClaimsIdentity> AcquireIdentityAsync();
	}
}
