/*
 * Marks an environment preference as its own type: it adds no properties and only sets the object
 * type in its constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoEnvironmentPreference : gpoPreference
    {
        public gpoEnvironmentPreference()
        {
            this.SetObjectType("microsoft.ad.gpoEnvironmentPreference");
        }
    }
}
