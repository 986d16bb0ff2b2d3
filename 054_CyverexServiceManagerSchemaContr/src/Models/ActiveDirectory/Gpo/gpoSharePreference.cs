/*
 * Represents a share preference with a target path, a comment, two user-limit strings, an
 * access-based enumeration state and share flags. Each is stored through GetMember and SetMember,
 * and the constructor sets the object type.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoSharePreference : gpoPreference
    {
        public gpoSharePreference()
        {
            this.SetObjectType("microsoft.ad.gpoSharePreference");
        }

        public string targetPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string comment
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// userLimit and allowNumberOfusers are strings, so counts are not parsed or range-checked
        /// here.
        /// </summary>
        public string userLimit
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string allowNumberOfusers
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Unlike the other enum properties here, this one is not nullable, so reads always give a
        /// preferenceState value and null cannot be assigned.
        /// </summary>
        public preferenceState accessBasedEnumeration
        {
            get => this.GetMember<preferenceState>();
            set => this.SetMember(value);
        }

        public preferenceShareFlags? actionModifiers
        {
            get => this.GetMember<preferenceShareFlags?>();
            set => this.SetMember(value);
        }
    }
}
