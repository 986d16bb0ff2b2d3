/*
 * Upload session data returned by Graph: the URL to send file chunks to, when the session expires,
 * and which byte ranges are still expected, each kept through the inherited GetMember and
 * SetMember calls.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.Common
{

    //https://learn.microsoft.com/en-us/graph/api/resources/uploadsession?view=graph-rest-1.0
    public class UploadSession : GraphObject
    {
        public string uploadUrl { get { return GetMember<string>(); } set { SetMember(value); } }

        public DateTimeOffset? expirationDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public string[] nextExpectedRanges { get { return GetMember<string[]>(); } set { SetMember(value); } }
    }
}
