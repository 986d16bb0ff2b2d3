using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoLocalGroupSetting resource type represents a local group on a Windows platform.
    /// </summary>
    public class gpoLocalGroupSetting : gpoPreference
    {
        /// <summary>
        /// Sets the type tag once at construction, so every instance reports itself as a local
        /// group setting before any member is assigned.
        /// </summary>
        public gpoLocalGroupSetting()
        {
            this.SetObjectType("microsoft.ad.gpoLocalGroupSetting");
        }

        /// <summary>
        /// Gets or sets newName.
        /// Represents the new name for the local group.
        /// </summary>
        public string newName
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets description.
        /// Represents the description of the user account.
        /// </summary>
        public string description
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets userAction.
        /// Represents the action for updating the configuration. Possible values: Create, Delete, Update, or Replace.
        /// </summary>
        public string userAction
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets deleteAllUsers.
        /// Represents if all users in the group are to be deleted.  Possible values are: yes, no.
        /// </summary>
        public preferenceSwitchValue? deleteAllUsers
        {
            // Nullable so that an unset switch stays distinct from an explicit no; the getter
            // yields null when nothing was stored.
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets deleteAllGroups.
        /// Represents if all of the groups in the group are to be deleted.  Possible values are: yes, no.
        /// </summary>
        public preferenceSwitchValue? deleteAllGroups
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets members.
        /// Represents the members of the local group.
        /// </summary>
        public string[] members
        {
            // Stored and returned as the same array reference; callers that mutate the returned
            // array change the stored members.
            get => this.GetMember<string[]>();
            set => this.SetMember(value);
        }
    }
}
