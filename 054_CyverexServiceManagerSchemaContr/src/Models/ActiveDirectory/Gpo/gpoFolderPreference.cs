/*
 * Describes a folder preference by its target path and optional file attributes, stored through
 * GetMember and SetMember, with the object type set in the constructor.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoFolderPreference : gpoPreference
    {
        public gpoFolderPreference()
        {
            this.SetObjectType("microsoft.ad.gpoFolderPreference");
        }

        public string targetPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Nullable, so a folder with no attribute setting reads null.
        /// </summary>
        public preferenceFileAttribute? attributes
        {
            get => this.GetMember<preferenceFileAttribute?>();
            set => this.SetMember(value);
        }
    }
}
