/*
 * Models one INI-file preference as a target file path plus a section, property name and property
 * value, all plain strings stored through GetMember and SetMember. The constructor sets the object
 * type. Nothing here checks that the path, section or name is present.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoIniFilePreference : gpoPreference
    {
        public gpoIniFilePreference()
        {
            this.SetObjectType("microsoft.ad.gpoIniFilePreference");
        }

        public string targetPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string sectionName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string propertyName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string propertyValue
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
