/*
 * Builds a DistributionGroup from a Graph group object without contacting Exchange, translating
 * Graph property names to their Exchange counterparts. Only properties set on the input are
 * copied, so unset fields keep their defaults on the result.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Office365.Exchange {
    /// <summary>
    /// Convert class implementation Microsoft.Graph.X classes to Exchange Shell
    /// </summary>
    public class ExchangeObjectConverter : IExchangeObjectConverter {
        private readonly ILog logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        public ExchangeObjectConverter(ILog logger) {
            this.logger = logger;
        }

        /// <inheritdoc />
        public DistributionGroup GraphToDistributionGroup(GraphObject group) {
            var result = new DistributionGroup();

            // IsValueSet guards each copy, so a property absent from the input leaves the matching
            // field untouched instead of setting it to null.
            if (group.IsValueSet("hideFromAddressLists")) {
                result.hiddenFromAddressListsEnabled = group.Get("hideFromAddressLists", false);
            }
            if (group.IsValueSet("description")) {
                result.description = group.Get<string>("description", null);
            }
            if (group.IsValueSet("mail")) {
                result.primarySmtpAddress = group.Get<string>("mail", null);
            }
            if (group.IsValueSet("displayName")) {
                result.displayName = group.Get<string>("displayName", null);
            }
            if (group.IsValueSet("mailNickname")) {
                result.alias = group.Get<string>("mailNickname", null);
            }
            if (group.IsValueSet("id")) {
                // The id is read through GetId and stored as externalDirectoryObjectId.
                result.externalDirectoryObjectId = group.GetId();
            }
            // securityEnabled, defaulting to false, picks the recipient type; groupType is set
            // only for security groups and is otherwise left at its default.
            if (group.Get("securityEnabled", false)) {
                result.groupType = "SecurityEnabled";
                result.recipientType = "MailUniversalSecurityGroup";
            } else {
                result.recipientType = "MailUniversalDistributionGroup";
            }

            var proxyAddresses = group.Get<IEnumerable<string>>("proxyAddresses", null);
            // proxyAddresses are copied into a new array; an empty list still yields an empty
            // emailAddresses array, while a missing one leaves the field unset.
            if (proxyAddresses != null) {
                result.emailAddresses = proxyAddresses.ToArray();
            }

            return result;
        }
    }
}
