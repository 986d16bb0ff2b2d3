/*
 * Models a device preference on top of gpoPreference, with five string properties for the action,
 * the device type and class, and their identifiers. The constructor sets the object type. Each
 * property stores its value through SetMember and reads it back with GetMember, so this class
 * keeps nothing in fields of its own.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoDevicePreference : gpoPreference
    {
        public gpoDevicePreference()
        {
            this.SetObjectType("microsoft.ad.gpoDevicePreference");
        }

        public string deviceAction
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string deviceType
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string deviceClass
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string deviceTypeID
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string deviceClassGUID
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
