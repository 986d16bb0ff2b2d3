using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Audit.Contracts.ActiveDirectory;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using ModifyRequest = Cyverex.ServiceManager.Provider.Contracts.Requests.ModifyRequest;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies;

/// <summary>
/// A policy for handling domain audit read/write.
/// </summary>
internal sealed class DomainAuditPolicy : Policy.Contracts.Policy
{
	private readonly IEdmEntityType managedPartitionType;
	private readonly IEdmEntityType liveDomainType;
	private readonly IRequestService requestService;
	private readonly Lazy<CommonAce> defaultAce;
	private readonly IAdDomainManager domainManager;

	/// <summary>
	/// Creates a new instance of <see cref="DomainAuditPolicy"/> with the specified logger, schema, and domain manager.
	/// </summary>
	/// <param name="logger">Represents a <see cref="ILog"/>.</param>
	/// <param name="schema">Represents a <see cref="ISchema"/>.</param>
	/// <param name="domainManager">Represents a <see cref="IAdDomainManager"/>.</param>
	/// <param name="requestService">Represents a <see cref="IRequestService"/>.</param>
	public DomainAuditPolicy(
		ILog logger,
		ISchema schema,
		IAdDomainManager domainManager,
		IRequestService requestService)
		: base(logger, PolicyType.Management, BuiltinPolicyId.DomainAudit)
	{
		this.requestService = requestService;
		this.domainManager = domainManager;
		managedPartitionType = schema.GetEntityType("cyverex.graph.managedPartition");
		liveDomainType = schema.GetEntityType("microsoft.ad.msAdPartition");
		var rights = AdsRights.ADS_RIGHT_DS_WRITE_PROP | AdsRights.ADS_RIGHT_DS_READ_PROP;
		// The same ACE is matched to report the flag, added to enable it and removed to disable
		// it, so changing its flags, rights or trustee makes domains audited under the old entry
		// read as disabled. It is built on first use: security identifiers exist on Windows only.
		defaultAce = new Lazy<CommonAce>(() => new CommonAce(
			AceFlags.ContainerInherit | AceFlags.SuccessfulAccess, AceQualifier.SystemAudit, (int)rights,
			new SecurityIdentifier(WellKnownSidType.WorldSid, null), false, null));
	}

	/// <inheritdoc />
	public override async Task PostGetAsync(GetObjectRequest request)
	{
		// Nested requests are skipped so that auditEnabled is only worked out for the top-level
		// read.
		if (IsDomainRequest(request) && request.Attributes.IsAllOrSelectedAnyOf("auditEnabled")
			&& request.ParentRequest == null)
		{
			var partitionRoot =
				await GetPartitionRootAsync(request.GetResponse().Item.GetId());

			var auditEnabled = IsAuditEnabled(partitionRoot);
			request.GetResponse().Item.Set("auditEnabled", auditEnabled, false);
		}
	}

	/// <inheritdoc />
	public override async Task PreModifyAsync(ModifyRequest request)
	{
		if (request is not UpdateEntityRequest entityRequest || !IsDomainRequest(request) ||
			!entityRequest.Item.IsValueSet("auditEnabled"))
		{
			return;
		}

		// Failures are logged and rethrown, so the rest of the update does not proceed if the
		// audit entry could not be changed.
		try
		{
			await HandleAuditOptionAsync(entityRequest);
		}
		catch (Exception ex)
		{
			logger.Warn("Unable to process the auditEnabled property.", ex);
			throw;
		}
	}

	private async Task HandleAuditOptionAsync(UpdateEntityRequest entityRequest)
	{
		var partitionRoot = await GetPartitionRootAsync(entityRequest.Path.LastKey);
		var isEnabled = IsAuditEnabled(partitionRoot);
		var shouldEnable =
			entityRequest.Item.Get<bool>("auditEnabled", false);

		// Writing only when the state differs avoids adding a duplicate entry or writing back an
		// unchanged descriptor.
		if (isEnabled != shouldEnable)
		{
			var sd = partitionRoot.GetSecurityDescriptor();
			if (sd == null)
			{
				throw new NotFoundException();
			}

			// An empty or unreadable SACL is only logged here; the change still goes ahead from
			// the descriptor that was read.
			if (sd?.SystemAcl?.OfType<CommonAce>().Any() != true)
			{
				logger.Warn(
					$"Failed to read SACL on {partitionRoot} while updating auditEnabled");
			}

			if (shouldEnable)
			{
				sd.AddAuditAce(defaultAce.Value);
			}
			else
			{
				sd.RemoveAuditAce(defaultAce.Value);
			}

			var graphObject = new GraphObject();
			graphObject.SetSecurityDescriptor(sd);
			// Only the SACL part of the descriptor is written, matching the mask used when it was
			// read, so the owner, group and DACL are left untouched.
			await requestService.UpdateAsync(partitionRoot.GetObjectPath(), graphObject,
				true, ExecutionFlow.Normal,
				new Dictionary<string, StringValues>
				{
					{ "securityMasks", ((int)SecurityMasks.Sacl).ToString() }
				});
		}

		// We've handled the operation this policy was responsible for.
		// Remove the property so it's not sent to the downstream provider.
		entityRequest.Item.Remove("auditEnabled");

		// When auditEnabled was the only changed property, the request is answered here with the
		// requested value, because nothing is left for the downstream provider to apply.
		if (entityRequest.Item.IsEmpty())
		{
			var graphObject = new GraphObject();
			graphObject.SetId(entityRequest.Path.LastKey);
			graphObject.Set("auditEnabled", shouldEnable, false);
			entityRequest.SetResult(graphObject);
			entityRequest.SetHandlerId(Id);
		}
	}

	private async Task<GraphObject> GetPartitionRootAsync(string partitionId)
	{
		var msAdDomain = await domainManager.GetByIdAsync(partitionId);
		// Single quotes are doubled to escape them inside the filter literal; for example, O'Brien
		// becomes O''Brien.
		var filterOption = $"distinguishedName eq '{msAdDomain.DistinguishedName?.Replace("'", "''")}'";
		// The SACL mask is needed because the SACL is not returned unless it is asked for, and
		// without it auditing would always read as disabled.
		return await requestService.SearchFirstAsync(
			new[] { GraphPath.MsAdDomains, partitionId, "directoryObjects" },
			new[] { "nTSecurityDescriptor", "objectPath" },
			new QueryOption[] { new FilterOption(filterOption), new DeltaOption() },
			ExecutionFlow.Direct,
			new Dictionary<string, StringValues>
			{
				{ "securityMasks", ((int)SecurityMasks.Sacl).ToString() }
			});
	}

	private bool IsAuditEnabled(GraphObject partition)
	{
		var descriptor = partition.GetSecurityDescriptor();
		if (descriptor?.SystemAcl?.OfType<CommonAce>().Any() != true)
		{
			logger.Warn(
				$"Failed to read SACL on {partition} while reading auditEnabled");
		}

		// A missing descriptor reports false rather than failing the read.
		return descriptor != null && descriptor.IsAuditAceSet(defaultAce.Value);
	}

	private bool IsDomainRequest(Request request)
	{
		return request.EntityType == managedPartitionType ||
			request.EntityType == liveDomainType;
	}
}
