/*
 * Translates request paths for role definitions whose ids carry a tenant prefix. Translate
 * rebuilds a path that addresses one unifiedRoleDefinition, replacing the "id" key with its
 * unprefixed form, and has the query factory create a new path from the rewritten segments.
 * BuildRoleId does the reverse: it joins a tenant id and an unprefixed id with an underscore. The
 * tenant can be given directly or read from a request path.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Providers
{
    public class RolePathTranslatorHandler : IRolePathTranslatorHandler
    {
        private readonly IQueryFactory _queryFactory;
        private readonly IEdmEntityType _unifiedRoleDefinition;

        public RolePathTranslatorHandler(
            ISchema schema,
            IQueryFactory queryFactory
        )
        {
            _queryFactory = queryFactory;
            _unifiedRoleDefinition = schema.GetEntityType("microsoft.graph.unifiedRoleDefinition");
        }

        public IRequestPath Translate(IRequestPath path)
        {
            // Only paths that address a single role-definition instance are rebuilt; any other
            // path is returned unchanged.
            if (path.EntityType == _unifiedRoleDefinition)
            {
                if (path.IsInstance)
                {
                    var segments = new List<ODataPathSegment>();
                    foreach (var segment in path.GetSegments())
                    {
                        // Only role-definition key segments change; every other segment is copied
                        // in its original order.
                        if (segment is KeySegment keySegment &&
                            keySegment.EdmType == _unifiedRoleDefinition
                        )
                        {
                            // Strip tenant from id value
                            var keys = keySegment.Keys
                                .Select(x => x.Key != "id"
                                    ? x
                                    : KeyValuePair.Create(x.Key, (object)GetOriginalRoleId(x.Value.ToString())))
                                .ToArray();
                            // A fresh KeySegment carries the replaced keys, and Identifier is
                            // copied so the segment keeps its name.
                            segments.Add(
                                new KeySegment(
                                    keys,
                                    keySegment.EdmType as IEdmEntityType,
                                    keySegment.NavigationSource
                                )
                                {
                                    Identifier = keySegment.Identifier,
                                }
                            );
                        }
                        else
                        {
                            segments.Add(segment);
                        }
                    }

                    path = _queryFactory.CreatePath(new ODataPath(segments));
                }
            }

            return path;
        }

        public string GetOriginalRoleId(string id)
        {
            // Keeps everything after the first underscore: "t1_42" gives "42". With no underscore,
            // IndexOf returns -1, so the slice starts at 0 and the whole id comes back.
            return id[(id.IndexOf('_') + 1)..];
        }

        public string BuildRoleId(string tenantId, string id)
        {
            // Stripping first keeps one prefix: ("t2", "t1_9") gives "t2_9".
            return $"{tenantId}_{GetOriginalRoleId(id)}";
        }

        public string BuildRoleId(IRequestPath path, string id)
        {
            // The tenant id is taken from the request path.
            return BuildRoleId(path.GetTenantId(), id);
        }
    }
}
