/*
 * Handles unifiedRoleDefinition entities and builds tenant-scoped role ids of the form tenantId +
 * "_" + role id. Entities and queries pass through unchanged. Path keys go through
 * RemoveIdPrefixFromKeys.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Office365.Providers
{
    public class RoleEntityTranslatorHandler : IEntityTranslatorHandler, IRolePathTranslatorHandler
    {
        private readonly IEdmEntityType _unifiedRoleDefinition;

        public RoleEntityTranslatorHandler(ISchema schema)
        {
            this._unifiedRoleDefinition = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");
            this.HandledTypes = new IEdmEntityType[] { this._unifiedRoleDefinition };
        }

        public IEnumerable<IEdmEntityType> HandledTypes { get; }

        public ODataPathSegment[] ToNativePath(ODataPathSegment[] segments)
        {
            segments.RemoveIdPrefixFromKeys(this.HandledTypes);
            return segments;
        }

        /// <summary>
        /// Returns everything after the first '_'. Example: "t1_abc_def" gives "abc_def". With no
        /// '_', IndexOf returns -1, so the whole string comes back.
        /// </summary>
        public string GetOriginalRoleId(string id)
        {
            return id[(id.IndexOf('_') + 1)..];
        }

        /// <summary>
        /// Any existing prefix is stripped first, so BuildRoleId("t2", "t1_abc") gives "t2_abc"
        /// rather than a doubled prefix.
        /// </summary>
        public string BuildRoleId(string tenantId, string id)
        {
            return tenantId + "_" + this.GetOriginalRoleId(id);
        }

        /// <summary>
        /// Takes the tenant id from the request path through GetTenantId and then builds the id in
        /// the same way as the string overload.
        /// </summary>
        public string BuildRoleId(IRequestPath path, string id)
        {
            return this.BuildRoleId(path.GetTenantId(), id);
        }

        public void ToNativeEntity(string systemId, GraphObject entity)
        {
            
        }

        public void FromNativeEntity(string systemId, GraphObject entity)
        {
            
        }
        
        /// <summary>
        /// Query options are returned as given, with no $select rewrite.
        /// </summary>
        public IEnumerable<QueryOption> TranslateQuery(string typeName, IEnumerable<QueryOption> opts)
        {
            return opts;
        }
    }
}
