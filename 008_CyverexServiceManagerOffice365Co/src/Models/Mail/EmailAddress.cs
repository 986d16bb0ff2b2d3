using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/emailaddress?view=graph-rest-beta
    public class EmailAddress : GraphObject
    {
        //The display name of the person or entity.
        public string name { get { return GetMember<string>(); } set { SetMember(value); } }

        //The email address of the person or entity.
        public string address { get { return GetMember<string>(); } set { SetMember(value); } }
    }
}
