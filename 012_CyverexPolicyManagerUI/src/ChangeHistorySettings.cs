/*
 * Presents the change history settings page and reads and writes its options through the parent
 * view model's CommunicationManager. Each option property loads on its first read into a backing
 * field, which stays cached until a setter changes it. A setter stores the new value, then fetches
 * the current settings object, patches one field and saves it back; failures are logged, not
 * rethrown. The JSON audit flag lives in the web settings, while the SQL instance, credentials,
 * database and table live in the general settings. The picker and test commands fetch lists on a
 * background task, then show dialogs and message boxes in a continuation on the UI synchronization
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using System.Linq.Expressions;
using Cyverex.PolicyManager.Common;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI
{
    public class ChangeHistorySettings : LeftTreeItem
    {
        /// <summary>
        /// Identifier passed as the first argument to every GetPropertiesList call in this class:
        /// both pickers and the connection test. It is static, so all instances share it.
        /// </summary>
        static Guid guidCHArchive = new Guid("12326ff8-57bd-4319-9557-880fc21fd7a1");
        string LabelName
        {
            get;
            set;
        }

        /// <summary>
        /// Null means the flag is not loaded yet or the last load failed. While it stays null, each
        /// read of the getter tries the load again.
        /// </summary>
        public bool? _addJsonRequest = null;
        /// <summary>
        /// Null means not loaded. An empty string read from the settings is cached like any other
        /// value and is not reloaded.
        /// </summary>
        public string _sqlInstance = null;
        /// <summary>
        /// Follows the same caching rule as the instance field. The value is the XML string built
        /// by CredentialsPicker, not a plain user name.
        /// </summary>
        private string _sqlCredentials = null;
        private string _sqlDatabase = null;
        private string _sqlTable = null;

        /// <summary>
        /// The constructor calls this. It loads nothing, so each setting is fetched only when its
        /// property is first read.
        /// </summary>
        public void FillItems()
        {
        }

        /// <summary>
        /// Appends ItemName to the fixed settings prefix, giving the fixed path followed by " &gt;
        /// " and the localized change history name.
        /// </summary>
        public override string GetLocationPath()
        {
            var sbPath = new StringBuilder();
            sbPath.Append("Home > Configuration > Settings");
            sbPath.Append(" > ");
            sbPath.Append(ItemName);
            return sbPath.ToString();
        }

        /// <summary>
        /// ParentVM is assigned first because the property getters load nothing while it is null.
        /// </summary>
        public ChangeHistorySettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = Properties.Resources.ItemName_ChangeHistory;
            FillItems();
        }

        public string Title { get { return Properties.Resources.ItemName_ChangeHistory; } }

        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360033768111";
        }

        /// <summary>
        /// If the load fails, the getter returns false but leaves the field null, so the next read
        /// asks the web settings again.
        /// </summary>
        public bool AddJsonRequest
        {
            get
            {
                if (_addJsonRequest == null && ParentVM != null)
                {
                    try
                    {
                        var webAppSettings = ParentVM.CommunicationManager.GetWebSettings();
                        _addJsonRequest = webAppSettings.StoreChangeHistoryJsonAudit;
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(AddJsonRequest));
                        _addJsonRequest = null;
                        return false;
                    }
                }
                return _addJsonRequest.Value;
            }
            set
            {
                // A set that arrives before any successful load only raises the notification,
                // because the field is still null. The flag is saved only after it has been read
                // once.
                if (_addJsonRequest != null)
                {
                    // The web settings are written only when the value actually changes, so
                    // setting the same value again causes no save.
                    if (_addJsonRequest != value)
                    {
                        // The field is updated before the save is attempted and keeps the new
                        // value even if GetWebSettings or SaveWebSettings throws.
                        _addJsonRequest = value;
                        try
                        {
                            var cm = ParentVM.CommunicationManager;
                            var webAppSettings = cm.GetWebSettings();
                            webAppSettings.StoreChangeHistoryJsonAudit = this._addJsonRequest.Value;
                            cm.SaveWebSettings(webAppSettings);
                        }
                        catch (Exception exc)
                        {
                            PM.GetLog().Trace(exc, nameof(AddJsonRequest));
                        }
                    }
                }
                // Raised on every set, changed or not, so bindings read the getter again and show
                // the cached value.
                Notify(() => AddJsonRequest);
            }
        }

        /// <summary>
        /// Uses the same load-and-cache pattern as AddJsonRequest. A failed load returns null and
        /// leaves the field null so a later read retries.
        /// </summary>
        public string SqlInstance
        {
            get
            {
                if (_sqlInstance == null && ParentVM != null)
                {
                    try
                    {
                        var csSettings = ParentVM.CommunicationManager.GetSettings();
                        _sqlInstance = csSettings.SqlInstanceCH;
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlInstance));
                        _sqlInstance = null;
                        return null;
                    }
                }
                return _sqlInstance;
            }
            set
            {
                // The comparison is only against the cached field, so this setter saves even if
                // nothing was loaded before.
                if (_sqlInstance != value)
                {
                    _sqlInstance = value;
                    try
                    {
                        var cm = ParentVM.CommunicationManager;
                        var csSettings = cm.GetSettings();
                        csSettings.SqlInstanceCH = _sqlInstance;
                        cm.SaveSettings(csSettings);
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlInstance));
                    }
                }
                Notify(() => SqlInstance);
            }
        }

        public override string GetIconName()
        {
            return "HistoryGear16hp";
        }
        public override string GetBigIconName()
        {
            return "HistoryGear64hp";
        }
        /// <summary>
        /// A new command object is built on every get. It is always enabled and runs the
        /// credentials dialog synchronously on the calling thread.
        /// </summary>
        public System.Windows.Input.ICommand ShowPickerCredentialsCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    // A cancelled dialog returns the input string unchanged, so the setter sees no
                    // change and saves nothing.
                    SqlCredentials = CredentialsPicker(SqlCredentials);
                    // An empty property name refreshes every binding, which also updates
                    // SqlCredentialsUser, since that value is derived from SqlCredentials.
                    Notify("");
                }), (Func<bool>)(() => true));
            }
        }
        /// <summary>
        /// Holds the serialized credentials XML from the general settings, including the password
        /// in its stored form.
        /// </summary>
        public string SqlCredentials
        {
            get
            {
                if (_sqlCredentials == null && ParentVM != null)
                {
                    try
                    {
                        var csSettings = ParentVM.CommunicationManager.GetSettings();
                        _sqlCredentials = csSettings.SqlCredentialsCH;
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlInstance));
                        _sqlCredentials = null;
                        return null;
                    }
                }
                return _sqlCredentials;
            }
            set
            {
                if (_sqlCredentials != value)
                {
                    _sqlCredentials = value;
                    try
                    {
                        var cm = ParentVM.CommunicationManager;
                        var csSettings = cm.GetSettings();
                        csSettings.SqlCredentialsCH = _sqlCredentials;
                        cm.SaveSettings(csSettings);
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlCredentials));
                    }
                }
                Notify(() => this.SqlCredentials);
            }
        }
        /// <summary>
        /// Extracts the U attribute from the credentials XML for display. It returns an empty
        /// string when the value is null, lacks the expected prefix or suffix, or fails to parse.
        /// </summary>
        public string SqlCredentialsUser
        {
            get
            {
                string result = "";
                var cred = SqlCredentials;
                // The check is literal: the string must begin with the UTF-16 declaration
                // immediately followed by the Credentials element, and end in a self-closing tag.
                // This is exactly the shape CredentialsPicker produces.
                if (cred != null && cred.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && cred.EndsWith("/>"))
                {
                    try
                    {
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(cred)))
                        {
                            // ReadToFollowing positions the reader on the element, and
                            // MoveToAttribute selects the attribute whose text ReadContentAsString
                            // then returns.
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");
                            result = reader.ReadContentAsString();
                        }
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, "[Value failed]");
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Shows the credentials dialog, prefilled from the current XML. It returns new XML on OK
        /// with a user name, null on OK with a blank user name, or the input unchanged when the
        /// dialog closes any other way.
        /// </summary>
        public string CredentialsPicker(string sqlCredentials)
        {
            string userName = string.Empty;
            string userPassword = string.Empty;
            string userPasswordEnc = string.Empty;
            // When the input parses, the stored password stays in userPasswordEnc and the dialog
            // sees only a mask.
            if (sqlCredentials != null && sqlCredentials.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && sqlCredentials.EndsWith("/>"))
            {
                try
                {
                    using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(sqlCredentials)))
                    {
                        reader.ReadToFollowing("Credentials");
                        reader.MoveToAttribute("U");
                        userName = reader.ReadContentAsString();
                        reader.MoveToAttribute("P");
                        userPasswordEnc = reader.ReadContentAsString();
                        // This mask goes to the dialog in place of the password; getting it back
                        // unchanged means the saved password is kept.
                        userPassword = "********";
                    }
                }
                catch (Exception exc)
                {
                    PM.GetLog().Trace(exc, "[Value failed]");
                }
            }
            var userNameRes = string.Empty;
            var userPasswordRes = string.Empty;
            bool? dialogResult = null;
            // Defaults to the current credentials, so a dialog result of false or null leaves them
            // as they were.
            string result = sqlCredentials;
            {
                // The dialog is modal and owned by the parent window, so this method must run on
                // the UI thread.
                var dlg = new SpecifyCredentialsEx() { Owner = ParentVM.Hwnd };
                var vm = new SpecifyCredentialsExViewModel() { Hwnd = dlg, UserName = userName, UserPassword = userPassword };
                dlg.DataContext = vm;
                dialogResult = dlg.ShowDialog();
                userNameRes = vm.UserName;
                userPasswordRes = vm.UserPassword;
                if (dialogResult.HasValue)
                {
                    if (dialogResult == true)
                    {
                        // Set selected value
                        result = null;
                        // A blank or whitespace user name leaves the result null, which clears the
                        // stored credentials once the setter saves it.
                        if (!string.IsNullOrWhiteSpace(userNameRes))
                        {
                            XmlDocument xcredentials = new XmlDocument();
                            var xeCredentials = (XmlElement)xcredentials.AppendChild(xcredentials.CreateElement("Credentials"));
                            xeCredentials.SetAttribute("U", userNameRes ?? "");
                            var userPasswordEncoding = userPasswordRes ?? "";
                            var userPasswordAttr = string.Empty;
                            // For example, input with P="abc" whose mask the user leaves untouched
                            // writes P="abc" back as it was, with no toencode attribute. A new
                            // password typed as exactly eight asterisks takes this branch too.
                            if (userPasswordEncoding == "********")
                            {
                                userPasswordAttr = userPasswordEnc;
                            }
                            else
                            {
                                // A newly typed password goes through
                                // DiffieHellman.EcDiffieHellman and is marked with the toencode
                                // attribute. The kept-password branch adds no such mark.
                                xeCredentials.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
                                userPasswordAttr = DiffieHellman.EcDiffieHellman(userPasswordEncoding);
                            }
                            xeCredentials.SetAttribute("P", userPasswordAttr);
                            // OuterXml on an XmlDocument with no declaration node omits one, so
                            // the UTF-16 declaration is added here to match the prefix the parsers
                            // check.
                            result = string.Format("<?xml version=\"1.0\" encoding=\"utf-16\"?>{0}", xcredentials.OuterXml);
                        }
                    }
                }
            }
            return result;
        }
        

        /// <summary>
        /// Uses the same load-and-cache pattern, backed by the general settings field
        /// SqlDatabaseCH.
        /// </summary>
        public string SqlDatabase
        {
            get
            {
                if (_sqlDatabase == null && ParentVM != null)
                {
                    try
                    {
                        var csSettings = ParentVM.CommunicationManager.GetSettings();
                        _sqlDatabase = csSettings.SqlDatabaseCH;
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlDatabase));
                        _sqlDatabase = null;
                        return null;
                    }
                }
                return _sqlDatabase;
            }
            set
            {
                // Saves only on a real change; the notification below is raised either way.
                if (_sqlDatabase != value)
                {
                    _sqlDatabase = value;
                    try
                    {
                        var cm = ParentVM.CommunicationManager;
                        var csSettings = cm.GetSettings();
                        csSettings.SqlDatabaseCH = _sqlDatabase;
                        cm.SaveSettings(csSettings);
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlDatabase));
                    }
                }
                Notify(() => SqlDatabase);
            }
        }
        /// <summary>
        /// Rebuilt on every get and always enabled. Its refresh of all bindings runs right after
        /// SqlDatabasePicker returns, before the background query finishes.
        /// </summary>
        public System.Windows.Input.ICommand ShowPickerSqlDbCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    SqlDatabasePicker();
                    Notify("");
                }), (Func<bool>)(() => true));
            }
        }
        /// <summary>
        /// Fetches the database list off the UI thread, then, on the UI context, shows a
        /// single-select picker with the current database preselected. The choice is stored through
        /// the SqlDatabase setter, which saves and notifies.
        /// </summary>
        public void SqlDatabasePicker()
        {
            string sqlDatabase = this._sqlDatabase;
            List<string> dbs = null;
            Task.Factory.StartNew(() =>
            {
                // IsBusy is set inside the task, so it turns on only once the task starts running.
                IsBusy = true;
                var cm = ParentVM.CommunicationManager;
                dbs = cm.GetPropertiesList(guidCHArchive, "#SqlDatabase~CH_SQLInstance~CH_SQLCredentials", "");
            })
                .ContinueWith(x =>
                {
                    IsBusy = false;
                    // A fault in the task is only logged. dbs then stays null and the error box
                    // below is shown.
                    if (x.Exception != null) PM.GetLog().Trace(x.Exception, nameof(SqlDatabasePicker));
                    if (dbs == null)
                    {
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, string.Format(Properties.Resources.CheckSettings_Error, "Connection failed"));
                        return;
                    }
                    // Show select item dlg
                    var dlg = new PropertyPickerDlg();
                    dlg.Owner = ParentVM.Hwnd;
                    var listItems = dbs;
                    var listSelectedItems = new List<string>();
                    // Reads the field rather than the getter, so nothing is preselected if the
                    // database was never loaded.
                    if (!string.IsNullOrEmpty(this._sqlDatabase)) listSelectedItems.Add(this._sqlDatabase);
                    // A null list from GetPropertiesList was reported above, so the list is set
                    // here.
                    var vm = new PropertyPickerViewModel(new HashSet<string>(listItems), listSelectedItems)
                    { SingleSelectMode = true, Caption = "caption" };
                    dlg.DataContext = vm;
                    vm.Hwnd = dlg;
                    bool? dialogOK = null;
                    dialogOK = dlg.ShowDialog();
                    if (dialogOK != null)
                    {
                        if (dialogOK == true)
                        {
                            // Only an OK result assigns the picked value; closing with false or
                            // null keeps the current database.
                            sqlDatabase = vm.ResultString;
                            this.SqlDatabase = sqlDatabase;
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Uses the same load-and-cache pattern, backed by the general settings field SqlTableCH.
        /// </summary>
        public string SqlTable
        {
            get
            {
                if (_sqlTable == null && ParentVM != null)
                {
                    try
                    {
                        var csSettings = ParentVM.CommunicationManager.GetSettings();
                        _sqlTable = csSettings.SqlTableCH;
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlTable));
                        _sqlTable = null;
                        return null;
                    }
                }
                return _sqlTable;
            }
            set
            {
                if (_sqlTable != value)
                {
                    _sqlTable = value;
                    try
                    {
                        var cm = ParentVM.CommunicationManager;
                        var csSettings = cm.GetSettings();
                        csSettings.SqlTableCH = _sqlTable;
                        cm.SaveSettings(csSettings);
                    }
                    catch (Exception exc)
                    {
                        PM.GetLog().Trace(exc, nameof(SqlTable));
                    }
                }
                Notify(() => SqlTable);
            }
        }
        public System.Windows.Input.ICommand ShowPickerSqlTableCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    SqlTablePicker();
                    Notify("");
                }), (Func<bool>)(() => true));
            }
        }
        /// <summary>
        /// Follows the same flow as SqlDatabasePicker, but the query key also names the database
        /// setting, and the choice goes to SqlTable.
        /// </summary>
        public void SqlTablePicker()
        {
            string sqlDatabase = this._sqlTable;
            List<string> tables = null;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                var cm = ParentVM.CommunicationManager;
                tables = cm.GetPropertiesList(guidCHArchive, "#SqlTable~CH_SQLInstance~CH_SQLDatabase~CH_SQLCredentials", "");
            })
                .ContinueWith(x =>
                {
                    IsBusy = false;
                    if (x.Exception != null) PM.GetLog().Trace(x.Exception, nameof(SqlTablePicker));
                    if (tables == null)
                    {
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, string.Format(Properties.Resources.CheckSettings_Error, "Connection failed"));
                        return;
                    }
                    // Show select item dlg
                    var dlg = new PropertyPickerDlg();
                    dlg.Owner = ParentVM.Hwnd;
                    var listItems = tables;
                    var listSelectedItems = new List<string>();
                    if (!string.IsNullOrEmpty(this._sqlTable)) listSelectedItems.Add(this._sqlTable);
                    var vm = new PropertyPickerViewModel(new HashSet<string>(listItems), listSelectedItems) { SingleSelectMode = true, Caption = "caption" };
                    dlg.DataContext = vm;
                    vm.Hwnd = dlg;
                    bool? dialogOK = null;
                    dialogOK = dlg.ShowDialog();
                    if (dialogOK != null)
                    {
                        if (dialogOK == true)
                        {
                            sqlDatabase = vm.ResultString;
                            // Goes through the setter, so the choice is saved to the general
                            // settings and the property is notified.
                            this.SqlTable = sqlDatabase;
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
		
        /// <summary>
        /// Can-execute predicate for the connection test, which is disabled while IsBusy is true.
        /// </summary>
        public bool TestCommandEnabled()
        {
            return !this.IsBusy;
        }

        /// <summary>
        /// Tests the connection by asking for the table list. Only a non-null list with at least
        /// one entry counts as success, so an empty list shows the failure message.
        /// </summary>
        public System.Windows.Input.ICommand TestSqlConnectionCommand
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    try
                    {
                        List<string> tables = null;
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            var cm = ParentVM.CommunicationManager;
                            tables = cm.GetPropertiesList(guidCHArchive, "#SqlTable~CH_SQLInstance~CH_SQLDatabase~CH_SQLCredentials", "");
                        })
                            .ContinueWith(x =>
                            {
                                // Runs whether or not the task faulted. A thrown query leaves
                                // tables null and goes to the error branch.
                                IsBusy = false;
                                if (tables != null && tables.Count > 0)
                                {
                                    FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.CheckSettings_Success);
                                }
                                else
                                {
                                    string msg = string.Format(Properties.Resources.CheckSettings_Error, "Connection failed");
                                    FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, msg);
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());

                    }
                    catch (Exception exc)
                    {
                        // Catches only exceptions raised while starting the task; errors inside
                        // the task are handled by the continuation.
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, exc.Message);
                    }
                }), TestCommandEnabled);
            }
        }
    }
}
