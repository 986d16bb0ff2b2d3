/*
 * Models a shortcut preference: where the shortcut lives, what it points to and the target type,
 * window mode, icon path and index, arguments, start folder, hotkey and comment. All ten
 * properties are strings read and written through GetMember and SetMember, and the constructor
 * sets the object type.
 */
using static Cyverex.ServiceManager.Resources.Messages;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    [JsonObject()]
    public class gpoShortcutPreference : gpoPreference
    {
        public gpoShortcutPreference()
        {
            this.SetObjectType("microsoft.ad.gpoShortcutPreference");
        }

        public string shortcutPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string targetPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string window
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string iconPath
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// iconIndex and shortcutKey are kept as text, so this class does no numeric parsing or key
        /// validation.
        /// </summary>
        public string iconIndex
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string arguments
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string startIn
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string shortcutKey
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// targetType is a string rather than an enum, so any value is accepted.
        /// </summary>
        public string targetType
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string comment
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
