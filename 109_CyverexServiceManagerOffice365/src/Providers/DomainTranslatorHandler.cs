/*
 * Translates domain entities between a system-scoped form and the native directory form. Outbound,
 * ToNativeEntity moves the name value into id and drops the name field. Inbound, FromNativeEntity
 * copies the native id into name and prefixes the id with the system id and an underscore.
 * ToNativePath passes key segments through RemoveIdPrefixFromKeys for the handled types, and
 * TranslateQuery rewrites selected name fields to id.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Office365.Providers
{
    public class DomainTranslatorHandler : IEntityTranslatorHandler
    {
        private readonly IEdmEntityType domainType;

        public DomainTranslatorHandler(ISchema schema)
        {
            this.domainType = schema.GetEntityType("microsoft.graph.domain");
            // HandledTypes holds only the domain type, which also limits the key rewriting in
            // ToNativePath.
            HandledTypes = new IEdmEntityType[] { this.domainType };
        }

        public IEnumerable<IEdmEntityType> HandledTypes { get; }

        public ODataPathSegment[] ToNativePath(ODataPathSegment[] segments)
        {
            segments.RemoveIdPrefixFromKeys(this.HandledTypes);
            // The same array is returned, so any change RemoveIdPrefixFromKeys makes must be in
            // place.
            return segments;
        }

        public void ToNativeEntity(string systemId, GraphObject entity)
        {
            var domainName = entity.GetName();
            // An empty name leaves the entity untouched, name field included.
            if (!domainName.IsEmpty())
            {
                entity.Remove("name");
                entity.SetId(domainName);
            }
        }

        public void FromNativeEntity(string systemId, GraphObject entity)
        {
            var domainId = entity.GetId();
            if (!domainId.IsEmpty())
            {
                // Example: systemId "s1" and native id "contoso.com" give id "s1_contoso.com" and
                // name "contoso.com".
                entity.SetId(systemId + "_" + domainId);
                entity.SetName(domainId);
            }
        }

        public IEnumerable<QueryOption> TranslateQuery(string typeName, IEnumerable<QueryOption> opts)
        {
            var select = opts?.FirstOrDefault(c => c is SelectOption) as SelectOption;
            if (select?.Values != null)
            {
                // The directory has no separate name field, so a selected name is swapped for id;
                // it is only dropped when id is already selected.
                if (select.Values.Any(c => c.Is("name")))
                {
                    var hasId = select.Values.Any(c => c.Is("id"));
                    // Example: name,displayName becomes displayName,id, while id,name becomes just
                    // id.
                    select.Values = select.Values.Where(c => !c.Is("name")).ToArray();
                    if (!hasId)
                    {
                        select.Values = select.Values.Append("id").ToArray();
                    }
                }
            }
            // The options are returned as given, with the SelectOption changed in place; null
            // options return null.
            return opts;
        }
    }
}
