/*
 * Abstract base for identity providers. It keeps the required client id and a scope list, lets
 * subclasses stamp them onto an identity through BuildIdentityClaims, and supplies the standard
 * dispose pattern for subclasses to extend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

using Cyverex.Graph.Common;

namespace Cyverex.Api.OAuth.IdentityProviders
{
	internal abstract class IdentityProvider : IIdentityProvider
	{
		private readonly List<string> _scope = new List<string>();

		protected IdentityProvider(string clientId, IEnumerable<string> scope)
		{
			ExceptionHelper.CheckArgumentNotNull(clientId, "clientId");

			ClientId = clientId;
			if (scope != null)
			{
				// AddRange copies the entries, so later changes to the caller's sequence don't
				// reach Scope; a null scope leaves it empty.
				_scope.AddRange(scope);
			}
		}

		internal string ClientId { get; private set; }

		internal List<string> Scope { get { return _scope; } }

		public abstract Task<ClaimsIdentity> AcquireIdentityAsync();

		protected virtual void BuildIdentityClaims(ClaimsIdentity identity)
		{
			// One scope claim is added per entry, duplicates included, plus one client claim. All
			// are typed as XML Schema string with issuer "Daltator".
			identity.AddClaims(Scope.Select(s => new Claim("urn:claimType-cyverex-com:PolicyManager:api:oauth:scope", s, "http://www.w3.org/2001/XMLSchema#string", "Daltator")));
			identity.AddClaim(new Claim("urn:claimType-cyverex-com:PolicyManager:api:oauth:client", ClientId, "http://www.w3.org/2001/XMLSchema#string", "Daltator"));
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Empty hook that subclasses override to release what they own; disposing is false when
		/// the call comes from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		~IdentityProvider()
		{
			Dispose(false);
		}
	}
}
