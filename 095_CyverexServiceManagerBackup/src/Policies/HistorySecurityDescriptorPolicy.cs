/*
 * Adds decoded security descriptor attributes to directory objects read through a history path.
 * The constructor resolves the directoryObject schema type once. PostGetAsync checks type and
 * path, takes the raw nTSecurityDescriptor bytes and the original path from the returned entity,
 * derives a partition id, and hands both to the converter. Each decoded part is set only if the
 * request selects it or asks for defaults.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup.Policies
{
	public class HistorySecurityDescriptorPolicy : Policy.Contracts.Policy
	{
		private readonly IEdmEntityType adObjType;
		private readonly IQueryFactory queryFactory;
		private readonly ActiveDirectory.Contracts.ISecurityDescriptorConverter converter;

		/// <summary>
		/// These four attributes come from the raw descriptor, and each maps to one field of the
		/// converter result.
		/// </summary>
		private readonly string[] computedAttrs = new[] { "securityDescriptorAccessPermissions", "securityDescriptorAuditEntries", "securityDescriptorOwner", "securityDescriptorGroup" };

		public HistorySecurityDescriptorPolicy(
			ILog logger,
			ISchema schema,
			IQueryFactory queryFactory,
			ActiveDirectory.Contracts.ISecurityDescriptorConverter converter)
			: base(logger, PolicyType.ObjectPostOperation, BuiltinPolicyId.HistorySD)
		{
			this.converter = converter;
			this.queryFactory = queryFactory;

			adObjType = schema.GetEntityType("microsoft.ad.directoryObject");
		}

		public override async Task PostGetAsync(GetObjectRequest request)
		{
			// Any other entity type, or a path whose first literal is not history in any letter
			// case, leaves the response untouched.
			if (!request.EntityType.IsEqualOrDerivedFrom(adObjType) || !request.Path.FirstLiteral.Equals("history", StringComparison.OrdinalIgnoreCase)) return;

			var entity = request.GetResponse().Item;
			var dacl = entity?.Get<byte[]>("nTSecurityDescriptor");
			var partition = entity?.GetOriginalPath();

			// A missing entity, descriptor or original path ends the policy without changes.
			if (dacl is null || string.IsNullOrEmpty(partition)) return;

			// Conversion runs only when at least one computed attribute is wanted and none is
			// already set, so existing values are kept.
			if (request.Attributes.IsDefaultOrSelectedAnyOf(computedAttrs)
				&& !computedAttrs.Any(a => entity.IsValueSet(a)))
			{
				var pId = queryFactory.CreatePath(partition).GetPartitionId();
				// Without a partition id the converter is not called, and the entity stays as
				// returned.
				if (string.IsNullOrEmpty(pId)) return;
				var sd = await converter.ConvertSecurityDescriptorAsync(pId, dacl);
				if (request.Attributes.IsSelectedOrDefault("securityDescriptorAccessPermissions")) entity.Set("securityDescriptorAccessPermissions", sd.dacl);
				if (request.Attributes.IsSelectedOrDefault("securityDescriptorAuditEntries")) entity.Set("securityDescriptorAuditEntries", sd.sacl);
				if (request.Attributes.IsSelectedOrDefault("securityDescriptorOwner")) entity.Set("securityDescriptorOwner", sd.owner);
				if (request.Attributes.IsSelectedOrDefault("securityDescriptorGroup")) entity.Set("securityDescriptorGroup", sd.group);
			}
		}
	}
}
