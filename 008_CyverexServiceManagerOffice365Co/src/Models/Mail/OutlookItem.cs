/*
 * Base for Outlook items such as Message: the shared id, creation and modification times, change
 * key and category names, each kept through the inherited GetMember and SetMember calls.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Mail
{
    //https://docs.microsoft.com/en-us/graph/api/resources/outlookitem?view=graph-rest-beta
    public class OutlookItem : GraphObject
    {
        public string id { get { return GetMember<string>(); } set { SetMember(value); } }

        public DateTimeOffset? createdDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public DateTimeOffset? lastModifiedDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public string changeKey { get { return GetMember<string>(); } set { SetMember(value); } }

        /// <summary>
        /// Category names as a plain string array; it can be null when unset.
        /// </summary>
        public string[] categories { get { return GetMember<string[]>(); } set { SetMember(value); } }
    }

}
