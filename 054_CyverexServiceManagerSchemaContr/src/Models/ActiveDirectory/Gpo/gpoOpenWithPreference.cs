/*
 * Ties a file extension to an application path as an open-with preference; both are strings kept
 * through GetMember and SetMember, and the constructor sets the object type.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoOpenWithPreference : gpoPreference
    {
        public gpoOpenWithPreference()
        {
            this.SetObjectType("microsoft.ad.gpoOpenWithPreference");
        }

        public string fileExtension
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string applicationPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
