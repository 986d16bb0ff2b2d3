/*
 * Payload for sending mail: the message itself and whether a copy is kept in Sent Items.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    public class sendMailRequest : GraphObject
    {
        public Message message { get{ return GetMember<Message>(); } set { SetMember(value); } }

        public bool? saveToSentItems { get { return GetMember<bool?>(); } set { SetMember(value); } }

    }
}
