/*
 * Presents an editable list of shared-folder rows and keeps an XML serialization of them in step.
 * The ConfigurationXml setter rebuilds the rows from the InitItems XML, or creates one fixed
 * default row with an empty Guid when InitItems is blank. Adding or removing a row, editing a
 * path, or confirming the credentials dialog calls Update, which copies the rows into a
 * SharedFoldersRootNode and stores its XML in SelectedItemsXml. RefreshControls fetches InitItems
 * on a worker task, then reapplies ConfigurationXml and saves the selected settings item on the UI
 * thread. Each SharedFolderNode wraps one SharedFolderData and keeps a back reference to its owner
 * so it can trigger that rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using System.IO;

using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.SharedFolders;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class SharedFoldersVM : VMBase
    {
        /// <summary>
        /// Holds the rows. Every edit changes this list in place, and the collection view is then
        /// refreshed by hand, because List&lt;T&gt; raises no change notifications of its own.
        /// </summary>
        private List<SharedFolderNode> children;
        private ICollectionView _sharedFoldersView;
        private string _selectedItemsXml;
        private string _configXml;
        /// <summary>
        /// Assigning a new list after SharedFolders has first been read does not move the
        /// collection view, which keeps wrapping the list it was built over.
        /// </summary>
        public List<SharedFolderNode> Children
        {
            get { return children; }
            set { children = value; }
        }

        /// <summary>
        /// Built once, on first read, over Children, creating an empty list if none exists yet.
        /// Later Refresh calls make the view re-read that same list after in-place changes.
        /// </summary>
        public ICollectionView SharedFolders
        {
            get
            {
                if (_sharedFoldersView == null)
                {
                    if (Children == null)
                    {
                        Children = new List<SharedFolderNode>();
                    }
                    _sharedFoldersView = CollectionViewSource.GetDefaultView(Children);
                }
                return _sharedFoldersView;
            }
        }
        /// <summary>
        /// Used as the owner for message boxes and credential dialogs. RefreshControls checks
        /// whether it is a ConfigurationWizard or a ConfigWindow to choose which busy flag to set
        /// and which settings item to save.
        /// </summary>
        public Window Hwnd { get; set; }

        public SharedFoldersVM(Window hwnd)
        {
            Hwnd = hwnd;
        }
        /// <summary>
        /// Written by Update; holds an empty string when there are no rows.
        /// </summary>
        public string SelectedItemsXml
        {
            get { return _selectedItemsXml; }
            set
            {
                _selectedItemsXml = value;
                Notify(nameof(SelectedItemsXml));
            }
        }

        /// <summary>
        /// Source XML for the rows. Only the ConfigurationXml setter parses it, so assigning it
        /// alone changes nothing on screen.
        /// </summary>
        public string InitItems { get; set; }

        /// <summary>
        /// Guid.Empty marks the fixed default row, so a request with that id is ignored and the
        /// default row cannot be removed here. Every row with a matching id is removed, then the
        /// XML and the view are refreshed.
        /// </summary>
        public void RemoveItem(Guid id)
        {
            if (id == Guid.Empty)
            {
                return;
            }
            if (Children != null)
            {
                Children.RemoveAll(z=>z.Id == id);
                Update();
                if (SharedFolders!=null)
                {
                    SharedFolders.Refresh();
                }
            }
        }

        /// <summary>
        /// Adds a row with a fresh Guid and an empty path. The command is disabled while any
        /// non-default row still has a blank path, so only one unfinished row can exist at a time.
        /// Example: rows {default, "\\srv\a", ""} disable the command; once the third row gets a
        /// path, it is enabled again. The default row is excluded from this check by its empty
        /// Guid.
        /// </summary>
        public ICommand AddPath
        {
            get
            {
                return new RCommand(
                    (a) =>
                    {
                        Children.Add(new SharedFolderNode(this, new SharedFolderData() { Id = Guid.NewGuid(), Path = string.Empty }));
                        Update();
                        if (SharedFolders != null)
                        {
                            SharedFolders.Refresh();
                        }
                    },
                    (a) =>
                    {
                        return !Children.Any(z => z.Id != Guid.Empty && string.IsNullOrWhiteSpace(z.Path));
                    }
                );
            }
        }
        /// <summary>
        /// After a Yes answer, deletes every row except the default one (empty Guid). The command
        /// is enabled only while the list has two or more rows.
        /// </summary>
        public ICommand RemoveAll
        {
            get
            {
                return new RCommand(
                    (a) =>
                    {
                        MessageBoxResult res = 
                            FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDeleteAllSharedFolder);
                        if (res != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        Children.RemoveAll(z => z.Id != Guid.Empty);
                        Update();
                        if (SharedFolders != null)
                        {
                            SharedFolders.Refresh();
                        }
                    },
                    (a) =>
                    {
                        return Children != null && Children.Count > 1;
                    }
                );
            }
        }
        /// <summary>
        /// Sets busy indicators, loads the "PM.Ext.AD" extension settings on a worker task, and
        /// applies them in a continuation. The busy targets are captured before the task starts, so
        /// the continuation clears the same objects it set.
        /// </summary>
        private void RefreshControls()
        {
            // Used only for the busy flag, and only when the window is a ConfigWindow whose
            // selected item is an ExtSettingsItem.
            ConfigWindowViewModel vm = RootNode.GetRootNode().ParentVM;
            ConfigurationWizardViewModel configContext = null;
            if (Hwnd != null && Hwnd is ConfigurationWizard)
            {
                configContext = ((ConfigurationWizard)Hwnd).DataContext as ConfigurationWizardViewModel;
            }
            ExtSettingsItem configNode = null;
            if (Hwnd is ConfigWindow)
            {
                ConfigWindowViewModel model = ((ConfigWindow)Hwnd).DataContext as ConfigWindowViewModel;
                if (model != null && model.SelItem != null && model.SelItem is ExtSettingsItem)
                {
                    configNode = (ExtSettingsItem) model.SelItem;
                }
            }

            if (configContext != null && configContext.SelectedItem is LeftTreeItem)
            {
                ((LeftTreeItem)configContext.SelectedItem).IsBusy = true;
            }
            if (configNode != null && vm != null)
            {
                vm.IsBusy = true;
            }

            // This captured local is written by the worker task and read by the continuation.
            // ContinueWith runs only after the task has finished, so the continuation sees the
            // final value.
            bool loadFailed = false;
            // The server call runs off the UI thread. The continuation is scheduled on the
            // synchronization context captured here, so RefreshControls must be called from the UI
            // thread for the continuation to touch windows and bound properties.
            Task.Factory.StartNew
                (
                    () =>
                    {
                        try
                        {
                            // A failure is flagged (a failed call returns null after the
                            // communication manager has shown its error), so the continuation
                            // leaves the list and the stored settings as they are.
                            List<ExtSetVal> items = RootNode.GetRootNode().CommunicationManager.GetExtSettings("PM.Ext.AD");
                            loadFailed = items == null;

                            if (items != null)
                            {
                                // Настройки по умолчанию
                                ExtSetVal val = items.Find(z => z.Id == "AD_ManagedDomains");
                                // Only a non-blank value replaces InitItems; otherwise the earlier
                                // InitItems is kept and the rows are rebuilt from it.
                                if (val!=null && !string.IsNullOrWhiteSpace(val.Val))
                                {
                                    InitItems = val.Val;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, "RefreshControls>>");
                            loadFailed = true;
                        }
                    }
                )
                .ContinueWith
                    (
                        x =>
                        {
                            // The busy flags are cleared before the failure check, so the
                            // indicators reset even when loading failed.
                            if (configContext != null && configContext.SelectedItem is LeftTreeItem)
                            {
                                ((LeftTreeItem)configContext.SelectedItem).IsBusy = false;
                            }
                            if (configNode != null && vm != null)
                            {
                                vm.IsBusy = false;
                            }

                            if (loadFailed)
                            {
                                return;
                            }

                            // Assigning the property to itself reruns its setter, which rebuilds
                            // the rows from the InitItems just loaded and regenerates
                            // SelectedItemsXml.
                            ConfigurationXml = ConfigurationXml;
                            if (Hwnd is ConfigurationWizard)
                            {
                                var conf_ctx = ((ConfigurationWizard)Hwnd).DataContext as ConfigurationWizardViewModel;
                                if (conf_ctx != null && conf_ctx.SelectedItem is ExtSettingsItem)
                                {
                                    (conf_ctx.SelectedItem as ExtSettingsItem).Save(true);
                                }
                            }
                            if (Hwnd is ConfigWindow)
                            {
                                var conf_ctx = ((ConfigWindow)Hwnd).DataContext as ConfigWindowViewModel;
                                if (conf_ctx != null && conf_ctx.SelItem != null && conf_ctx.SelItem is ExtSettingsItem)
                                {
                                    ((ExtSettingsItem)conf_ctx.SelItem).Save(true);
                                }
                            }
                            if (SharedFolders != null)
                            {
                                SharedFolders.Refresh();
                            }
                            // An empty property name is the WPF convention for all properties
                            // changed, so every binding on this view model re-reads.
                            Notify("");
                        },
                        TaskScheduler.FromCurrentSynchronizationContext()
                    );
        }

        public string ForestExchOnPremDomainsList { get; set; }
        public string ConfigurationXml
        {
            get { return _configXml; }
            // The value is only stored here; the rows are built from InitItems, not from this
            // value.
            set
            {
                _configXml = value;
                if (Children == null)
                {
                    Children = new List<SharedFolderNode>();
                }
                // Clears the existing list rather than replacing it, so the collection view
                // created earlier stays attached to it.
                Children.Clear();
                try
                {
                    SharedFoldersRootNode rootnode = null;
                    if (!string.IsNullOrWhiteSpace(InitItems))
                    {
                        // CR, LF and spaces are trimmed from both ends before parsing. If the XML
                        // holds no folders, the list stays empty, and Update then sets
                        // SelectedItemsXml to an empty string.
                        rootnode = SharedFoldersRootNode.FromXml(InitItems.Trim(new char[] { '\r', '\n', ' ' }));
                        if (rootnode.SharedFolders != null && rootnode.SharedFolders.Count > 0)
                        {
                            foreach (SharedFolderData data in rootnode.SharedFolders)
                            {
                                Children.Add(new SharedFolderNode(this, data));
                            }
                        }
                    }
                    else
                    {
                        // This row has Guid.Empty, which makes it read-only, hides its remove
                        // button, and keeps it out of AddPath's check and out of both remove
                        // paths.
                        Children.Add(new SharedFolderNode(this, new SharedFolderData() { Id = Guid.Empty, Path = "Default (use for all not directly specified)" }));
                    }

                }
                catch (Exception ex)
                {
                    // If parsing fails, the error is logged and the rows added before the
                    // exception are kept, so the list may be partly filled.
                    PM.GetLog().Trace(ex, "ConfigurationXml>>");
                }

                if (SharedFolders != null)
                {
                    SharedFolders.Refresh();
                }
                Notify(nameof(Children));
                Notify(nameof(ConfigurationXml));
                // Runs last, after the rows are final, so SelectedItemsXml matches what the view
                // shows.
                Update();
            }
        }

        /// <summary>
        /// Serializes the current rows. A null or empty list yields an empty string.
        /// </summary>
        public void Update()
        {
            if (Children == null || Children.Count==0)
            {
                SelectedItemsXml = string.Empty;
                return;
            }

            SharedFoldersRootNode rootnode = new SharedFoldersRootNode();
            rootnode.SharedFolders = new List<SharedFolderData>();

            // Each row is copied into a new SharedFolderData, so the serialized list does not
            // share objects with the rows. Example: a default row plus one folder gives two
            // entries, the first with Guid.Empty and the default text as its path.
            foreach (var item in Children)
            {
                rootnode.SharedFolders.Add(new SharedFolderData()
                {
                    Path = item.Path,
                    Id = item.Id,
                    Credential = item.Credential,
                    CredChanged = item.CredChanged
                });
            }
            try
            {
                // If ToXml throws, the exception is swallowed and SelectedItemsXml keeps its
                // previous value.
                SelectedItemsXml = rootnode.ToXml();
                Notify(nameof(SelectedItemsXml));
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// View model for one row. Path, Id, Credential and CredChanged read and write straight through
    /// the wrapped SharedFolderData, so edits change that object directly.
    /// </summary>
    public class SharedFolderNode : VMBase
    {
        public SharedFoldersVM RootVM { get; set; }
        public SharedFolderData SharedFolder { get; set; }

        public SharedFolderNode(SharedFoldersVM parentVm, SharedFolderData sharedFolder)
        {
            RootVM = parentVm;
            SharedFolder = sharedFolder;
        }

        /// <summary>
        /// The default row, identified by Guid.Empty, cannot be edited.
        /// </summary>
        public bool IsReadonly
        {
            get
            {
                return Id == Guid.Empty;
            }
        }
        public Visibility RemoveButtonVisibility
        {
            get
            {
                // Hidden, rather than Collapsed, keeps the button's space in the layout so the
                // rows stay aligned.
                return Id == Guid.Empty ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public Guid Id
        {
            get 
            {
                return SharedFolder.Id;
            }
        }
        /// <summary>
        /// Each change calls RootVM.Update, so SelectedItemsXml follows every keystroke that
        /// reaches the binding. AddPath's enable check also reads this value.
        /// </summary>
        public  string Path
        {
            get 
            { 
                return SharedFolder.Path;  
            }
            set 
            {
                SharedFolder.Path = value;
                Notify(()=>Path);
                if (RootVM!=null)
                {
                    RootVM.Update();
                }
            }
        }

        /// <summary>
        /// The setter only notifies. ChangeCred calls RootVM.Update itself after changing the
        /// credential.
        /// </summary>
        public string Credential
        {
            get
            {
                return SharedFolder.Credential;
            }
            set
            {
                SharedFolder.Credential = value;
                Notify(nameof(Credential));
            }
        }
        public bool CredChanged
        {
            get
            {
                return SharedFolder.CredChanged;
            }
            set
            {
                SharedFolder.CredChanged = value;
                Notify(nameof(CredChanged));
            }
        }

        /// <summary>
        /// Opens a credentials dialog prefilled from the stored credential and writes the result
        /// back as a one-element XML string. Since shtp is false here, the login/password dialog
        /// branch runs.
        /// </summary>
        public ICommand ChangeCred
        {
            get
            {
                return new RCommand
                (
                    (a) =>
                    {
                        try
                        {
                            bool shtp = false;
                            string nm = string.Empty;
                            string pvm = string.Empty;
                            string pr = string.Empty;
                            string val = Credential;

                            // Only a value that starts with this exact declaration and element
                            // name and ends in "/>" is parsed. Any other value leaves the name and
                            // password fields empty.
                            if (val != null && val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && val.EndsWith("/>"))
                            {
                                try
                                {
                                    using (XmlReader reader = XmlReader.Create(new StringReader(val)))
                                    {
                                        // ReadToFollowing positions the reader on the element;
                                        // each MoveToAttribute then ReadContentAsString reads one
                                        // attribute's value.
                                        reader.ReadToFollowing("Credentials");
                                        reader.MoveToAttribute("U");
                                        nm = reader.ReadContentAsString();
                                        reader.MoveToAttribute("P");
                                        pr = reader.ReadContentAsString();
                                        pvm = "********";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                                }
                            }


                            string resName = string.Empty;
                            string resValue = string.Empty;
                            bool? result = null;
                            if (!shtp)
                            {

                                // параметры Логин/Пароль
                                SpecifyCredentials wnd = new SpecifyCredentials();
                                wnd.Owner = RootVM.Hwnd;
                                SpecifyCredentialsExViewModel ctx = new SpecifyCredentialsExViewModel()
                                {
                                    Hwnd = wnd,
                                    UserName = nm,
                                    UserPassword = pvm,
                                    InitUserName = nm
                                };
                                wnd.DataContext = ctx;
                                result = wnd.ShowDialog();

                                resName = ctx.UserName;
                                resValue = ctx.UserPassword;
                            }
                            else
                            {
                                // параметр пароль
                                SpecifyCredentialsPassword wnd = new SpecifyCredentialsPassword();
                                wnd.Owner = RootVM.Hwnd;
                                SpecifyCredentialPasswordViewModel ctx = new SpecifyCredentialPasswordViewModel()
                                {
                                    Hwnd = wnd,
                                    UserName = nm,
                                    UserPassword = pvm,
                                    ConfirmUserPassword = pvm
                                };
                                wnd.DataContext = ctx;
                                result = wnd.ShowDialog();

                                resName = ctx.UserName;
                                resValue = ctx.UserPassword;
                            }


                            // Only an OK result (true) changes anything; cancelling or closing
                            // leaves Credential as it was.
                            if (result != null)
                            {
                                if (result.Value == true)
                                {
                                    // A blank user name clears the credential, which
                                    // CredentialDispl then shows as "<Use Default Credential>".
                                    if (string.IsNullOrWhiteSpace(resName))
                                    {
                                        Credential = string.Empty;
                                        CredChanged = true;
                                        RootVM.Update();
                                    }
                                    else
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        XmlElement credRoot = (XmlElement)doc.AppendChild(doc.CreateElement("Credentials"));
                                        credRoot.SetAttribute("U", resName ?? "");
                                        string valueTxt = resValue == null ? "" : resValue;
                                        string rsValue = string.Empty;
                                        {
                                            // If the password still equals the placeholder, the
                                            // user did not retype it, so the stored P value is
                                            // reused unchanged. Otherwise the new text goes
                                            // through DiffieHellman.EcDiffieHellman and gets the
                                            // "toencode" attribute added.
                                            if (valueTxt == "********")
                                            {
                                                rsValue = pr;
                                            }
                                            else
                                            {
                                                credRoot.SetAttribute("toencode", "{C809066D-636A-4CA4-ABA6-6E92BF388B51}");
                                                rsValue = DiffieHellman.EcDiffieHellman(valueTxt);
                                            }
                                        }
                                        credRoot.SetAttribute("P", rsValue);
                                        Credential = $"<?xml version=\"1.0\" encoding=\"utf-16\"?>{doc.OuterXml}";
                                        CredChanged = true;
                                        RootVM.Update();
                                    }
                                }
                            }

                            // CredentialDispl has no setter and is derived from Credential, so it
                            // is notified explicitly.
                            Notify("Credential");
                            Notify("CredentialDispl");


                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, "ValuePickerCommand()>>");
                        }

                    },
                    (a) =>
                    {
                        return true;
                    }
                )
;
            }
        }

        /// <summary>
        /// Returns the stored user name. A value without the expected prefix and ending, or one
        /// that fails to parse, falls back to "&lt;Use Default Credential&gt;"; for example, an
        /// empty credential shows the fallback.
        /// </summary>
        public string CredentialDispl
        {
            get
            {
                string val = Credential;
                if (val != null && val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && val.EndsWith("/>"))
                {
                    try
                    {
                        using (XmlReader reader = XmlReader.Create(new StringReader(val)))
                        {
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");
                            string nm = reader.ReadContentAsString();
                            return $"{nm}";
                        }
                    }
                    catch (Exception ex)
                    {
                        PM.GetLog().Trace(ex, "[AlternativeValue failed]");
                    }
                }

                return "<Use Default Credential>";
            }
        }

        /// <summary>
        /// Removes this row after a Yes answer. For the default row the button is hidden, and
        /// RemoveItem ignores its empty Guid in any case.
        /// </summary>
        public ICommand RemoveCommand
        {
            get
            {
                return new RCommand
                    (
                    (a) =>
                    {
                        MessageBoxResult res = FlatMessageBoxViewModel.ShowQuestion(RootVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDeleteSharedFolder);
                        if (res != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        if (RootVM != null)
                        {
                            RootVM.RemoveItem(Id);
                        }
                    },
                    (a) =>
                    {
                        return true;
                    }
                    );
            }
        }
    }
}
