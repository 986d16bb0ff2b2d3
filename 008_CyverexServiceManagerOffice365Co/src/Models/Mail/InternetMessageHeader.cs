using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/internetmessageheader?view=graph-rest-beta
    //Represents the header fields of an Internet message (email).
    //Populated only for a message in the inbox.
    public class InternetMessageHeader : GraphObject
        {
            //The internet message header name.
            public string name { get { return GetMember<string>(); } set { SetMember(value); } }

            //The internet message header value.
            public string value { get { return GetMember<string>(); } set { SetMember(value); } }
    }
}
