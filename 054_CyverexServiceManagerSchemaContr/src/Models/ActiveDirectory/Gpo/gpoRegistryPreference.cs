/*
 * Represents a registry preference by hive, key, value type and value name, stored through
 * GetMember and SetMember, with the object type set in the constructor.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoRegistryPreference : gpoPreference
    {
        public gpoRegistryPreference()
        {
            this.SetObjectType("microsoft.ad.gpoRegistryPreference");
        }

        public string hive
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// new hides the inherited key rather than overriding it. Code holding a
        /// gpoRegistryPreference reads this stored string, while code holding the same object as
        /// gpoPreference still gets the computed path-and-uid key.
        /// </summary>
        public new string key
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string type
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string valueName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
