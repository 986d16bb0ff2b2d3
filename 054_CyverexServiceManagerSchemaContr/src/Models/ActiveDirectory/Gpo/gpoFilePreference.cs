/*
 * Represents a file preference with source and target paths, file attributes and an
 * error-suppression switch, all stored through GetMember and SetMember. The constructor tags the
 * object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoFilePreference : gpoPreference
    {
        public gpoFilePreference()
        {
            this.SetObjectType("microsoft.ad.gpoFilePreference");
        }

        public string sourcePath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string targetPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Nullable enum, so an unset value reads as null rather than as any
        /// preferenceFileAttribute member.
        /// </summary>
        public preferenceFileAttribute? attributes
        {
            get => this.GetMember<preferenceFileAttribute?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Uses the same nullable pattern for the switch value.
        /// </summary>
        public preferenceSwitchValue? suppressErrors
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }
    }
}
