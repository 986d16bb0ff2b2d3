/*
 * Adds va_ attributes on Active Directory reads by decoding the raw dnsRecord and dNSProperty byte
 * arrays through IDnsRecordConverter. PreGetAsync widens explicit selections so that the raw
 * attributes are fetched whenever a va_ form is asked for. PostGetAsync then converts them into
 * one attribute per record type and one attribute per DNS property. The raw attributes stay on the
 * item.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    /// <summary>
    /// Handles DNS Record converter and changer.
    /// Converts ALL byte[][] with dnsRecord schema key to single dnsRecordData record.
    /// </summary>
    public class DnsRecordPolicy : Policy.Contracts.Policy
    {
        private IDnsRecordConverter _converter;
        private IRequestService _requestService;

        public DnsRecordPolicy(ILog logger, IDnsRecordConverter converter, IRequestService requestService) 
            : base(logger, Policy.Contracts.PolicyType.Behavior, Policy.Contracts.BuiltinPolicyId.DnsRecord)
        {
            _converter = converter;
            _requestService = requestService;
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            if (!IsADRequest(request))
                return Task.CompletedTask;

            //Modifications ie. needs dnsProperty
            if (request.Attributes.IsAnySelected && request.Attributes.IsSelected("va_dnsProperty"))
            {
                // va_dnsProperty is computed from dNSProperty, so the raw value must be read too.
                request.Attributes.AddSelected("dNSProperty");
            }

            //Stats
            if(request.Attributes.IsAnySelected)
            {
                // The prefix matches both va_dnsRecord and each per-type va_dnsRecord name.
                if(request.Attributes.Selected.Any(a => a.StartsWith("va_dnsRecord")))//VA records
                {
                    request.Attributes.AddSelected("dnsRecord");
                }
            }

            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if(!IsADRequest(request))
                return Task.CompletedTask;

            var item = request.GetResponse().Item;
            // A null item or an absent attribute skips record conversion.
            var dnsRecordByteArrays = item?.Get<IEnumerable<byte[]>>("dnsRecord");

            if (dnsRecordByteArrays != null)
            {
                if (request.Attributes.IsSelectedOrDefault("va_dnsRecord")
                        || request.Attributes.Selected.Any(a => a.StartsWith("va_dnsRecord")) //va_dnsRecordXXX
                        )
                {
                    // Every per-type attribute is first cleared, so on a delta read a type with no
                    // records left shows as null rather than missing.
                    if (request.QueryOptions.IsDelta) //Unset attributes only on delta requests
                    {
                        foreach (var recordType in Enum.GetNames<Cyverex.ServiceManager.Schema.Contracts.Models.dnsRecordType>())
                        {
                            item.Set("va_dnsRecord" + recordType, null, true);
                        }
                    }

                    //Convert & set
                    foreach (var dnsRecordTypeGroup in dnsRecordByteArrays.Select(_converter.ConvertDnsRecord).ToArray().GroupBy(r => r.type))
                    {
                        var key = $"va_dnsRecord{dnsRecordTypeGroup.Key}";
                        item.Set(key, dnsRecordTypeGroup.ToArray());
                    }
                }
            }

            var dnsPropertyByteArrays = item?.Get<IEnumerable<byte[]>>("dNSProperty");
            // Property conversion runs when va_dnsProperty is explicitly selected or the selection
            // is default.
            if(dnsPropertyByteArrays != null && request.Attributes.IsSelectedOrDefault("va_dnsProperty"))
            {
                var dnsProperty = _converter.ConvertDnsProperty(dnsPropertyByteArrays);

                foreach(var kv in dnsProperty.Properties)
                {
                    // Every converted property is exposed under its own name with a va_ prefix.
                    var key = "va_" + kv.Key;
                    item.Set(key, kv.Value);
                }
                item.Set("va_" + nameof(dnsProperties.refreshInterval), dnsProperty.refreshInterval);
                item.Set("va_" + nameof(dnsProperties.norefreshInterval), dnsProperty.norefreshInterval);
                // Each server list merges its two converted sources into one array.
                item.Set("va_" + nameof(dnsProperties.masterServers), Union(dnsProperty.masterServers, dnsProperty.masterServersDa).ToArray());
                item.Set("va_" + nameof(dnsProperties.scavengingServers), Union(dnsProperty.scavengingServers, dnsProperty.scavengingServersDa).ToArray());
                item.Set("va_" + nameof(dnsProperties.autoNsServers), Union(dnsProperty.autoNsServers, dnsProperty.autoNsServersDa).ToArray());
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Yields the collections' items lazily in order, skipping null collections and null
        /// entries and keeping duplicates: ["a", null] followed by null gives ["a"].
        /// </summary>
        private IEnumerable<string> Union(params IEnumerable<string>[] collections)
        {
            foreach (var collection in collections)
            {
                if (collection != null)
                    foreach(var item in collection.Where(a => a != null))
                        yield return item;
            }
        }

        private bool IsADRequest(GetObjectRequest request)
        {
            return request.Path.IsActiveDirectory();
        }

    }
}
