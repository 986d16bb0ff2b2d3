using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Guest
{
    //https://docs.microsoft.com/en-us/graph/api/resources/invitedusermessageinfo?view=graph-rest-beta
    public class InvitedUserMessageInfo : GraphObject
    {
        //People that are CC'd on the invitation email.
        public IEnumerable<GraphObject>? ccRecipients { get { return GetMember<IEnumerable<GraphObject>?>(); } set { SetMember(value); } }

        //The language of the invitation message.
        public string? messageLanguage { get { return GetMember<string?>(); } set { SetMember(value); } }

        //customized message body you want to send if you don't want to send the default invite.
        public string? customizedMessageBody { get { return GetMember<string?>(); } set { SetMember(value); } }
    }
}
