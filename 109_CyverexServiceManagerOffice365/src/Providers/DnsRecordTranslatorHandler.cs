/*
 * Translates Graph domain DNS record entities between their native form and the local form, for
 * the domainDnsRecord type and the entity types GetTypeHierarchy returns for it. FromNativeEntity
 * builds local ids from the system id, the record's label and the native id. TranslateQuery adds
 * label to a $select that asks for id, so that label is present when those ids are built.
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
    public class DnsRecordTranslatorHandler : IEntityTranslatorHandler
    {
        private readonly IEdmEntityType dnsRecordType;

        public DnsRecordTranslatorHandler(ISchema schema)
        {
            this.dnsRecordType = schema.GetEntityType("microsoft.graph.domainDnsRecord");
            // ToHashSet collapses any type that the hierarchy lists twice.
            this.HandledTypes = schema.GetTypeHierarchy(this.dnsRecordType, true).OfType<IEdmEntityType>().ToHashSet();
        }

        public IEnumerable<IEdmEntityType> HandledTypes { get; }

        public ODataPathSegment[] ToNativePath(ODataPathSegment[] segments)
        {
            // The same array is returned, so any change made by RemoveIdPrefixFromKeys has to
            // happen in place.
            segments.RemoveIdPrefixFromKeys(this.HandledTypes);
            return segments;
        }

        public void ToNativeEntity(string systemId, GraphObject entity)
        {
            
        }

        public void FromNativeEntity(string systemId, GraphObject entity)
        {
            var id = entity.GetId();
            var label = entity.Get<string>("label", null);
            if (!id.IsEmpty())
            {
                // Example: systemId "s1", label "mx", id "abc" gives "s1mx_abc"; a null label
                // concatenates as empty, giving "s1_abc".
                entity.SetId(systemId + label + "_" + id);
            }
        }

        public IEnumerable<QueryOption> TranslateQuery(string typeName, IEnumerable<QueryOption> opts)
        {
            var select = opts?.FirstOrDefault(c => c is SelectOption) as SelectOption;
            if (select?.Values != null)
            {
                // Only id without label triggers this; the SelectOption is changed in place and
                // the original opts sequence is returned.
                if (select.Values.Any(c => c.Is("id")) && !select.Values.Any(c => c.Is("label")))
                {
                    select.Values = select.Values.Append("label").ToArray();
                }
            }
            return opts;
        }
    }
}
