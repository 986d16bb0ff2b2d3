/*
 * Declares sending one mail from a sender graph object to a set of recipient addresses, with
 * subject, body and a severity value.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public interface IMailMessageClient
    {
        Task SendAsync(
            GraphObject sender,
            IEnumerable<string> recipients,
            string subject,
            string body,
            severity severity);

        /// <summary>
        /// Same send as the first overload, but also carries an array of attachments.
        /// </summary>
        Task SendAsync(
            GraphObject sender,
            IEnumerable<string> recipients,
            string subject,
            string body,
            attachment[] attachments,
            severity severity);
    }
}
