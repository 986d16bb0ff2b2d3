using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/itembody?view=graph-rest-beta
    public class ItemBody : GraphObject
    {
        //The type of the content. Possible values are text and html.
        public BodyType contentType { get { return GetMember<BodyType>(); } set { SetMember(value); } }

        //The content of the item.
        public string content { get { return GetMember<string>(); } set { SetMember(value); } }
    }
}
