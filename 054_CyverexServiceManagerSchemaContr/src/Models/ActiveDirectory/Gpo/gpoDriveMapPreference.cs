using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoDriveMapPreference resource type represents the settings of windows drive mappings.
    /// </summary>
    public class gpoDriveMapPreference : gpoPreference
    {
        /// <summary>
        /// Tags instances as a drive map preference at construction, before any member is set.
        /// </summary>
        public gpoDriveMapPreference()
        {
            this.SetObjectType("microsoft.ad.gpoDriveMapPreference");
        }

        /// <summary>
        /// Gets or sets letter.
        /// Represents the drive letter for the drive mapping.
        /// </summary>
        public string letter
        {
            // Free text with no check on form; nothing here limits it to a single drive letter.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets location.
        /// Represents the path for the drive mapping.
        /// </summary>
        public string location
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets reconnect.
        /// Represents the decision of whether to reconnect the drive mapping at each login attempt.  Possible values are: yes, no.
        /// </summary>
        public preferenceSwitchValue? reconnect
        {
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets label.
        /// Represents the label for the drive mapping.
        /// </summary>
        public string label
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets connectAs.
        /// Represents the authenticated user for the drive mapping.
        /// </summary>
        public string connectAs
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets useFirstAvailable.
        /// Represents the decision of whether to use the first available drive mapping. Possible values are: yes, no.
        /// </summary>
        public preferenceSwitchValue? useFirstAvailable
        {
            // The yes, no and unset states are kept apart by the nullable switch, so omitting the
            // value differs from choosing no.
            get => this.GetMember<preferenceSwitchValue?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets hideShowThisDrive.
        /// Represents the drive maps to hide or show.  Possible values are: hide, show.
        /// </summary>
        public preferenceSwitchHideShow? hideShowThisDrive
        {
            // Uses the hide or show switch type, not the yes or no one, and stays null when
            // neither was chosen.
            get => this.GetMember<preferenceSwitchHideShow?>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets hideShowAllDrives.
        /// Represents the drive maps to hide or show.  Possible values are: hide, show.
        /// </summary>
        public preferenceSwitchHideShow? hideShowAllDrives
        {
            get => this.GetMember<preferenceSwitchHideShow?>();
            set => this.SetMember(value);
        }
    }
}
