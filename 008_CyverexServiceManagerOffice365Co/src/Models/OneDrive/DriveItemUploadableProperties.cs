/*
 * Properties sent with a drive item upload: name, description, file system times and how a name
 * clash with an existing item is handled.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.OneDrive
{
    //https://github.com/microsoft/OneDrive-API-Docs/blob/master/items/driveItem.md
    public class DriveItemUploadableProperties : GraphObject
    {
        // https://learn.microsoft.com/en-us/graph/api/resources/driveitem?view=graph-rest-1.0
        public string description { get { return GetMember<string>(); } set { SetMember(value); } }
        public FileSystemInfo fileSystemInfo { get { return GetMember<FileSystemInfo>(); } set { SetMember(value); } }
        public string name { get { return GetMember<string>(); } set { SetMember(value); } }
        /// <summary>
        /// Passes the Graph annotation name as its member key instead of the property name, since a
        /// C# identifier cannot contain dots; Graph accepts fail, replace or rename here.
        /// </summary>
        public string conflictBehavior { get { return GetMember<string>("@microsoft.graph.conflictBehavior"); } set { SetMember(value, "@microsoft.graph.conflictBehavior"); } }

    }
}
