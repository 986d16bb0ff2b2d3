// The console's user settings (window sizes, last choices), kept per user by .NET's settings provider. The
// settings file and its defaults are not in the sources: every setting starts at its type's default.
namespace Cyverex.PolicyManagerUI.Properties
{
    using System.Configuration;

    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int AddEditCmdLetWidth
        {
            get { return (int)this[nameof(AddEditCmdLetWidth)]; }
            set { this[nameof(AddEditCmdLetWidth)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int AddEditCmdLetHeight
        {
            get { return (int)this[nameof(AddEditCmdLetHeight)]; }
            set { this[nameof(AddEditCmdLetHeight)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int AddEditExtCmdLetWidth
        {
            get { return (int)this[nameof(AddEditExtCmdLetWidth)]; }
            set { this[nameof(AddEditExtCmdLetWidth)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int AddEditExtCmdLetHeight
        {
            get { return (int)this[nameof(AddEditExtCmdLetHeight)]; }
            set { this[nameof(AddEditExtCmdLetHeight)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ObjectPickerViewWidth
        {
            get { return (int)this[nameof(ObjectPickerViewWidth)]; }
            set { this[nameof(ObjectPickerViewWidth)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ObjectPickerViewHeight
        {
            get { return (int)this[nameof(ObjectPickerViewHeight)]; }
            set { this[nameof(ObjectPickerViewHeight)] = value; }
        }

        [UserScopedSetting]
        public string LastSelectedExtension
        {
            get { return (string)this[nameof(LastSelectedExtension)]; }
            set { this[nameof(LastSelectedExtension)] = value; }
        }

        [UserScopedSetting]
        public string CSVLastTemplate
        {
            get { return (string)this[nameof(CSVLastTemplate)]; }
            set { this[nameof(CSVLastTemplate)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseDefaultForCSV
        {
            get { return (bool)this[nameof(UseDefaultForCSV)]; }
            set { this[nameof(UseDefaultForCSV)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ClearLogs
        {
            get { return (bool)this[nameof(ClearLogs)]; }
            set { this[nameof(ClearLogs)] = value; }
        }

        [UserScopedSetting]
        public string LastExecutionHistoryVisit
        {
            get { return (string)this[nameof(LastExecutionHistoryVisit)]; }
            set { this[nameof(LastExecutionHistoryVisit)] = value; }
        }

        /// <summary>The connect dialog's last choices (created empty on first use, as its callers set members on it).</summary>
        [UserScopedSetting]
        public Cyverex.PolicyManagerUI.Dialogs.ConnectionInformation ConnectionInformation
        {
            get
            {
                var value = (Cyverex.PolicyManagerUI.Dialogs.ConnectionInformation)this[nameof(ConnectionInformation)];
                if (value == null)
                {
                    value = new Cyverex.PolicyManagerUI.Dialogs.ConnectionInformation();
                    this[nameof(ConnectionInformation)] = value;
                }
                return value;
            }
            set { this[nameof(ConnectionInformation)] = value; }
        }
    }
}
