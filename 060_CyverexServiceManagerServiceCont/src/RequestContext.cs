using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Represents an execution request context.
	/// </summary>
	public class RequestContext
	{
		/// <summary>
		/// Role flags are filled only when the initiator has claims; otherwise AccountRoles stays
		/// null and every role check returns false.
		/// </summary>
		public RequestContext(string contextId, RequestSource source, ClaimsPrincipal initiator, string accountId, IDictionary<string, StringValues> customOptions, IExecutionContext executionContext)
		{
			Id = contextId;
			Source = source;
			Initiator = initiator;
			AccountId = accountId;
			CustomOptions = customOptions;
			ExecutionContext = executionContext;

			if (initiator?.Claims?.Any() == true)
			{
				// Takes the first "externalId" claim only; null when absent.
				ExternalAccountId = initiator.FindFirstValue("externalId");
				// ToHashSet drops duplicate role claims and gives exact, case-sensitive matching.
				AccountRoles = initiator.Claims.Where(e => e.Type == ClaimTypes.Role).Select(e=>e.Value).ToHashSet();
				// An agent never gets the service, global admin or global reader flags, even if it
				// also holds those roles.
				IsAgent = IsInRole("Agent");
				if (!IsAgent)
				{
					IsService = IsInRole("GuardianService");
					IsGlobalAdmin = IsInRole("GlobalAdmin");
					IsGlobalReader = IsInRole("GlobalReader");
				}
			}
		}

		/// <summary>
		/// Client options and connection are set after the base constructor, so they are null when
		/// the shorter constructor is used.
		/// </summary>
		public RequestContext(string contextId, RequestSource source, ClaimsPrincipal initiator, string accountId, IDictionary<string, StringValues> customOptions, IDictionary<string, StringValues> clientOptions, IExecutionContext executionContext, RequestConnectionInfo connection)
			: this(contextId, source, initiator, accountId, customOptions, executionContext)
		{
			ClientOptions = clientOptions;
			Connection = connection;
		}

		/// <summary>
		/// Gets a unique context id
		/// </summary>
		public string Id { get; }
		/// <summary>
		/// Gets an context initiator if any.
		/// </summary>
		public ClaimsPrincipal Initiator { get; }

		/// <summary>
		/// Gets an execution account id.
		/// </summary>
		public string AccountId { get; }

		/// <summary>
		/// Gets an execution source.
		/// </summary>
		public RequestSource Source { get; }

		/// <summary>
		/// Gets context custom options.
		/// </summary>
		public IDictionary<string, StringValues> CustomOptions { get; }
		/// <summary>
		/// Gets client options.
		/// </summary>
		public IDictionary<string, StringValues> ClientOptions { get; }
		/// <summary>
		/// Gets an execution context.
		/// </summary>
		public IExecutionContext ExecutionContext { get; }

		public RequestConnectionInfo Connection { get; }

		public IEnumerable<string> AccountRoles { get; }

		public string ExternalAccountId { get; }
		public bool IsAgent { get; }
		public bool IsGlobalAdmin { get; }
		public bool IsGlobalReader { get; }
		public bool IsService { get; }
		/// <summary>
		/// Returns false when AccountRoles is null instead of throwing.
		/// </summary>
		public bool IsInRole(string roleName) => AccountRoles?.Contains(roleName) == true;
	}
}
