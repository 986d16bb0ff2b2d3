/*
 * Declares three storage links from SyncServers rows, to Domains, Tenants and Credentials, each
 * with a fixed UniqueId and a back-link name for the right side. GetDefinitions is an iterator, so
 * each enumeration builds new LinkDefinition objects in the same order.
 */
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.AzureSync;

/// <summary>
/// This class prepares storage links for the Azure AD sync service.
/// </summary>

public sealed class LinkDefintionBuilder : ILinkDefintionBuilder
{
	private readonly Guid syncTenantId = new ("7A797823-1BF8-4CD0-B23C-73F11C7FB9BA");
	private readonly Guid syncDomainId = new ("310C9B3E-8EB3-4927-B106-C49B6736933A");
	private readonly Guid syncCredId = new ("D42343C0-F06F-453E-A9F2-8B89FA649AD2");
	
	public IEnumerable<LinkDefinition> GetDefinitions()
	{
		// Only this link carries LinkFlags.Unique; the tenant and credential links use
		// LinkFlags.None.
		yield return new LinkDefinition
		{
			Flags = LinkFlags.Unique,
			LeftType = "SyncServers",
			Relation = "domains",
			RightType = "Domains",
			UniqueId = syncDomainId,
			BackLink = "syncServer"
		};

		yield return new LinkDefinition
		{
			Flags = LinkFlags.None,
			LeftType = "SyncServers",
			Relation = "tenant",
			RightType = "Tenants",
			UniqueId = syncTenantId,
			BackLink = "syncServer"
		};
		
		yield return new LinkDefinition
		{
			Flags = LinkFlags.None,
			LeftType = "SyncServers",
			Relation = "credential",
			RightType = "Credentials",
			UniqueId = syncCredId,
			BackLink = "connectedSystems"
		};
	}
}
