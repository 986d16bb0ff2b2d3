/*
 * Created, last accessed and last modified times of a file, each nullable so any can stay unset.
 * Shares its name with System.IO.FileSystemInfo, so a file importing System.IO would need to
 * qualify it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.OneDrive
{
    //https://learn.microsoft.com/en-us/graph/api/resources/filesysteminfo?view=graph-rest-1.0
    public class FileSystemInfo : GraphObject
    {
        public DateTimeOffset? createdDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }
        public DateTimeOffset? lastAccessedDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }
        public DateTimeOffset? lastModifiedDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }
    }
}
