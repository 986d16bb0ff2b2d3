/*
 * Wraps one EmailAddress, the shape Message uses for sender, from and every recipient list.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/recipient?view=graph-rest-beta
    public class Recipient : GraphObject
    {
        public EmailAddress emailAddress { get { return GetMember<EmailAddress>(); } set { SetMember(value); } }
    }
}
