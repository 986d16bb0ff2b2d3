using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/attachment?view=graph-rest-beta
    public class Attachment : GraphObject
    {
        //Exists in Outlook.IO
        public DateTimeOffset? lastModifiedDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        //The name of the attachment. You can set this property to whatever you want. Required.
        public string? name { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The MIME type.
        public string? contentType { get { return GetMember<string?>(); } set { SetMember(value); } }

        //The length of the attachment in bytes.
        public int? size { get { return GetMember<int?>(); } set { SetMember(value); } }

        //true if the attachment is an inline attachment; otherwise, false.
        public bool? isInline { get { return GetMember<bool?>(); } set { SetMember(value); } }
    }
}
