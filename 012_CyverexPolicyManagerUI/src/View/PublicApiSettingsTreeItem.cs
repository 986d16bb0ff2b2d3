/*
 * Backs a tree page that edits whether the public API is enabled, working on a copy of the
 * settings fetched through the communication manager. The constructor loads the settings and keeps
 * a clone as a baseline. The Enabled setter changes only the working copy and re-notifies the Save
 * and Cancel commands, which are offered only while its Enabled value differs from the baseline.
 * Save runs on a background task under the parent's busy flag and reloads both copies on success,
 * while Cancel discards edits by reloading. The page also builds script text shown to the user.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml.Serialization;

namespace Cyverex.PolicyManagerUI.View
{
    public class PublicApiSettingsTreeItem : LeftTreeItem
    {
        /*************************************************************************************
         * VARIABLES
         *************************************************************************************/
        private PublicApiSettings _settings;
        /// <summary>
        /// Baseline for change detection; it stays null when the fetch returned null.
        /// </summary>
        private PublicApiSettings _initialsettings;

        /*************************************************************************************
         * PROPERTIES
         *************************************************************************************/
        public CommunicationMgr CommunicationManager { get; set; }

        /*************************************************************************************
         * CONSTRUCTORS
         *************************************************************************************/
        public PublicApiSettingsTreeItem(ConfigWindowViewModel parentVM)
        {
            ParentVM                                = parentVM;
            CommunicationManager                    = ParentVM.CommunicationManager;
            ItemName                                = Resources.ItemName_Settings_PublicApi;
            _settings                               = CommunicationManager.GetPublicApiSettings();
            // A clone, not the same reference, is needed: with one shared object, edits would
            // change the baseline too, SettingsEqual would return true at its ReferenceEquals
            // check, and Save and Cancel would never be offered.
            _initialsettings                        = _settings?.Clone();
        }

        /*************************************************************************************
         * METHODS
         *************************************************************************************/
        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360026112571";
        }

        /// <summary>
        /// Builds a breadcrumb such as "Home &gt; Configuration &gt; Settings &gt; " followed by
        /// the item name.
        /// </summary>
        public override string GetLocationPath()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("Home");
            builder.Append(" > ");
            builder.Append("Configuration > Settings > ");
            builder.Append(ItemName);
            return builder.ToString();
        }

        public string Title { get { return Resources.ItemName_Settings_PublicApi; } }

        public override string GetIconName()
        {
            return "Plugin16hp";
        }

        public override string GetBigIconName()
        {
            return "Plugin64hp";
        }

        public bool Enabled
        {
            get { return _settings.Enabled; }
            // Only the command notifications are raised here, so their can-execute state is
            // re-read after each toggle.
            set { _settings.Enabled = value; Update(); }
        }

        public string InstallModuleScript
        {
            get { return @"#Execute this script with administrative privilege" + Environment.NewLine + "Install-Module Daltator.Graph -Confirm:$False\u00A0-Scope AllUsers -Force"; }
        }

        public string HelpScript
        {
            // The server falls back to localhost without settings, and the port is appended only
            // when it is not 7801. For example, server "srv" with port 8443 gives 'srv:8443',
            // while port 7801 gives just 'srv'. Concatenating the null branch adds nothing.
            get { return @"Connect-CGraphAdminService -Server '" + (_settings?.AdminServerFqdn ?? @"localhost") + (_settings != null && _settings.OAuthPort != 7801 ? ":" + _settings.OAuthPort : null) + @"'" + Environment.NewLine + @"Get-CGraphResource adminUnits"; }
        }


        #region CANCEL
        public ICommand CancelCommand
        {
            get
            {
                // A new command is built on each read of the property, and its can-execute test
                // defers to CanShowCancelCommand.
                return new RCommand(
                        () =>
                        {
                            var settings = CommunicationManager.GetPublicApiSettings();
                            // When the fetch returns null, both the edits and the baseline are
                            // left as they were.
                            if (settings != null)
                            {
                                // The fresh object becomes the baseline and its clone the working
                                // copy, so they compare equal and Cancel is no longer offered.
                                _initialsettings                        = settings;
                                _settings                               = settings.Clone();
                                UpdateField();
                            }
                        },
                        () => { return CanShowCancelCommand(); });
            }
        }

        public bool CanShowCancelCommand()
        {
            return !SettingsEqual(_initialsettings, _settings);
        }
        #endregion

        #region SAVE
        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(
                        () =>
                        {
                            Task.Factory
                                .StartNew(
                                        () =>
                                        {
                                            // The busy flag is set inside the background task, not
                                            // on the calling thread.
                                            ParentVM.IsBusy = true;
                                            // When the save reports failure, the edits and the
                                            // baseline stay unchanged, so Save and Cancel remain
                                            // available.
                                            if (CommunicationManager.SavePublicApiSettings(_settings))
                                            {
                                                _settings                       = CommunicationManager.GetPublicApiSettings();
                                                _initialsettings                = _settings.Clone();
                                            }
                                        })
                                .ContinueWith((x) =>
                                               {
                                                   // ContinueWith runs whether the task completed or
                                                   // faulted, so the busy flag is cleared in both
                                                   // cases.
                                                   ParentVM.IsBusy = false;
                                               });
                        },
                        () => { return CanShowSaveCommand(); });
            }
        }


        public bool CanShowSaveCommand()
        {
            // Save is offered under exactly the same condition as Cancel: unsaved changes exist.
            return CanShowCancelCommand();
        }
        #endregion


        private void Update()
        {
            Notify("SaveCommand");
            Notify("CancelCommand");
        }

        private void UpdateField()
        {
            Notify("");
        }

        /// <summary>
        /// Only Enabled is compared. Two nulls are equal, and null against a non-null value counts
        /// as a change.
        /// </summary>
        private bool SettingsEqual(PublicApiSettings x, PublicApiSettings y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if ((x == null) && (y == null))
            {
                return true;
            }

            if ((x == null) || (y == null))
            {
                return false;
            }

            return (x.Enabled == y.Enabled);
        }
    }
}
