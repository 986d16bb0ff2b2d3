/*
 * Runs a multi-page WPF wizard that does one of three jobs, chosen by the WizardWorkingMode passed
 * to the constructor: it changes the replication working mode, promotes a subscriber to publisher,
 * or only checks database connection settings. The current page lives in _wizardPage. NextCommand
 * and BackCommand move it, while TestSQLConnection, EncryptionKeySpecified and
 * StartChangeToPublisherRoleProcess run service calls on background tasks and then pick the next
 * page themselves. The connection fields the user types are packed by GetHASettings and sent
 * through the root node's CommunicationManager, both for the connection test and for the HA
 * operation. The HA operation is polled once a second, and its tasks are mirrored into Operations
 * as ProgressOperationItem rows; the finish page texts are built from those rows once polling
 * ends. Many setters call Notify, and page changes usually call it with an empty name so that
 * every binding re-reads.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Replication;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using DatabaseConnectionType = Cyverex.PolicyManager.Common.DatabaseConnectionType;
using TestResults = Cyverex.PolicyManager.Common.TestDbConnectionResult;

namespace Cyverex.PolicyManagerUI.Dialogs.Replication
{
    /// <summary>
    /// View model behind the wizard window. Hwnd must point at that window, the parent
    /// ConfigWindowViewModel supplies the CommunicationManager used for database sizes and key
    /// import, and the connection test and HA operation go through RootNode.GetRootNode() instead.
    /// </summary>
    public class HighAvailabilityWizardVM : VMBase
    {
        private ConfigWindowViewModel _parentVM;
        private WizardWorkingMode _wizardWorkingMode;
        /// <summary>
        /// Role the wizard was opened with. The constructor derives _currentMode from it, and it
        /// selects the warning notes and target roles on the state page.
        /// </summary>
        private ReplicationRoleEnum _currentRole;
        /// <summary>
        /// Set to true in two places: when the connection test finds a detached role already in
        /// place, and when the post-operation test reports one of three role flags. It is read
        /// through HARoleWasApplied.
        /// </summary>
        private bool _newAssignedHARoleWasApplied;
        /// <summary>
        /// Target role. In change mode TestSQLConnection picks it from the test flags; in promote
        /// mode it is fixed to PublisherDetached. It drives DialogTitle, NextButtonName, the state
        /// texts and which HAOperationEnum is requested.
        /// </summary>
        private ReplicationRoleEnum _newAssignedHARole;
        private ReplicationWorkingModeEnum _currentMode;
        private ReplicationWorkingModeEnum _newReplicationMode;
        private DatabaseConnectionType _serverType;
        private DatabaseAuthType _authentication;
        private string _logn;
        private SecureString _password;
        private bool _trustServerCert;
        private string _encryption;
        /// <summary>
        /// The three counters are recomputed from each status poll and shown through
        /// ProgressStatusText. Only tasks in Completed status count as success or failure, so while
        /// tasks run the total can exceed success plus failed.
        /// </summary>
        private int _operationsCount;
        private int _operationsSuccess;
        private int _operationsFailed;
        private string _error;
        private string _keyError;
        private string _promoteError;
        /// <summary>
        /// Text of the imported key file. A non-blank value enables Next on the KeyImport page and
        /// swaps the import buttons for the success indicator. A failed import clears it to null,
        /// while a failed service import clears it to an empty string.
        /// </summary>
        private string _enkryptionKey;
        /// <summary>
        /// Holds the password after DiffieHellman.EcDiffieHellman has transformed it, not the text
        /// the user typed.
        /// </summary>
        private string _enkryptionPwd;
        /// <summary>
        /// Set by TestSQLConnection. BackCommand reads it so that Back from the state page returns
        /// to Connection instead of DataMigration when that page was skipped.
        /// </summary>
        private bool _skipOptionalDataMigrationPage;
        private OptionalDataMigrationMode _closedWorkItemsMigrationMode;
        private OptionalDataMigrationMode _executionHistoryMigrationMode;
        /// <summary>
        /// Reset at the start of PrepareFinishTexts and then taken from Operations. It gates all
        /// four finish-page visibility properties.
        /// </summary>
        private bool _finishHasErrors;
        /// <summary>
        /// Holds a ChangeModeWizardPages value as an int. CurrentWizardPage exposes it, and only
        /// this class changes it.
        /// </summary>
        private int _wizardPage;
        /// <summary>
        /// Number of names in ChangeModeWizardPages. LastWizardPage subtracts one from it.
        /// </summary>
        private int _wizardPages;
        private bool _isConfirm;
        /// <summary>
        /// Cached views over Operations and OperationsErrors. They are created lazily by
        /// OperationItems and OperationErrorsItems.
        /// </summary>
        private ICollectionView operations;
        private ICollectionView operationsErrors;
        /// <summary>
        /// Publisher hash from the last successful connection test. ImportKeyFromFile compares it
        /// with the SHA-256 of the key's public-key token, and the comparison is skipped while it
        /// is null.
        /// </summary>
        private byte[] _publisherhash;
        private bool _isBusy;

        /// <summary>
        /// Window this view model controls. OnFinishActions and CancelCommand dereference it
        /// without a null check, so it must be assigned before either runs.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Filled from the post-operation connection test, only when that test reports the new role
        /// as applied; otherwise it stays null.
        /// </summary>
        public string PublisherFQDN { get; private set; }

        public bool HARoleWasApplied()
        {
            return _newAssignedHARoleWasApplied;
        }

        public ReplicationRoleEnum NewAssignedHARole
        {
            get
            {
                return _newAssignedHARole;
            }
        }

        /// <summary>
        /// Setting a new mode also refreshes the tips text, then notifies every binding, because
        /// the data-migration and finish visibilities depend on this value too.
        /// </summary>
        public ReplicationWorkingModeEnum NewReplicationMode
        {
            get
            {
                return _newReplicationMode;
            }
            set
            {
                _newReplicationMode = value;
                this.Notify(() => NewReplicationMode);
                this.Notify(() => ModeTipsText);
                this.Notify(string.Empty);
            }
        }

        /// <summary>
        /// The setter notifies DatabasePathVisibility as well, since the path field's visibility
        /// depends on the server type.
        /// </summary>
        public DatabaseConnectionType ServerType
        {
            get
            {
                return _serverType;
            }
            set
            {
                _serverType = value;
                this.Notify(() => ServerType);
                this.Notify(() => DatabasePathVisibility);
            }
        }

        public DatabaseAuthType Authentication
        {
            get
            {
                return _authentication;
            }
            set
            {
                _authentication = value;
                this.Notify(() => Authentication);
                this.Notify(() => LoginLabel);
                this.Notify(() => PasswordVisibility);
            }
        }

        /// <summary>
        /// The path field shows only for an SqlServer connection in change mode. In the other modes
        /// the database fields are read-only anyway (see IsDbEditingDisabled).
        /// </summary>
        public Visibility DatabasePathVisibility
        {
            get
            {
                if (ServerType != DatabaseConnectionType.SqlServer || _wizardWorkingMode != WizardWorkingMode.ChangeHighAvailabilityMode)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Any authentication other than SqlServer gets the username label; only SqlServer gets the
        /// login label.
        /// </summary>
        public string LoginLabel
        {
            get
            {
                if (Authentication != DatabaseAuthType.SqlServer)
                {
                    return Resources.ReplicationChangeModeWizard_CentralizedDBLogin_Username_Label;
                }

                return Resources.ReplicationChangeModeWizard_CentralizedDBLogin_Login_Label;
            }
        }

        /// <summary>
        /// Visible for MicrosoftEntraPassword or SqlServer. AuthenticationMethods offers only
        /// Windows and SqlServer, but loaded settings can still carry the Entra type.
        /// </summary>
        public Visibility PasswordVisibility
        {
            get
            {
                if (Authentication != DatabaseAuthType.MicrosoftEntraPassword && Authentication != DatabaseAuthType.SqlServer)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public string Login
        {
            get
            {
                return _logn;
            }
            set
            {
                _logn = value;
                this.Notify(() => Login);
            }
        }

        public string AdditionalConnectionString
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as a SecureString through ToSecureStr and converted back through ToInsecureStr on
        /// every read. A null value stays null in both directions.
        /// </summary>
        public string Password
        {
            get
            {
                var secure = _password;

                if (secure == null)
                {
                    return null;
                }

                return secure.ToInsecureStr();
            }
            set
            {
                _password = value != null ? value.ToSecureStr() : null;
                this.Notify(() => Password);
            }
        }

        public string ServerName
        {
            get;
            set;
        }

        public string DatabaseName
        {
            get;
            set;
        }

        public string DatabasePath
        {
            get;
            set;
        }

        public string MHDatabaseName
        {
            get;
            set;
        }

        public string MHDatabasePath
        {
            get;
            set;
        }

        public bool TrustServerCert
        {
            get
            {
                return _trustServerCert;
            }
            set
            {
                _trustServerCert = value;
                this.Notify(() => TrustServerCert);
                this.Notify(() => HostInCertEnabled);
            }
        }

        public string HostInCert
        {
            get;
            set;
        }

        /// <summary>
        /// The host-name-in-certificate field is disabled while the server certificate is trusted,
        /// because it only matters when the certificate is checked.
        /// </summary>
        public bool HostInCertEnabled
        {
            get
            {
                return !TrustServerCert;
            }
        }

        /// <summary>
        /// The trust checkbox is disabled under Strict encryption, which matches the Encryption
        /// setter forcing trust off.
        /// </summary>
        public bool TrustCheckEnabled
        {
            get
            {
                return Encryption != "Strict";
            }
        }

        /// <summary>
        /// Selecting Strict writes false straight to the trust field, bypassing its setter, so this
        /// setter must raise the notifications for TrustServerCert and HostInCertEnabled itself.
        /// Leaving Strict later does not restore the earlier trust value.
        /// </summary>
        public string Encryption
        {
            get
            {
                return _encryption;
            }
            set
            {
                _encryption = value;

                if (value == "Strict")
                {
                    _trustServerCert = false;
                }

                this.Notify(() => Encryption);
                this.Notify(() => TrustServerCert);
                this.Notify(() => HostInCertEnabled);
                this.Notify(() => TrustCheckEnabled);
            }
        }

        /// <summary>
        /// The key of each pair is the value stored in Encryption, and the value is the display
        /// text from resources. A new list is built on every read.
        /// </summary>
        public List<KeyValuePair<string, string>> Encryptions
        {
            get
            {
                return new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Optional", Resources.Encryption_Optional),
                    new KeyValuePair<string, string>("Mandatory", Resources.Encryption_Mandatory),
                    new KeyValuePair<string, string>("Strict", Resources.Encryption_Strict)
                };
            }
        }

        /// <summary>
        /// The server type list offers only one entry, so SqlServer is the only type a user can
        /// pick here.
        /// </summary>
        public List<KeyValuePair<DatabaseConnectionType, string>> ServerTypes
        {
            get
            {
                return new List<KeyValuePair<DatabaseConnectionType, string>>
                {
                    new KeyValuePair<DatabaseConnectionType, string>(DatabaseConnectionType.SqlServer, Resources.ServerType_OnPrem)
                };
            }
        }

        /// <summary>
        /// Offers Windows and SqlServer authentication; choosing SqlServer shows the password box
        /// and changes the login label.
        /// </summary>
        public List<KeyValuePair<DatabaseAuthType, string>> AuthenticationMethods
        {
            get
            {
                return new List<KeyValuePair<DatabaseAuthType, string>>
                {
                    new KeyValuePair<DatabaseAuthType, string>(DatabaseAuthType.Windows, Resources.Authentication_Windows),
                    new KeyValuePair<DatabaseAuthType, string>(DatabaseAuthType.SqlServer, Resources.Authentication_SQL)
                };
            }
        }

        /// <summary>
        /// Fills the resource format with total, succeeded and failed task counts; for example,
        /// counts of 5, 3 and 1 mean five tasks with three done cleanly and one done with an error.
        /// </summary>
        public string ProgressStatusText
        {
            get
            {
                return string.Format(Resources.ReplicationChangeModeWizard_Progress_ProgressStatusText_Format, this._operationsCount, this._operationsSuccess, this._operationsFailed);
            }
        }

        private string _closedWorkItemsSize = string.Empty;
        private string _executionHistorySize = string.Empty;

        private Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);

        /// <summary>
        /// Order matters here: _currentMode must be known before SetNewModeChange chooses a
        /// different mode, and the promote and configure branches then override the start page that
        /// was set first.
        /// </summary>
        public HighAvailabilityWizardVM(ConfigWindowViewModel parentVM, WizardWorkingMode wizardWorkingMode, ReplicationRoleEnum currentRole)
        {
            // Every mode starts on the Mode page unless a branch below replaces it.
            _wizardPage = (int)ChangeModeWizardPages.Mode;
            _wizardPages = Enum.GetNames(typeof(ChangeModeWizardPages)).Length;
            _parentVM = parentVM;

            _wizardWorkingMode = wizardWorkingMode;
            _currentRole = currentRole;

            _currentMode = ReplicationItem.GetReplicationMode(_currentRole);

            if (_wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
            {
                // Only change mode needs a proposed target mode, and SetNewModeChange never
                // proposes the mode already in use.
                this.SetNewModeChange();
            }

            if (wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
            {
                _newAssignedHARole = ReplicationRoleEnum.PublisherDetached;
                // Promotion has a fixed target, so the Mode page is skipped and the wizard opens
                // on the connection page.
                _wizardPage = (int)ChangeModeWizardPages.Connection;
            }

            if (wizardWorkingMode == WizardWorkingMode.ConfigureDbConnection)
            {
                // The configure flow also opens on the connection page. _newAssignedHARole keeps
                // its default value here, and no operation is started later.
                _wizardPage = (int)ChangeModeWizardPages.Connection;
            }

            // An empty name refreshes every binding, so the view shows the start page and the
            // derived visibilities.
            this.Notify(string.Empty);
        }

        /// <summary>
        /// Picks the first mode in the order CentrilizedDb, SQLite, Standalone that differs from
        /// the current one. For example, a current mode of CentrilizedDb gives SQLite, and any
        /// other current mode gives CentrilizedDb.
        /// </summary>
        private void SetNewModeChange()
        {
            foreach (var mode in new ReplicationWorkingModeEnum[] { ReplicationWorkingModeEnum.CentrilizedDb, ReplicationWorkingModeEnum.SQLite, ReplicationWorkingModeEnum.Standalone })
            {
                if (mode != _currentMode)
                {
                    NewReplicationMode = mode;
                    return;
                }
            }
        }

        /// <summary>
        /// Copies saved settings into the bound properties. The Authentication, ServerType and
        /// Encryption setters refresh their dependent labels and visibilities as each one is
        /// assigned.
        /// </summary>
        public void SetHighAvailabilitySettings(HighAvailabilitySettings haSet)
        {
            Authentication = haSet.AuthType;
            ServerName = haSet.ServerName;
            AdditionalConnectionString = haSet.AdditionalConnectionString;
            ServerType = haSet.ConnectionType;
            DatabaseName = haSet.DatabaseName;
            DatabasePath = haSet.DatabasePath;
            MHDatabaseName = haSet.MHDatabaseName;
            MHDatabasePath = haSet.MHDatabasePath;
            Login = haSet.Username;
            // In change mode the password starts empty, so CanNextCommand blocks Next for SQL or
            // Entra logins until one is typed. In the other modes an eight-asterisk literal fills
            // the box and satisfies that check.
            if (_wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
            {
                Password = string.Empty;
            }
            else
            {
                Password = "********";
            }
            TrustServerCert = haSet.TrustServerCert;
            HostInCert = haSet.HostNameInCert;
            // Assigned after TrustServerCert, so a saved value of Strict forces trust off even
            // when the saved settings had it on. A blank value falls back to "Optional".
            Encryption = string.IsNullOrWhiteSpace(haSet.Encrypt) ? "Optional" : haSet.Encrypt;
        }

        /// <summary>
        /// Builds the settings object sent to TestDbConnection and InitHAOperation from the current
        /// property values. It is called on background threads as well as on the UI thread.
        /// </summary>
        public HighAvailabilitySettings GetHASettings()
        {
            var settings = new HighAvailabilitySettings
            {
                AuthType = Authentication,
                ServerName = ServerName,
                AdditionalConnectionString = AdditionalConnectionString,
                ConnectionType = ServerType,
                DatabaseName = DatabaseName,
                DatabasePath = DatabasePath,
                MHDatabaseName = MHDatabaseName,
                MHDatabasePath = MHDatabasePath,
                Username = Login,
                TrustServerCert = TrustServerCert,
                HostNameInCert = HostInCert,
                Encrypt = Encryption
            };

            // The eight-asterisk literal is forwarded unchanged. Any other value, including an
            // empty one, goes through DiffieHellman.EcDiffieHellman before it is stored in the
            // settings.
            if (string.Compare(Password, "********") != 0)
            {
                settings.Password = DiffieHellman.EcDiffieHellman(Password);
            }
            else
            {
                settings.Password = "********";
            }

            return settings;
        }

        /// <summary>
        /// This property and the two after it hide the option for the mode already in use, so the
        /// Mode page only offers a real change.
        /// </summary>
        public Visibility StandaloneVisibility
        {
            get
            {
                if (_currentMode == ReplicationWorkingModeEnum.Standalone)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility CentralizedDBVisibility
        {
            get
            {
                if (_currentMode == ReplicationWorkingModeEnum.CentrilizedDb)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility SQLiteVisibility
        {
            get
            {
                if (_currentMode == ReplicationWorkingModeEnum.SQLite)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The error text and its visibility travel together: the Error setter notifies both, and
        /// whitespace-only text counts as no error.
        /// </summary>
        public Visibility ErrorVisiblity
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Error))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
                this.Notify(() => Error);
                this.Notify(() => ErrorVisiblity);
            }
        }

        /// <summary>
        /// The key-import error works like Error: the KeyError setter raises this visibility.
        /// </summary>
        public Visibility KeyErrorVisiblity
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(KeyError))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public string KeyError
        {
            get
            {
                return _keyError;
            }
            set
            {
                _keyError = value;
                this.Notify(() => KeyError);
                this.Notify(() => KeyErrorVisiblity);
            }
        }

        /// <summary>
        /// The promote error follows the same pattern through the PromoteError setter.
        /// </summary>
        public Visibility PromoteErrorVisiblity
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(PromoteError))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public string PromoteError
        {
            get
            {
                return _promoteError;
            }
            set
            {
                _promoteError = value;
                this.Notify(() => PromoteError);
                this.Notify(() => PromoteErrorVisiblity);
            }
        }

        /// <summary>
        /// This property and ImportSuccessVisibility are complementary on _enkryptionKey, so
        /// exactly one of them is visible at a time.
        /// </summary>
        public Visibility ImportKeyButtonsVisibility
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_enkryptionKey))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility ImportSuccessVisibility
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_enkryptionKey))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public OptionalDataMigrationMode ClosedWorkItemsMigrationMode
        {
            get
            {
                return _closedWorkItemsMigrationMode;
            }
            set
            {
                _closedWorkItemsMigrationMode = value;
                this.Notify(() => ClosedWorkItemsMigrationMode);
            }
        }

        public OptionalDataMigrationMode ExecutionHistoryMigrationMode
        {
            get
            {
                return _executionHistoryMigrationMode;
            }
            set
            {
                _executionHistoryMigrationMode = value;
                this.Notify(() => ExecutionHistoryMigrationMode);
            }
        }

        public string ClosedWorkItemsSize
        {
            get
            {
                return _closedWorkItemsSize;
            }
            set
            {
                _closedWorkItemsSize = value;
                this.Notify(() => ClosedWorkItemsSize);
            }
        }

        public string ExecutionHistorySize
        {
            get
            {
                return _executionHistorySize;
            }
            set
            {
                _executionHistorySize = value;
                this.Notify(() => ExecutionHistorySize);
            }
        }

        public List<KeyValuePair<OptionalDataMigrationMode, string>> OptionalDataMigrationModes
        {
            get
            {
                return new List<KeyValuePair<OptionalDataMigrationMode, string>>
                {
                    new KeyValuePair<OptionalDataMigrationMode, string>(OptionalDataMigrationMode.DontMigrate, Resources.ReplicationChangeModeWizard_DataMigration_DontMigrateOption_Title),
                    new KeyValuePair<OptionalDataMigrationMode, string>(OptionalDataMigrationMode.MigrateByRule, Resources.ReplicationChangeModeWizard_DataMigration_MigrateByRuleOption_Title)
                };
            }
        }

        /// <summary>
        /// True when at least one of the two optional data sets is set to migrate by rule.
        /// </summary>
        public bool HasAnyOptionalDataByRule
        {
            get
            {
                return ClosedWorkItemsMigrationMode == OptionalDataMigrationMode.MigrateByRule
                    || ExecutionHistoryMigrationMode == OptionalDataMigrationMode.MigrateByRule;
            }
        }

        /// <summary>
        /// The migration summary applies only when changing mode towards the centralized database,
        /// the one target that offers the data-migration page.
        /// </summary>
        public Visibility DataMigrationSummaryVisibility
        {
            get
            {
                if (_wizardWorkingMode != WizardWorkingMode.ChangeHighAvailabilityMode
                    || NewReplicationMode != ReplicationWorkingModeEnum.CentrilizedDb)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The summary strings here are literal English text, not resources.
        /// </summary>
        public string ClosedWorkItemsMigrationSummary
        {
            get
            {
                return ClosedWorkItemsMigrationMode == OptionalDataMigrationMode.MigrateByRule
                    ? "Migration scheduled"
                    : "Migration skipped";
            }
        }

        public string ExecutionHistoryMigrationSummary
        {
            get
            {
                return ExecutionHistoryMigrationMode == OptionalDataMigrationMode.MigrateByRule
                    ? "Migration scheduled"
                    : "Migration skipped";
            }
        }

        public string SubscriberId { get; set; }
        public string SubscriberServerName { get; set; }
        public string SubscriberConnectUser { get; set; }

        public ICommand ImportKeyFromPublisher
        {
            get
            {
                return new RCommand(delegate
                {
                    throw new NotSupportedException("TBD");
                },
                delegate
                {
                    return !IsBusy;
                });
            }
        }

        /// <summary>
        /// Lets the user pick a key file, asks for its password through the ExportKey dialog used
        /// in import mode, then checks the key on a background task. The key text and the
        /// transformed password are kept only if the decoded content has the expected shape and
        /// matches the publisher hash from the connection test.
        /// </summary>
        public ICommand ImportKeyFromFile
        {
            get
            {
                return new RCommand(delegate
                {
                    var openKeyDlg = new OpenFileDialog
                    {
                        DefaultExt = ".key",
                        Filter = Resources.KeyFormat,
                        CheckFileExists = true,
                        CheckPathExists = true
                    };

                    if (openKeyDlg.ShowDialog() == true)
                    {
                        var keyExportDlg = new Cyverex.PolicyManagerUI.View.ExportKey();

                        // ModeExport false puts the shared export dialog into import mode; the
                        // view model's PathKey and Password are read back after the dialog closes.
                        var keyExportVM = new Cyverex.PolicyManagerUI.View.ExportKeyViewModel(keyExportDlg) { ModeExport = false, PathKey = openKeyDlg.FileName };

                        keyExportDlg.DataContext = keyExportVM;
                        keyExportDlg.Owner = ParentVM.Hwnd;

                        if (keyExportDlg.ShowDialog() == true)
                        {
                            // The password is transformed on the UI thread, before the task
                            // starts, while keyExportVM is still in hand.
                            var pwdKeyHashed = DiffieHellman.EcDiffieHellman(keyExportVM.Password);
                            var error = string.Empty;

                            // No scheduler is passed, so the body runs off the UI thread. The
                            // captured error variable is the only channel back to the
                            // continuation.
                            Task.Factory.StartNew(() =>
                                {
                                    IsBusy = true;

                                    try
                                    {
                                        _enkryptionKey = File.ReadAllText(keyExportVM.PathKey, Encoding.UTF8);

                                        _enkryptionPwd = pwdKeyHashed;

                                        // The key text is decoded with the transformed password
                                        // and split on '~'. A wrong password shows up as a result
                                        // that does not have four tokens starting with "@", and
                                        // that case is reported as an incorrect password.
                                        var tkns = DiffieHellman.DcDiffieHellmanP(_enkryptionKey, DiffieHellman.DcDiffieHellman(_enkryptionPwd).ToSecureStr()).Split(new char[] { '~' });

                                        if (tkns.Count() != 4 || tkns[0] != "@")
                                        {
                                            throw new FaultException(Resources.ReplicationChangeModeWizard_Error_Encryption_PasswordIsIncorrect);
                                        }

                                        // The fourth token is base64 and holds the public key
                                        // bytes; hashing them with SHA-256 gives the value
                                        // compared with _publisherhash.
                                        var pubKeyBytes = Convert.FromBase64String(tkns[3]);
                                        byte[] currPubKeyHash;

                                        using (var sha256 = SHA256.Create())
                                        {
                                            currPubKeyHash = sha256.ComputeHash(pubKeyBytes);
                                        }

                                        // When no connection test has stored a publisher hash, any
                                        // well-formed key is accepted; otherwise the hashes must
                                        // match byte for byte.
                                        if (_publisherhash != null && !_publisherhash.SequenceEqual(currPubKeyHash))
                                        {
                                            throw new FaultException(Resources.ReplicationChangeModeWizard_Error_Encryption);
                                        }

                                        Notify(string.Empty);
                                    }
                                    catch (Exception exx)
                                    {
                                        // Both fields are reset, so a rejected key leaves the
                                        // KeyImport page blocked and the import buttons visible
                                        // again.
                                        error = exx.Message;

                                        _enkryptionKey = null;
                                        _enkryptionPwd = null;
                                    }
                                }).ContinueWith
                                        (
                                            x =>
                                            {
                                                // This continuation runs on the UI context captured
                                                // when the task was chained, so showing the message
                                                // box from here is allowed.
                                                IsBusy = false;

                                                if (!string.IsNullOrWhiteSpace(error))
                                                {
                                                    FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, error);
                                                }
                                            },
                                            TaskScheduler.FromCurrentSynchronizationContext()
                                        );
                        }
                    }
                },
                delegate
                {
                    return !IsBusy;
                });
            }
        }

        /// <summary>
        /// When true, promotion adds the FloorPublisherAfterSubsciberPromotion flag, and the
        /// Confirm page first asks the user with a yes/no question.
        /// </summary>
        public bool RemovePublisherOnPromoteSubscriber { get; set; }

        /// <summary>
        /// These state and finish texts have private setters that raise no notification. They
        /// appear because each caller notifies every binding after preparing them.
        /// </summary>
        public string ChangeRolesNoteText
        {
            get;
            private set;
        }

        public string ChangeRolesStateText
        {
            get;
            private set;
        }

        public string ChangeRolesFinishSubTile
        {
            get;
            private set;
        }

        public string ChangeRolesFinishStateText
        {
            get;
            private set;
        }

        public string ChangeRolesFinishNoteText
        {
            get;
            private set;
        }

        /// <summary>
        /// Both texts are filled only when DataMigrationFinishVisibility is Visible, so in other
        /// flows they keep their earlier value.
        /// </summary>
        public string ClosedWorkItemsFinishText
        {
            get;
            private set;
        }

        public string ExecutionHistoryFinishText
        {
            get;
            private set;
        }

        /// <summary>
        /// The success and error panels on the finish page are exact opposites, both driven by
        /// _finishHasErrors.
        /// </summary>
        public Visibility FinishSuccessVisibility
        {
            get
            {
                return _finishHasErrors ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility FinishErrorVisibility
        {
            get
            {
                return _finishHasErrors ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The success image appears only for an error-free mode change, not for the promote or
        /// configure flows.
        /// </summary>
        public Visibility FinishSuccessImageVisibility
        {
            get
            {
                if (_finishHasErrors || _wizardWorkingMode != WizardWorkingMode.ChangeHighAvailabilityMode)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The migration results show only after an error-free mode change to the centralized
        /// database.
        /// </summary>
        public Visibility DataMigrationFinishVisibility
        {
            get
            {
                if (_finishHasErrors || _wizardWorkingMode != WizardWorkingMode.ChangeHighAvailabilityMode || NewReplicationMode != ReplicationWorkingModeEnum.CentrilizedDb)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Set to true when an operation starts or when the role is found already assigned. Nothing
        /// in this class sets it back to false, so Cancel stays disabled from then on, and so does
        /// Back in change mode.
        /// </summary>
        public bool IsCancelDisabled
        {
            get;
            private set;
        }

        /// <summary>
        /// True while StartChangeToPublisherRoleProcess runs; CanNextCommand returns false for its
        /// whole duration.
        /// </summary>
        public bool IsChangeRoleInProgress
        {
            get;
            private set;
        }

        /// <summary>
        /// PublisherDetached shows the publisher title, and every other target role, including the
        /// default before any test, shows the subscriber title.
        /// </summary>
        public string DialogTitle
        {
            get
            {
                var newRole = _newAssignedHARole == ReplicationRoleEnum.PublisherDetached
                    ? Resources.RoleNew_Publisher
                    : Resources.RoleNew_Subscriber;
                return string.Format(Resources.ReplicationChangeModeWizard_WindowTitle, newRole);
            }
        }

        public int CurrentWizardPage
        {
            get
            {
                return _wizardPage;
            }
        }

        /// <summary>
        /// This equals the highest page only if the ChangeModeWizardPages values run from zero with
        /// no gaps.
        /// </summary>
        private int LastWizardPage()
        {
            return _wizardPages - 1;
        }

        /// <summary>
        /// The checks run in order. The state or key page turns Next into a Change button for the
        /// matching classic role, the Finish page shows Finish, and the state page also shows
        /// Finish for any target role that is not detached.
        /// </summary>
        public string NextButtonName
        {
            get
            {
                if ((CurrentWizardPage == (int)ChangeModeWizardPages.State
                     && _newAssignedHARole == ReplicationRoleEnum.Publisher)
                    || (CurrentWizardPage == (int)ChangeModeWizardPages.KeyImport
                        && _newAssignedHARole == ReplicationRoleEnum.Subscriber))
                    return Resources.ReplicationChangeModeWizard_ChangeMode_Next_Change;

                if (CurrentWizardPage == (int)ChangeModeWizardPages.Finish)
                    return Resources.ActivationWizard_Button_Finish;

                if (_newAssignedHARole != ReplicationRoleEnum.PublisherDetached
                        && _newAssignedHARole != ReplicationRoleEnum.SubcriberDetached
                        && CurrentWizardPage == (int)ChangeModeWizardPages.State)
                    return Resources.ActivationWizard_Button_Finish;

                return Resources.ActivationWizard_Button_Next;
            }
        }

        /// <summary>
        /// Setting DialogResult to true before closing lets the caller tell a completed wizard from
        /// one closed through CancelCommand, which only closes the window.
        /// </summary>
        private void OnFinishActions()
        {
            Hwnd.DialogResult = true;
            Hwnd.Close();
        }

        /// <summary>
        /// Back is allowed only from Finish in the configure flow and only from State or Confirm in
        /// the promote flow. In change mode it is allowed on any page but Mode, while not busy and
        /// while cancel is still enabled.
        /// </summary>
        private bool BackCommandAvaliable()
        {
            if (_wizardWorkingMode == WizardWorkingMode.ConfigureDbConnection)
            {
                return _wizardPage == (int)ChangeModeWizardPages.Finish;
            }
            if (_wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
            {
                return _wizardPage == (int)ChangeModeWizardPages.State
                    || _wizardPage == (int)ChangeModeWizardPages.Confirm;
            }
            return _wizardPage != (int)ChangeModeWizardPages.Mode && !this.IsBusy && !IsCancelDisabled;
        }

        /// <summary>
        /// The order of checks matters: a running role change blocks everything first, then each
        /// page applies its own rule, and any other page only waits for IsBusy to clear.
        /// </summary>
        public bool CanNextCommand()
        {
            if (IsChangeRoleInProgress)
            {
                return false;
            }

            if (CurrentWizardPage == (int)ChangeModeWizardPages.Mode && !IsBusy)
            {
                return true;
            }

            if (CurrentWizardPage == (int)ChangeModeWizardPages.KeyImport)
            {
                return !string.IsNullOrWhiteSpace(_enkryptionKey) && !IsBusy;
            }

            // When the state page shows a warning that needs confirmation, Next depends only on
            // the confirm checkbox, not on IsBusy.
            if (CurrentWizardPage == (int)ChangeModeWizardPages.State && ChangeRolesNoteWithConfirmVisibility == Visibility.Visible)
            {
                return IsConfirm;
            }

            if (CurrentWizardPage == (int)ChangeModeWizardPages.Connection && !IsBusy)
            {
                // Server, database and MH database names are required. For SQL or Entra logins a
                // login and a non-empty password are required too; Windows authentication needs
                // neither.
                if (string.IsNullOrWhiteSpace(this.ServerName)
                    || string.IsNullOrWhiteSpace(this.DatabaseName)
                    || string.IsNullOrWhiteSpace(this.MHDatabaseName)
                    || ((Authentication == DatabaseAuthType.MicrosoftEntraPassword || Authentication == DatabaseAuthType.SqlServer)
                        && (String.IsNullOrWhiteSpace(Login) || Password == null || Password.Length == 0)))
                {
                    return false;
                }
                return true;
            }

            return !IsBusy;
        }

        public ConfigWindowViewModel ParentVM
        {
            get
            {
                return this._parentVM;
            }
        }

        /// <summary>
        /// The configure and promote flows get their own titles, and change mode uses the general
        /// finish title.
        /// </summary>
        public string FinishPageTitle
        {
            get
            {
                if (this._wizardWorkingMode == WizardWorkingMode.ConfigureDbConnection)
                {
                    return Resources.ReplicationConfigDbWizard_Finish_Title;
                }

                if (_wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
                {
                    return string.Format(Resources.ReplicationPromoteWizard_Finish_Title, Resources.RoleNew_Publisher);
                }

                return Resources.ReplicationChangeModeWizard_Finish_Title;
            }
        }

        /// <summary>
        /// Builds the finish-page texts. In the configure flow it only reports a successful
        /// settings check; in the other flows it derives success or failure from the HasError flags
        /// in Operations.
        /// </summary>
        private void PrepareFinishTexts(bool roleAlreadyAssigned = false)
        {
            _finishHasErrors = false;
            if (this._wizardWorkingMode == WizardWorkingMode.ConfigureDbConnection)
            {
                this.ChangeRolesFinishSubTile = Resources.ReplicationConfigDbWizard_Finish_DBSettingCheck_Title;
                this.ChangeRolesFinishStateText = Resources.ReplicationConfigDbWizard_Finish_DBSettingCheck_Success;
            }
            else
            {
                this.ChangeRolesFinishSubTile = roleAlreadyAssigned == false ? Resources.ReplicationChangeModeWizard_Finish_SubTitle_Success : Resources.ReplicationChangeModeWizard_Finish_AlreadyAssigned_SubTitle_Success;
                // The mode name always comes from the PublisherDetached role, so the finish text
                // names the detached mode together with the role now assigned.
                this.ChangeRolesFinishStateText = string.Format(Resources.ReplicationChangeModeWizard_Finish_StateText_Format, ReplicationItem.GetReplicatioModeName(ReplicationRoleEnum.PublisherDetached), ReplicationItem.GetRoleName(_newAssignedHARole));
                this.ChangeRolesFinishNoteText = string.Empty;
                // ToList takes a snapshot of the rows, so the scan does not iterate the live
                // collection.
                var hasErr = Operations != null
                             && Operations.ToList().Any(z => z.HasError);
                _finishHasErrors = hasErr;
                if (hasErr)
                {
                    this.ChangeRolesFinishNoteText = Resources.ReplicationChangeModeWizard_Finish_Error_GridLabel;
                    ChangeRolesFinishSubTile = Resources.ReplicationChangeModeWizard_Finish_SubTitle_Fail;
                }
                // DataMigrationFinishVisibility reads _finishHasErrors, so this check must come
                // after that field is set above.
                if (DataMigrationFinishVisibility == Visibility.Visible)
                {
                    ClosedWorkItemsFinishText = ClosedWorkItemsMigrationMode == OptionalDataMigrationMode.MigrateByRule
                        ? "Closed work items and Change History: Migration scheduled"
                        : "Closed work items and Change History: Migration skipped";
                    ExecutionHistoryFinishText = ExecutionHistoryMigrationMode == OptionalDataMigrationMode.MigrateByRule
                        ? "Execution history: Migration scheduled"
                        : "Execution history: Migration skipped";
                }
            }
        }

        /// <summary>
        /// True when the wizard moves from the centralized database back to a classic or standalone
        /// role; this is the case that gets the centralized-to-classic warning.
        /// </summary>
        private bool IsSwitchFromCenralizedDbToClassic()
        {
            return _currentMode == ReplicationWorkingModeEnum.CentrilizedDb
                && (_newAssignedHARole == ReplicationRoleEnum.Publisher
                    || _newAssignedHARole == ReplicationRoleEnum.Subscriber
                    || _newAssignedHARole == ReplicationRoleEnum.Standalone);
        }

        /// <summary>
        /// Builds the state-page description and warning note from the current role, the target
        /// mode and the target role. The three note assignments can overwrite each other, and the
        /// later ones win.
        /// </summary>
        private void PrepareStatePage()
        {
            if (NewReplicationMode == ReplicationWorkingModeEnum.Standalone || NewReplicationMode == ReplicationWorkingModeEnum.SQLite)
            {
                ReplicationRoleEnum toRole = ReplicationRoleEnum.Standalone;
                if (NewReplicationMode == ReplicationWorkingModeEnum.SQLite)
                {
                    // Under SQLite, a current PublisherDetached or Standalone role becomes
                    // Publisher and any other role becomes Subscriber; for example,
                    // SubcriberDetached maps to Subscriber.
                    toRole = (_currentRole == ReplicationRoleEnum.PublisherDetached || _currentRole == ReplicationRoleEnum.Standalone) ? ReplicationRoleEnum.Publisher : ReplicationRoleEnum.Subscriber;
                }
                ChangeRolesStateText = string.Format(Resources.ReplicationChangeModeWizard_Confirm_StateText_Format, ReplicationItem.GetReplicatioModeName(_currentRole), ReplicationItem.GetRoleName(_currentRole), ReplicationItem.GetReplicatioModeName(toRole), ReplicationItem.GetRoleName(toRole));
            }
            else
            {
                // For the centralized target, the mode name is taken from PublisherDetached and
                // the role name from the newly assigned role.
                ChangeRolesStateText = string.Format(Resources.ReplicationChangeModeWizard_Confirm_StateText_Format, ReplicationItem.GetReplicatioModeName(_currentRole), ReplicationItem.GetRoleName(_currentRole), ReplicationItem.GetReplicatioModeName(ReplicationRoleEnum.PublisherDetached), ReplicationItem.GetRoleName(_newAssignedHARole));
            }

            if (_newAssignedHARole == ReplicationRoleEnum.PublisherDetached && this._wizardWorkingMode != WizardWorkingMode.PromoteSubscriberToPublisherRole)
            {
                ChangeRolesNoteText = Resources.ReplicationChangeModeWizard_Confirm_PromoteNewPublisherText;
            }

            if (_newAssignedHARole == ReplicationRoleEnum.SubcriberDetached && _currentRole == ReplicationRoleEnum.Publisher && this._wizardWorkingMode != WizardWorkingMode.PromoteSubscriberToPublisherRole)
            {
                ChangeRolesNoteText = Resources.Replication_PublisherToSubscriberWarnText;
            }

            if (IsSwitchFromCenralizedDbToClassic())
            {
                ChangeRolesNoteText = Resources.Replication_CentralizedToClassicWarnText;
            }
        }

        /// <summary>
        /// Besides its own change, the setter notifies every binding, so the state page's Next
        /// button is asked again whether it can run.
        /// </summary>
        public bool IsConfirm
        {
            get
            {
                return _isConfirm;
            }
            set
            {
                _isConfirm = value;
                this.Notify(() => IsConfirm);
                Notify(string.Empty);
            }
        }

        /// <summary>
        /// Visible only when a note exists and that note is one of the two needing confirmation:
        /// publisher to detached subscriber outside promotion, or the centralized-to-classic
        /// switch.
        /// </summary>
        public Visibility ChangeRolesNoteWithConfirmVisibility
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ChangeRolesNoteText) || ((_newAssignedHARole != ReplicationRoleEnum.SubcriberDetached || _currentRole != ReplicationRoleEnum.Publisher || this._wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole) && !IsSwitchFromCenralizedDbToClassic()))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows a plain note when there is note text but no confirmation is needed.
        /// </summary>
        public Visibility ChangeRolesNoteWithVisibility
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ChangeRolesNoteText) || this.ChangeRolesNoteWithConfirmVisibility != Visibility.Collapsed)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The simple state layout is the exact opposite of the confirmation layout.
        /// </summary>
        public Visibility ChangeRolesSimpleVisibility
        {
            get
            {
                if (this.ChangeRolesNoteWithConfirmVisibility != Visibility.Visible)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Prepares the state texts, then shows the database sizes. A failed size query or a zero
        /// total shows a dash text instead of a size. Both migration choices are reset to
        /// MigrateByRule on every call, so returning to this page through Connection discards
        /// earlier choices.
        /// </summary>
        private void PrepareDataMigrationPage()
        {
            PrepareStatePage();
            try
            {
                // The closed-work-items size is the sum of the work-items and management-history
                // database sizes, since both are migrated under one choice.
                var closedWorkItemsSize = _parentVM.CommunicationManager.GetDbSize(DbType.WorkItemsDb) + _parentVM.CommunicationManager.GetDbSize(DbType.ManagementHistroyDb);
                ClosedWorkItemsSize = closedWorkItemsSize > 0 ? FormatFileSize(closedWorkItemsSize) : "— Gb";
            }
            catch
            {
                ClosedWorkItemsSize = "— Gb";
            }
            try
            {
                var executionHistorySize = _parentVM.CommunicationManager.GetDbSize(DbType.RunHistoryDb);
                ExecutionHistorySize = executionHistorySize > 0 ? FormatFileSize(executionHistorySize) : "— Gb";
            }
            catch
            {
                ExecutionHistorySize = "— Gb";
            }
            // Set defaults
            ClosedWorkItemsMigrationMode = OptionalDataMigrationMode.MigrateByRule;
            ExecutionHistoryMigrationMode = OptionalDataMigrationMode.MigrateByRule;
        }

        /// <summary>
        /// Formats a byte count with binary units rounded to one decimal place. A count of zero or
        /// below returns "0 B" at once, so the rest only handles positive values.
        /// </summary>
        private static string FormatFileSize(long byteCount)
        {
            string[] suf = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };

            if (byteCount <= 0) return "0" + suf[0];

            long bytes = Math.Abs(byteCount);

            // The unit index is the floor of log base 1024, capped at the last suffix. For
            // example, 1,572,864 bytes gives 2, which is MB; 1,023 bytes gives 0, which is B.
            int place = Math.Min(
                            System.Convert.ToInt32(
                                Math.Floor(Math.Log(bytes, 1024))
                            ),
                            suf.Length - 1
                        );

            // Continuing that example, 1,572,864 / 1024² gives 1.5. ToString uses the current
            // culture, so the decimal separator follows the user's settings.
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);

            return (Math.Sign(byteCount) * num).ToString() + suf[place];
        }

        private void PrepareConnectionPage()
        {
        }

        /// <summary>
        /// Creates Operations if needed and takes its default collection view, sorted by Order.
        /// StartChangeToPublisherRoleProcess clears Operations instead of replacing it, so this
        /// cached view stays attached to the same collection.
        /// </summary>
        public ICollectionView OperationItems
        {
            get
            {
                if (this.operations == null)
                {
                    if (this.Operations == null)
                    {
                        this.Operations = new MTObservableCollection<ProgressOperationItem>();
                    }
                    this.operations = CollectionViewSource.GetDefaultView(this.Operations);
                    if (this.operations.CanSort == true)
                    {
                        // The field was set just above, so this nested read of OperationItems
                        // returns the same view and does not build it again.
                        this.OperationItems.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
                    }
                }
                return this.operations;
            }
        }

        /// <summary>
        /// Keeps only ProgressOperationItem rows whose HasError is set; any other object is
        /// dropped.
        /// </summary>
        private bool FilterErrors(object obj)
        {
            var item = obj as ProgressOperationItem;

            return item != null && item.HasError;
        }

        /// <summary>
        /// Scans a snapshot of Operations on each read and is visible when any row has an error.
        /// </summary>
        public Visibility OperationErrorsItemsVisibility
        {
            get
            {
                if (Operations == null || !Operations.ToList().Any(z => z.HasError))
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public ICollectionView OperationErrorsItems
        {
            get
            {
                if (this.operationsErrors == null)
                {
                    if (this.OperationsErrors == null)
                    {
                        this.OperationsErrors = new MTObservableCollection<ProgressOperationItem>();
                    }
                    this.operationsErrors = CollectionViewSource.GetDefaultView(this.OperationsErrors);
                    if (this.operationsErrors.CanSort == true)
                    {
                        this.OperationErrorsItems.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
                        // The filter is attached inside the CanSort branch, so it applies only
                        // when the view supports sorting.
                        this.OperationErrorsItems.Filter = FilterErrors;
                    }
                }
                return this.operationsErrors;
            }
        }

        /// <summary>
        /// Sends the imported key and its transformed password to the service on a long-running
        /// task. On success it moves to the Progress page and starts the operation; on failure it
        /// shows KeyError and clears the key so that a new import is needed.
        /// </summary>
        private void EncryptionKeySpecified()
        {
            string error = string.Empty;
            this.IsBusy = true;
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        ParentVM.CommunicationManager.ImportKey(_enkryptionKey, this._enkryptionPwd);
                    }
                    catch (Exception exc)
                    {
                        error = exc.Message;
                    }
                }, TaskCreationOptions.LongRunning).ContinueWith
                        (
                            x =>
                            {
                                // No scheduler was given to ContinueWith, so this runs on a pool
                                // thread, and the page change below is marshalled through the
                                // dispatcher.
                                this.IsBusy = false;

                                this.Notify(string.Empty);

                                if (!string.IsNullOrWhiteSpace(error))
                                {
                                    KeyError = string.Format(Resources.ReplicationWizard_FailedUpdateEncryptionKey, error);
                                    // Clearing the key re-enables the import buttons and blocks
                                    // Next until another key is imported.
                                    _enkryptionKey = string.Empty;
                                    _enkryptionPwd = string.Empty;

                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        this.Notify(string.Empty);
                                    }));
                                }
                                else
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        // The page is set here as well as inside
                                        // StartChangeToPublisherRoleProcess, which sets Progress
                                        // again itself.
                                        _wizardPage = (int)ChangeModeWizardPages.Progress;
                                        this.Notify("CurrentWizardPage");

                                        this.StartChangeToPublisherRoleProcess(true);
                                    }));
                                }
                            }
                        );
        }

        /// <summary>
        /// Rows shown on the progress page, matched to service tasks by TaskId. The same instance
        /// is reused across runs and only cleared.
        /// </summary>
        public MTObservableCollection<ProgressOperationItem> Operations { get; set; }

        public MTObservableCollection<ProgressOperationItem> OperationsErrors { get; set; }

        /// <summary>
        /// Starts the HA operation for the current flow, polls its status until it reports
        /// Completed, mirrors the task list into Operations, then checks the connection again to
        /// see whether the new role took effect. The finish page is prepared on the UI context when
        /// the task ends, whether it succeeded or failed.
        /// </summary>
        private void StartChangeToPublisherRoleProcess(bool toSubsriber = false)
        {
            // Cancel is disabled and Next is blocked before any service call, so the user cannot
            // leave or start a second run while the operation runs.
            IsCancelDisabled = true;
            IsChangeRoleInProgress = true;
            _operationsCount = 0;
            _operationsSuccess = 0;
            _operationsFailed = 0;

            if (this.Operations == null)
            {
                this.Operations = new MTObservableCollection<ProgressOperationItem>();
            }

            if (this.OperationsErrors == null)
            {
                this.OperationsErrors = new MTObservableCollection<ProgressOperationItem>();
            }

            // Clearing rather than replacing keeps the cached collection views bound to the same
            // collections.
            this.Operations.Clear();
            this.OperationsErrors.Clear();

            _wizardPage = (int)ChangeModeWizardPages.Progress;
            this.Notify("CurrentWizardPage");

            this.Notify(() => ProgressStatusText);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    var operationFlags = HAOperationFlagsEnum.NotSet;
                    var operation = default(HAOperationEnum);

                    if (this._wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
                    {
                        // In change mode a PublisherDetached target asks for SwitchToPublisher and
                        // every other target asks for SwitchToSubscriber.
                        operation = _newAssignedHARole == ReplicationRoleEnum.PublisherDetached ? HAOperationEnum.SwitchToPublisher : HAOperationEnum.SwitchToSubscriber;
                    }
                    else if (this._wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
                    {
                        operation = HAOperationEnum.PromoteSubscriber;
                        if (this.RemovePublisherOnPromoteSubscriber)
                        {
                            operationFlags |= HAOperationFlagsEnum.FloorPublisherAfterSubsciberPromotion;
                        }
                    }
                    else
                    {
                        // The configure flow never starts an operation. Reaching here is caught
                        // below, so it ends on the finish page.
                        throw new InvalidOperationException();
                    }

                    // GetHASettings runs here on the background thread, so the password is
                    // transformed off the UI thread. The migration flags come from the
                    // data-migration choices, or from DontMigrate when that page was skipped.
                    var r = RootNode.GetRootNode().CommunicationManager.InitHAOperation(new HAOperationContext()
                    {
                        Operation = operation,
                        Settings = this.GetHASettings(),
                        MigrateClosedWorkItems = ClosedWorkItemsMigrationMode == OptionalDataMigrationMode.MigrateByRule,
                        MigrateExecutionHistory = ExecutionHistoryMigrationMode == OptionalDataMigrationMode.MigrateByRule,
                        Flasgs = operationFlags
                    }
                    );
                    // A short pause before the first status request gives the operation a moment
                    // to register its tasks.
                    Task.Delay(100).Wait();
                    bool finished = false;

                    do
                    {
                        // Each poll returns the whole task list. Rows are updated in place by
                        // TaskId, and new tasks are appended with their UIOrder as the sort key.
                        var result = RootNode.GetRootNode().CommunicationManager.GetHAOperationStatus(r.OperationId);

                        // The final poll updates rows and counters but does not refresh the view;
                        // the continuation's full notify after the loop covers that.
                        if (result.Status == HAOperationStatusEnum.Completed)
                        {
                            finished = true;

                            if (result.Tasks != null && result.Tasks.Any())
                            {
                                _operationsCount = result.Tasks.Count;
                                _operationsSuccess = result.Tasks.Count(h => h.Status == HATaskStatusEnum.Completed && h.HasError == false);
                                _operationsFailed = result.Tasks.Count(h => h.Status == HATaskStatusEnum.Completed && h.HasError == true);

                                foreach (var prog in result.Tasks)
                                {
                                    // ProgressOperationItem properties raise no change events, so
                                    // updating a found row only shows after the view is refreshed.
                                    var find = Operations.ToList().Find(z => z.TaskId == prog.TaskId);

                                    if (find != null)
                                    {
                                        find.Status = prog.Status;
                                        find.HasError = prog.HasError;
                                        find.Error = prog.Error;
                                        find.HandledObjects = prog.HandledObjects;
                                        find.TotalObjects = prog.TotalObjects;
                                    }
                                    else
                                    {
                                        Operations.Add(new ProgressOperationItem
                                        {
                                            Name = prog.Name,
                                            TaskId = prog.TaskId,
                                            Order = prog.UIOrder,
                                            Status = prog.Status,
                                            HasError = prog.HasError,
                                            Error = prog.Error,
                                            HandledObjects = prog.HandledObjects,
                                            TotalObjects = prog.TotalObjects
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An in-progress poll with no tasks yet changes nothing and only waits
                            // for the next poll.
                            if (result.Tasks != null && result.Tasks.Any())
                            {
                                _operationsCount = result.Tasks.Count;
                                _operationsSuccess = result.Tasks.Count(o => o.Status == HATaskStatusEnum.Completed && o.HasError == false);
                                _operationsFailed = result.Tasks.Count(p => p.Status == HATaskStatusEnum.Completed && p.HasError == true);

                                foreach (var prog in result.Tasks)
                                {
                                    var find = Operations.ToList().Find(z => z.TaskId == prog.TaskId);

                                    if (find != null)
                                    {
                                        find.Status = prog.Status;
                                        find.HasError = prog.HasError;
                                        find.Error = prog.Error;
                                        find.HandledObjects = prog.HandledObjects;
                                        find.TotalObjects = prog.TotalObjects;
                                    }
                                    else
                                    {
                                        Operations.Add(new ProgressOperationItem
                                        {
                                            Name = prog.Name,
                                            TaskId = prog.TaskId,
                                            Order = prog.UIOrder,
                                            Status = prog.Status,
                                            HasError = prog.HasError,
                                            Error = prog.Error,
                                            HandledObjects = prog.HandledObjects,
                                            TotalObjects = prog.TotalObjects
                                        });
                                    }
                                }

                                // The view refresh and the notifications are sent through the
                                // dispatcher because this loop runs on a background thread.
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (OperationItems != null)
                                    {
                                        this.OperationItems.Refresh();
                                    }

                                    this.Notify(() => ProgressStatusText);
                                    this.Notify(() => CurrentWizardPage);
                                    this.Notify(string.Empty);
                                }));
                            }
                        }

                        // One second between polls; the loop has no timeout and ends only when the
                        // service reports Completed or a call throws.
                        Task.Delay(1000).Wait();

                    } while (!finished);

                    // Error rows are copied only after polling ends, so OperationsErrors never
                    // holds a row whose status can still change.
                    foreach (var item in Operations)
                    {
                        if (item.HasError)
                        {
                            OperationsErrors.Add(item);
                        }
                    }

                    // Checks the database again with the after-operation scenario. Any of the
                    // detached-publisher, detached-centralized-publisher or classic-subscriber
                    // flags counts as the role being applied.
                    var testResults = RootNode.GetRootNode().CommunicationManager.TestDbConnection(this.GetHASettings(), Cyverex.PolicyManager.Common.DbTestScenariousFlagsEnum.CheckAfterOpEx);

                    if (testResults.Success)
                    {
                        if (testResults.Flags.HasFlag(DbTestFlagsEnum.IsCentralizedPublisherDetached) || testResults.Flags.HasFlag(DbTestFlagsEnum.IsClassicPublisherDetached) ||
                            testResults.Flags.HasFlag(DbTestFlagsEnum.IsClassicSubscriber))
                        {
                            this._newAssignedHARoleWasApplied = true;

                            this.PublisherFQDN = testResults.PublisherFqdn;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any exception becomes one completed error row in both collections, so
                    // PrepareFinishTexts reports a failure and the error grid shows the message.
                    var failedItem = new ProgressOperationItem
                    {
                        Name = exc.Message,
                        Status = HATaskStatusEnum.Completed,
                        HasError = true,
                        Error = exc.Message
                    };
                    Operations.Add(failedItem);
                    OperationsErrors.Add(failedItem);
                }
            }, TaskCreationOptions.LongRunning
            ).ContinueWith(
            x =>
            {
                // Runs on the UI context. PrepareFinishTexts must run before the page switch so
                // the finish page reads the final texts and visibilities.
                this.PrepareFinishTexts(false);
                this.IsChangeRoleInProgress = false;
                _wizardPage = (int)ChangeModeWizardPages.Finish;
                this.Notify(() => CurrentWizardPage);

                this.Notify(string.Empty);
            },
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Outside change mode the saved database settings are shown read-only.
        /// </summary>
        public bool IsDbEditingDisabled
        {
            get
            {
                return _wizardWorkingMode != WizardWorkingMode.ChangeHighAvailabilityMode;
            }
        }

        /// <summary>
        /// CentrilizedDb and SQLite have their own tips, and any other mode gets the standalone
        /// tips.
        /// </summary>
        public string ModeTipsText
        {
            get
            {
                if (NewReplicationMode == ReplicationWorkingModeEnum.CentrilizedDb)
                {
                    return Resources.ReplicationTips_CenralizedDb;
                }
                else if (NewReplicationMode == ReplicationWorkingModeEnum.SQLite)
                {
                    return Resources.ReplicationTips_Classic;
                }
                return Resources.ReplicationTips_Standalone;
            }
        }

        /// <summary>
        /// Tests the connection with the entered settings on a background task, then, back on the
        /// UI context, picks the target role and the next page from the result flags. On failure it
        /// stays on the connection page and shows the error.
        /// </summary>
        private void TestSQLConnection()
        {
            var error = string.Empty;
            // Clearing the error first makes a stale message disappear while the new test runs.
            this.Error = error;
            TestResults testResults = null;

            Task.Factory.StartNew(() =>
            {
                this.IsBusy = true;
                try
                {
                    // Change mode tests with the before-operation scenario; the promote and
                    // configure flows test as after-operation, since they work with an already
                    // configured database.
                    testResults = RootNode.GetRootNode().CommunicationManager.TestDbConnection(
                        GetHASettings(),
                        this._wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode ? DbTestScenariousFlagsEnum.CheckBeforeOpEx : DbTestScenariousFlagsEnum.CheckAfterOpEx
                    );

                    if (testResults == null || testResults.Success == false)
                    {
                        error = testResults.ErrorMessage;
                    }
                    else
                    {
                         // Kept for ImportKeyFromFile, which rejects a key whose public-key hash
                         // differs from this value.
                         _publisherhash = testResults.PublisherHash;

                        if (this._wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
                        {
                            if (this._currentRole == ReplicationRoleEnum.Subscriber)
                            {
                                // Leaving the classic subscriber role requires the database to
                                // report that the key can be imported; without it the test counts
                                // as failed.
                                if (testResults.Flags.HasFlag(DbTestFlagsEnum.KeyCanBeImported) == false)
                                {
                                    throw new Exception(Resources.LegacySubscriberWithoutPublisher);
                                }
                            }
                        }

                        if (this._wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
                        {
                            // Promotion is refused when the target already carries the detached
                            // classic publisher role.
                            if (testResults.Flags.HasFlag(DbTestFlagsEnum.IsClassicPublisherDetached))
                            {
                                throw new Exception("This server already has Publisher role.");
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    error = exc.Message;
                }
            }).ContinueWith
                (
                    x =>
                    {
                        this.IsBusy = false;

                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            this.Error = error;

                            this.Notify(string.Empty);
                        }
                        else
                        {
                            if (this._wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
                            {
                                // PublisherDetached is the default target, replaced below when the
                                // flags show a subscriber setup or a role already in place.
                                _newAssignedHARole = ReplicationRoleEnum.PublisherDetached;

                                // Detached publisher handling
                                if (testResults != null
                                    && (testResults.Flags.HasFlag(DbTestFlagsEnum.IsClassicPublisherDetached)
                                        || testResults.Flags.HasFlag(DbTestFlagsEnum.IsCentralizedPublisherDetached)))
                                {
                                    // The role is already present in the database, so the wizard
                                    // records it as applied, disables Cancel and jumps straight to
                                    // the finish page without running an operation.
                                    this._newAssignedHARole = testResults.Flags.HasFlag(DbTestFlagsEnum.IsClassicPublisherDetached) ? ReplicationRoleEnum.PublisherDetached : ReplicationRoleEnum.SubcriberDetached;
                                    this._newAssignedHARoleWasApplied = true;
                                    this.IsCancelDisabled = true;
                                    this.PrepareFinishTexts(roleAlreadyAssigned: true);
                                    _wizardPage = (int)ChangeModeWizardPages.Finish;
                                }
                                else
                                {
                                    // Every one of these flags plus a database version is needed
                                    // to choose the detached subscriber role; if any one is
                                    // missing, the target stays PublisherDetached.
                                    if (testResults != null
                                        && testResults.Flags.HasFlag(DbTestFlagsEnum.IsClassicSubscriber)
                                        && testResults.Flags.HasFlag(DbTestFlagsEnum.HasSubscriptionRecord)
                                        && testResults.Flags.HasFlag(DbTestFlagsEnum.HasPublisherRecord)
                                        && testResults.Flags.HasFlag(DbTestFlagsEnum.KeyCanBeImported)
                                        && !string.IsNullOrWhiteSpace(testResults.DbVersion))
                                    {
                                        _newAssignedHARole = ReplicationRoleEnum.SubcriberDetached;
                                    }

                                    // Skip Optional Data Migration page when destination already has records
                                    _skipOptionalDataMigrationPage = _newAssignedHARole == ReplicationRoleEnum.SubcriberDetached
                                        && testResults != null && testResults.Flags.HasFlag(DbTestFlagsEnum.EnrySubscriberAliveDetachDbExistsWithRecords);
                                    // When the page is skipped, both data sets are set to
                                    // DontMigrate, so InitHAOperation later gets false for both
                                    // migration flags.
                                    if (_skipOptionalDataMigrationPage)
                                    {
                                        ClosedWorkItemsMigrationMode = OptionalDataMigrationMode.DontMigrate;
                                        ExecutionHistoryMigrationMode = OptionalDataMigrationMode.DontMigrate;
                                        this.PrepareStatePage();
                                        _wizardPage = (int)ChangeModeWizardPages.State;
                                    }
                                    else
                                    {
                                        // PrepareDataMigrationPage also prepares the state texts
                                        // and resets both migration choices to MigrateByRule.
                                        this.PrepareDataMigrationPage();
                                        _wizardPage = (int)ChangeModeWizardPages.DataMigration;
                                    }
                                }
                            }

                            if (this._wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
                            {
                                _newAssignedHARole = ReplicationRoleEnum.PublisherDetached;
                                // Promotion goes to the Confirm page, where the publisher-removal
                                // question is asked.
                                _wizardPage = (int)ChangeModeWizardPages.Confirm;
                            }

                            // The configure flow ends after a successful test and does not change
                            // any role.
                            if (_wizardWorkingMode == WizardWorkingMode.ConfigureDbConnection)
                            {
                                this.PrepareFinishTexts();
                                _wizardPage = (int)ChangeModeWizardPages.Finish;
                            }
                        }

                        this.Notify(string.Empty);
                    },
                    TaskScheduler.FromCurrentSynchronizationContext()
                );
        }

        /// <summary>
        /// Trims the text fields before they are validated and sent. Password is not trimmed, so
        /// leading or trailing spaces in it are kept.
        /// </summary>
        private void TrimUserInput()
        {
            ServerName = ServerName?.Trim();
            AdditionalConnectionString = AdditionalConnectionString?.Trim();
            DatabaseName = DatabaseName?.Trim();
            DatabasePath = DatabasePath?.Trim();
            MHDatabaseName = MHDatabaseName?.Trim();
            MHDatabasePath = MHDatabasePath?.Trim();
            Login = Login?.Trim();
            HostInCert = HostInCert?.Trim();
        }


        /// <summary>
        /// The handler acts on the current page. Pages that need service calls hand off to the
        /// async helpers, which set the next page when they finish; simple pages change _wizardPage
        /// directly.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return new RCommand(delegate
                {
                    if (_wizardPage == (int)ChangeModeWizardPages.Mode)
                    {
                        // SQLite and Standalone need no database settings, so the wizard goes
                        // straight to the state page.
                        if (this.NewReplicationMode == ReplicationWorkingModeEnum.Standalone || this.NewReplicationMode == ReplicationWorkingModeEnum.SQLite)
                        {
                            this.PrepareStatePage();
                            _wizardPage = (int)ChangeModeWizardPages.State;
                            this.Notify(string.Empty);
                            return;
                        }
                        else
                        {
                            // For CentrilizedDb nothing matches the Mode page below, so control
                            // reaches the final else and advances _wizardPage by one; that reaches
                            // the connection page only if Connection directly follows Mode in the
                            // enum.
                            this.PrepareConnectionPage();
                        }
                    }

                    if (_wizardPage == (int)ChangeModeWizardPages.Connection)
                    {
                        TrimUserInput();
                        // The main and MH database names must differ, ignoring case; for example,
                        // "Main" and "MAIN" are rejected before any connection test.
                        if (string.Equals(DatabaseName, MHDatabaseName, StringComparison.OrdinalIgnoreCase))
                        {
                            Error = Resources.ReplicationChangeModeWizard_SameDbNamesError;
                            Notify(string.Empty);
                            return;
                        }
                        // Runs asynchronously; the page change happens in its continuation, not
                        // here.
                        this.TestSQLConnection();
                    }
                    else if (_wizardPage == (int)ChangeModeWizardPages.DataMigration)
                    {
                        this.PrepareStatePage();
                        _wizardPage = (int)ChangeModeWizardPages.State;
                        this.Notify(string.Empty);
                    }
                    else if (_wizardPage == (int)ChangeModeWizardPages.State)
                    {
                        if (_wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
                        {
                            // For SQLite or Standalone targets the wizard closes with a true
                            // result and starts no operation from here.
                            if (this.NewReplicationMode == ReplicationWorkingModeEnum.Standalone || this.NewReplicationMode == ReplicationWorkingModeEnum.SQLite)
                            {
                                OnFinishActions();
                                return;
                            }

                            if (_newAssignedHARole == ReplicationRoleEnum.PublisherDetached)
                            {
                                this.StartChangeToPublisherRoleProcess();
                            }
                            else
                            {
                                // A non-publisher target clears any old key error and runs the
                                // operation straight away with the Progress page shown.
                                KeyError = string.Empty;
                                _wizardPage = (int)ChangeModeWizardPages.Progress;
                                this.Notify(string.Empty);
                                this.Notify("CurrentWizardPage");

                                this.StartChangeToPublisherRoleProcess(true);

                                return;
                            }
                        }

                        if (_wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
                        {
                            this.StartChangeToPublisherRoleProcess();
                        }
                    }
                    else if (_wizardPage == (int)ChangeModeWizardPages.Confirm)
                    {
                        if (RemovePublisherOnPromoteSubscriber)
                        {
                           // Removing the publisher needs an explicit Yes; any other answer leaves
                           // the wizard on the Confirm page.
                           if (FlatMessageBoxViewModel.ShowQuestion(this.Hwnd, Resources.MessageBoxCaption, Resources.ReplicationChangeModeWizard_PromotePublisher_Confirmation) != MessageBoxResult.Yes)
                           {
                                return;
                            }

                        }
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // Promotion always targets the centralized mode, so PrepareStatePage
                            // builds the centralized state text.
                            NewReplicationMode = ReplicationWorkingModeEnum.CentrilizedDb;
                            this.PrepareStatePage();
                            _wizardPage = (int)ChangeModeWizardPages.State;
                            this.Notify("CurrentWizardPage");

                            this.Notify(string.Empty);
                        }));
                    }
                    else if (_wizardPage == (int)ChangeModeWizardPages.KeyImport)
                    {
                        // Starts the service key import; the page moves only after the import
                        // succeeds.
                        EncryptionKeySpecified();
                        this.Notify(string.Empty);
                    }
                    else if (_wizardPage == LastWizardPage())
                    {
                        // On the last page Next closes the dialog with a true result.
                        OnFinishActions();
                        return;
                    }
                    else
                    {
                        // Default step to the following page number; MarginHelp is notified along
                        // with every other binding.
                        _wizardPage += 1;
                        this.Notify(string.Empty);
                        this.Notify("MarginHelp");
                    }
                    return;
                },
                CanNextCommand
                );
            }
        }

        /// <summary>
        /// Back clears the connection error and then maps the current page to the one before it in
        /// each flow's path. The fixed page jumps come first, and stepping back one page number is
        /// the fallback.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return new RCommand(delegate
                {
                    Error = string.Empty;

                    // In the configure flow, Back from Finish returns to Connection so the
                    // settings can be edited and tested again.
                    if (_wizardPage == (int)ChangeModeWizardPages.Finish && _wizardWorkingMode == WizardWorkingMode.ConfigureDbConnection)
                    {
                        _wizardPage = (int)ChangeModeWizardPages.Connection;
                        this.Notify(string.Empty);
                        return;
                    }

                    // DataMigration is only reached from Connection, so Back returns there
                    // directly.
                    if (_wizardPage == (int)ChangeModeWizardPages.DataMigration)
                    {
                        _wizardPage = (int)ChangeModeWizardPages.Connection;
                        this.Notify(string.Empty);
                        return;
                    }

                    if (_wizardWorkingMode == WizardWorkingMode.ChangeHighAvailabilityMode)
                    {
                        if (_wizardPage == (int)ChangeModeWizardPages.State)
                        {
                            // SQLite and Standalone targets skipped Connection on the way forward,
                            // so Back returns to Mode.
                            if (NewReplicationMode == ReplicationWorkingModeEnum.Standalone || NewReplicationMode == ReplicationWorkingModeEnum.SQLite)
                            {
                                _wizardPage = (int)ChangeModeWizardPages.Mode;
                                this.Notify(string.Empty);
                                return;
                            }
                            _wizardPage = _skipOptionalDataMigrationPage ? (int)ChangeModeWizardPages.Connection : (int)ChangeModeWizardPages.DataMigration;
                            this.Notify(string.Empty);
                            return;
                        }

                        // Back from the key page returns to the state page.
                        if (_wizardPage == (int)ChangeModeWizardPages.KeyImport)
                        {
                            _wizardPage = (int)ChangeModeWizardPages.State;
                            this.Notify(string.Empty);
                            return;
                        }
                    }
                    if (_wizardWorkingMode == WizardWorkingMode.PromoteSubscriberToPublisherRole)
                    {
                        if (_wizardPage == (int)ChangeModeWizardPages.State)
                        {
                            // In the promote flow the path is Connection, Confirm, State, and Back
                            // walks it in reverse.
                            _wizardPage = (int)ChangeModeWizardPages.Confirm;
                            this.Notify(string.Empty);
                            return;
                        }
                        else if (_wizardPage == (int)ChangeModeWizardPages.Confirm)
                        {
                            _wizardPage = (int)ChangeModeWizardPages.Connection;
                            this.Notify(string.Empty);
                            return;
                        }
                    }
                    // The fallback steps back one page number.
                    _wizardPage -= 1;
                    this.Notify(string.Empty);
                    return;
                },
                BackCommandAvaliable
                );
            }
        }

        /// <summary>
        /// Opens the link stored in resources with the system's default handler; the command can
        /// always run.
        /// </summary>
        public ICommand GoToEncryptionKB
        {
            get
            {
                return new RCommand(delegate
                {
                    Process.Start(Resources.ReplicationChangeModeWizard_EnkeyptionKey_SubTitle_Link);
                    return;
                },
                delegate
                {
                    return true;
                }
                );
            }
        }

        public Visibility HelpVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Closes the window without setting DialogResult, so the caller gets a result that is not
        /// true. Disabled while busy or once an operation has started.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(delegate
                {
                    Hwnd.Close();
                    return;
                },
                delegate
                {
                    return !this.IsBusy && !IsCancelDisabled;
                }
                );
            }
        }
        /// <summary>
        /// Opens a fixed help address with the system's default handler; disabled while a
        /// background task runs.
        /// </summary>
        public ICommand HelpUrl
        {
            get
            {
                return new RCommand(delegate
                {
                    Process.Start("https://support.example/hc/en-us/articles/38401930089485");
                    return;
                },
                delegate
                {
                    return !this.IsBusy;
                }
                );
            }
        }

        /// <summary>
        /// Always a zero margin; NextCommand still raises a notification for it.
        /// </summary>
        public Thickness MarginHelp
        {
            get
            {
                return defaultHelpMargin;
            }
        }

        /// <summary>
        /// The Back, Cancel, Help and key-import commands and most Next checks read this flag.
        /// Background tasks set it from their own threads as well as from the UI thread.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return this._isBusy;
            }
            set
            {
                this._isBusy = value;
                this.Notify(() => IsBusy);
            }
        }

        public enum OperationCompleteionState
        {
            NotSet = 0,
            Success = 1,
            Error = 2
        }

        public enum OperationStatus
        {
            None = 0,
            InProgress = 1,
            Completed = 2
        }

        /// <summary>
        /// One row of the progress grid, copied from a service task status during polling. Its
        /// properties raise no change events, so the grid shows new values only after the view is
        /// refreshed.
        /// </summary>
        public class ProgressOperationItem : VMBase
        {
            public int Order { get; set; }

            public Guid TaskId { get; set; }

            public bool HasError { get; set; }

            public string Error { get; set; }

            public int TotalObjects { get; set; }

            public int HandledObjects { get; set; }

            public HATaskStatusEnum Status { get; set; }

            /// <summary>
            /// Error rows are drawn in red and all other rows in black.
            /// </summary>
            public Brush ColorState
            {
                get
                {
                    if (HasError)
                    {
                        return Brushes.Red;
                    }
                    return Brushes.Black;
                }
            }

            /// <summary>
            /// A running task with a known total shows a truncated percentage; for example, 999 of
            /// 1000 gives "99%". Without a total it shows "In progress", a completed task shows
            /// "Done", and any other status shows nothing.
            /// </summary>
            public string StatusStr
            {
                get
                {
                    if (Status == HATaskStatusEnum.Inprogress)
                    {
                        if (this.TotalObjects > 0)
                        {
                            return string.Format("{0}%", (int)(((double)this.HandledObjects / (double)this.TotalObjects) * 100));
                        }
                        return "In progress";
                    }

                    if (Status == HATaskStatusEnum.Completed)
                    {
                        return "Done";
                    }

                    return string.Empty;
                }
            }

            public string Name { get; set; }

            /// <summary>
            /// For example, 30 of 120 handled objects gives 25.0. With no total it gives 100 once
            /// Completed and 0 otherwise, so the bar never divides by zero.
            /// </summary>
            public double ProgressPercentage
            {
                get
                {
                    if (TotalObjects > 0)
                    {
                        return ((double)HandledObjects / (double)TotalObjects) * 100;
                    }
                    return Status == HATaskStatusEnum.Completed ? 100 : 0;
                }
            }
            /// <summary>
            /// Shows the handled and total counts with group separators, for example "12,345 /
            /// 50,000", formatted by the current culture; it is empty when the total is unknown.
            /// </summary>
            public string ProgressText
            {
                get
                {
                    if (this.TotalObjects > 0)
                    {
                        return $"{this.HandledObjects:N0} / {this.TotalObjects:N0}";
                    }
                    return string.Empty;
                }
            }
            /// <summary>
            /// The bar is hidden whenever the total is zero or below, whatever the status.
            /// </summary>
            public Visibility ProgressBarVisibility
            {
                get
                {
                    // Show progress bar when task has trackable objects (InProgress or just completed)
                    if (Status == HATaskStatusEnum.Inprogress && TotalObjects > 0)
                        return Visibility.Visible;
                    if (Status == HATaskStatusEnum.Completed && TotalObjects > 0)
                        return Visibility.Visible;
                    return Visibility.Collapsed;
                }
            }
        }
    }
}
