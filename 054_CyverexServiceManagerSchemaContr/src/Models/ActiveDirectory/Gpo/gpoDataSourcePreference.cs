/*
 * Describes one data-source preference as a gpoPreference subtype, adding six string properties
 * for the source name, driver, description, user name, cpassword and attributes. Every property
 * reads and writes through the GetMember and SetMember extensions instead of backing fields. The
 * constructor stamps the object type, so an instance carries its type name from creation.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoDataSourcePreference : gpoPreference
    {
        public gpoDataSourcePreference()
        {
            // Sets the type tag for this subtype before any property is assigned.
            this.SetObjectType("microsoft.ad.gpoDataSourcePreference");
        }

        public string dataSourceName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string driver
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string description
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string username
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string cpassword
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string attributes
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
