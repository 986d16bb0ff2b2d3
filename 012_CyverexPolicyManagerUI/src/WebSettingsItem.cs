/*
 * Serves as the view model for the web portal settings in the tree. FillSettings fetches a
 * settings object from the communication manager, keeps a deep clone of it as the baseline, and
 * builds the editable text list, the custom-message list and the theme images from it. Bound
 * properties write straight into the working copy and then call Update, which re-announces the
 * Save and Cancel commands. Both commands are enabled only while SettingsEqual finds the working
 * copy differs from the baseline. Save uploads locally picked images, sends the settings and
 * reloads them, while Cancel reloads and drops edits.
 */
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.View;

using System.Linq.Expressions;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI
{

    public class WebSettingsItem : LeftTreeItem
    {
        /// <summary>
        /// Default web string texts keyed by id. The field is static, so every constructed item
        /// reassigns it, and FillWebStrings creates one editable node per entry.
        /// </summary>
        private static Dictionary<Guid, string> MapWebTextMap;

        /// <summary>
        /// Choices for the background picker: the built-in images, filled once, plus at most one
        /// entry named CustomBackgroundItemName for an uploaded file, which is always appended
        /// after them.
        /// </summary>
        private ObservableCollection<FileDisplayNameHolder> _backgroundImages = new ObservableCollection<FileDisplayNameHolder>();
        private const string CustomBackgroundItemName = "Custom background";
        private BitmapImage logoImage;
        /// <summary>
        /// Local paths of files picked in this session. A non-empty value means Save still has to
        /// upload those bytes; both paths are cleared by InitalizeWebThemeSettings.
        /// </summary>
        private string logoFilePath;
        private string backgroundFilePath;
        /// <summary>
        /// Baseline the working _settings is compared against to decide whether Save and Cancel are
        /// enabled.
        /// </summary>
        private PolicyWebUiSettings _initialSettings;
        /// <summary>
        /// Working copy that every bound property reads and writes; it is null until FillSettings
        /// or CancelCommand assigns it.
        /// </summary>
        private PolicyWebUiSettings _settings;
        private MTObservableCollection<SettingVariable> _settingsVariables;

        /// <summary>
        /// Used when the stored background name is blank; it is also one of the built-in entries.
        /// </summary>
        private const string DefaultWebBackground = "Background9.jpg";

        /// <summary>
        /// When true, a successful Save shows no confirmation box; error boxes still appear.
        /// </summary>
        public bool IsSilentMode { get; set; }

        public CommunicationMgr CommunicationManager { get; set; }
        /// <summary>
        /// Extensions offered by both file dialogs, separated by semicolons or commas; the
        /// constructor replaces them with the appSettings value of the same key when that value
        /// isn't blank.
        /// </summary>
        private readonly string WebAppSupportedImagesExtentions = @".png; .gif; .jpg; .bmp";
        private MTObservableCollection<CustomMessageNode> _customTextsItems = new MTObservableCollection<CustomMessageNode>();
        /// <summary>
        /// Only wires up the parent, the collections and the configuration; the settings are not
        /// loaded here, so FillSettings has to run before any property that reads _settings is
        /// used.
        /// </summary>
        public WebSettingsItem(ConfigWindowViewModel parentVM)
        {
            this.ParentVM = parentVM;
            CommunicationManager = ParentVM.CommunicationManager;
            this.ItemName = PolicyManagerUI.Properties.Resources.ItemName_WebSettings_General;
            this.Children = new MTObservableCollection<LeftTreeItem>();
            this.WebStringsItems = new MTObservableCollection<CustomTextNode>();
            MapWebTextMap = SharedWebStrings.GetDefaultWebStrings();
            // A missing or blank key keeps the built-in extension list.
            var ss = ConfigurationManager.AppSettings.Get("WebAppSupportedImagesExtentions");
            if (!string.IsNullOrWhiteSpace(ss))
                WebAppSupportedImagesExtentions = ss;
            InitGeneralVariablesNames();
        }
        /// <summary>
        /// False while FillWebStrings rebuilds the custom messages, so UpdateCustomMessageNode
        /// ignores any call made during that rebuild.
        /// </summary>
        bool wasInit = false;
        public void FillSettings()
        {
            _settings = CommunicationManager.GetWebSettings();
            // The clone is independent of _settings, so later edits change only the working copy
            // and SettingsEqual can detect them.
            _initialSettings = ObjectCopier.Clone(_settings);
            FillWebStrings();
            InitalizeWebThemeSettings();
        }

        /// <summary>
        /// Clears pending upload paths, makes sure the built-in background list exists, adds a
        /// custom entry when the stored background is an uploaded file, and loads the stored logo
        /// from the server into LogoImage. Each half catches and logs its own exceptions, so a
        /// failed background lookup doesn't stop the logo from loading.
        /// </summary>
        private void InitalizeWebThemeSettings()
        {
            backgroundFilePath = string.Empty;
            logoFilePath = string.Empty;
            // Only the first call fills the built-ins; later calls after Save or Cancel keep the
            // existing list, so entries aren't doubled.
            if (BackgroundImages.Count == 0)
            {
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background1.jpg", Name = "Daltator Island"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background2.png", Name = "Dark Grey"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background3.png", Name = "Dark Blue"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background4.jpg", Name = "Beach"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background5.jpg", Name = "Cloud"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background6.jpg", Name = "GenCode"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background7.png", Name = "Blank"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = DefaultWebBackground, Name = "Playa de la Daltator"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background10.jpg", Name = "Singing the blurs"});
                BackgroundImages.Add(new FileDisplayNameHolder() {File = "Background11.jpg", Name = "State Capital WI"});
            }

            try
            {
                // Every built-in file name starts with "Background", so any other non-blank name
                // is treated as an uploaded image. For example, "portal-bg.png" gets the custom
                // entry and "Background4.jpg" does not.
                if (!string.IsNullOrWhiteSpace(_settings.BackgroundImageName) &&
                    !_settings.BackgroundImageName.StartsWith("Background", StringComparison.OrdinalIgnoreCase))
                {
                    // The custom entry is always the last item when present, so checking the last
                    // name keeps a repeated initialisation from adding a second one.
                    if (BackgroundImages.Last().Name != CustomBackgroundItemName)
                    {
                        // The returned bytes are not kept here; if the call throws, the catch
                        // skips both adding the entry and setting BackgroundImageName.
                        CommunicationManager.GetThemeImage(_settings.BackgroundImageName);
                        BackgroundImages.Add(new FileDisplayNameHolder(){File = _settings.BackgroundImageName, Name = CustomBackgroundItemName});
                    }
                }
                // Goes through the setter, so the picker gets a change notice and Update runs.
                BackgroundImageName = _settings.BackgroundImageName;
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "[InitalizeWebThemeSettings failed]");
            }

           
           
            // With no stored logo, the method returns and LogoImage keeps whatever it held.
            if (string.IsNullOrWhiteSpace(_settings.LogoImageName))
                return;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // The image is decoded from bytes fetched from the server, not from a local file.
                bi.StreamSource = new MemoryStream(CommunicationManager.GetThemeImage(_settings.LogoImageName));
                // Creating Image
                // Properties must be set between BeginInit and EndInit calls.
                bi.EndInit();
                // Freezing makes the bitmap read-only, which WPF requires before a bitmap can be
                // used by a thread other than the one that created it.
                bi.Freeze();
                Dispatcher.CurrentDispatcher.Invoke(() => LogoImage = bi);
                LogoFileName = _settings.LogoImageName;
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "[InitalizeWebThemeSettings failed]");
            }
        }

        /// <summary>
        /// Rebuilds both UI lists from _settings. It creates one text node per default string,
        /// carrying the stored custom text when an entry with the same id exists and an empty
        /// string otherwise. If _settings.WebStrings is null, no text nodes are created at all. The
        /// custom messages are then re-added one by one through AddCustomMessageItem.
        /// </summary>
        public void FillWebStrings()
        {
            WebStringsItems.Clear();
            CustomTextsItems.Clear();
            if (_settings != null && _settings.WebStrings != null)
            {
                foreach (var item in MapWebTextMap)
                {
                    string customText = string.Empty;
                    if (_settings.WebStrings != null)
                    {
                        // Matched by id, so a stored entry whose id has no default in
                        // MapWebTextMap never produces a node.
                        var storedString = _settings.WebStrings.Find(x => x.Id == item.Key);
                        if (storedString != null)
                            customText = storedString.Custom;
                    }
                    // RootVM points back here, so each node can reach this item.
                    WebStringsItems.Add(new CustomTextNode() {RootVM = this, Id = item.Key, Default = item.Value, CustomText = customText});
                }
            }
            wasInit = false;
            if (_settings != null && _settings.CustomMessages != null && _settings.CustomMessages.Count > 0)
            {
                foreach (var cm in _settings.CustomMessages)
                {
                    AddCustomMessageItem(cm);
                }
            }
            // Turned back on only after every message node exists, so edits made from then on
            // reach _settings.
            wasInit = true;
        }

        public string Title
        {
            get { return PolicyManagerUI.Properties.Resources.ItemName_WebSettings_General; }
        }

        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360033768891";
        }
        /// <summary>
        /// Builds the substitution variables list. Each display name is a resource string with one
        /// trailing colon dropped, so "Server address:" becomes "Server address", paired with its
        /// token text.
        /// </summary>
        private void InitGeneralVariablesNames()
        {
            _settingsVariables = new MTObservableCollection<SettingVariable>();
            var vars = new Dictionary<string, string>{
            {PolicyManagerUI.Properties.Resources.DefaultIISAddress, "$IIS_AddressDefault"}};

            foreach (var vr in vars)
            {
                var vName = vr.Key;
                if (vName.EndsWith(":"))
                    vName = vName.Remove(vName.Length - 1);
                _settingsVariables.Add(new SettingVariable() {Name = vName, Variable = vr.Value});
            }
        }

        public override string GetIconName()
        {
            return "Settings";
        }

        /// <summary>
        /// Raises change notices for both commands and the address-related properties. The command
        /// getters build a new RCommand on each read, so the refreshed bindings receive commands
        /// whose can-execute checks run against the current settings.
        /// </summary>
        private void Update()
        {
         
            this.Notify("SaveCommand");
            this.Notify("CancelCommand");
            this.Notify("IIS_AddressDefault");
            this.Notify("OpenUrl");
            this.Notify("IISLink");
            this.Notify("IIS_UnsupportedUrl");
        }

        /// <summary>
        /// Narrower refresh used after Cancel; only the address property is re-announced.
        /// </summary>
        private void UpdateField()
        {
            this.Notify("IIS_AddressDefault");
        }

        public MTObservableCollection<SettingVariable> SettingsVariables
        {
            get
            {
                return _settingsVariables;
            }
        }

        


        /// <summary>
        /// Collapsed whatever the settings hold.
        /// </summary>
        public System.Windows.Visibility LinksSectionVisibility
        {
            get
            {
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible only when a parent exists and it is in design mode.
        /// </summary>
        public System.Windows.Visibility IsTokensVisiblilty
        {
            get
            {
                if (ParentVM == null || !ParentVM.DesignMode)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public ObservableCollection<FileDisplayNameHolder> BackgroundImages
        {
            get { return _backgroundImages; }
        }

        /// <summary>
        /// Builds a new list on every read, pairing each display label with its AuthMethod value.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, AuthMethod>> Auths
        {
            get
            {
                var o = new ObservableCollection<KeyValuePair<string, AuthMethod>>();
                o.Add(new KeyValuePair<string, AuthMethod>(
                    "Sign-in form for Active Directory accounts", AuthMethod.AdForms));
                o.Add(new KeyValuePair<string, AuthMethod>(
                    "Automatic sign-in (SSO) for Azure Active Directory / Office 365 accounts", AuthMethod.O365));
                o.Add(new KeyValuePair<string, AuthMethod>(
                    "Automatic sign-in (SSO) + Sign-in form for Active Directory accounts", AuthMethod.WindowsIntegrated));
                o.Add(new KeyValuePair<string, AuthMethod>(
                    "Automatic sign-in (SSO) for Okta accounts", AuthMethod.Okta));
                return o;
            }
        }

        /// <summary>
        /// Two-entry No/Yes choice list, rebuilt on every read.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, bool>> Ext
        {
            get
            {
                var o = new ObservableCollection<KeyValuePair<string, bool>>();
                o.Add(new KeyValuePair<string, bool>("No", false));
                o.Add(new KeyValuePair<string, bool>("Yes", true));
                return o;
            }
        }

        /// <summary>
        /// With an ItemName of "General", this returns "Home &gt; Configuration &gt; Web Portal
        /// &gt; General".
        /// </summary>
        public override string GetLocationPath()
        {
            var sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append("Configuration > Web Portal > ");
            sb.Append(this.ItemName);
            return sb.ToString();
        }


        /// <summary>
        /// A blank stored name is replaced with DefaultWebBackground inside _settings itself, not
        /// only in the returned value. Reading the property therefore writes into the working copy,
        /// which SettingsEqual then compares with the baseline.
        /// </summary>
        public string BackgroundImageName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_settings.BackgroundImageName))
                {
                    _settings.BackgroundImageName = DefaultWebBackground;
                }
                return _settings.BackgroundImageName;
            }
            // Setters in this class share one pattern: write the working copy, raise their own
            // notice, then call Update so the availability of Save and Cancel follows the edit.
            set
            {
                _settings.BackgroundImageName = value;
                Notify("BackgroundImageName");
                Update();
            }
        }


        public string LogoFileName
        {
            get
            {
                return _settings.LogoImageName;
            }
            set
            {
                _settings.LogoImageName = value;
                Notify("LogoFileName");
                Update();
            }
        }


        /// <summary>
        /// Preview bitmap only; it is not part of the settings, so changing it alone doesn't make
        /// SettingsEqual report a difference.
        /// </summary>
        public BitmapImage LogoImage
        {
            get
            {
                return logoImage;
            }
            set
            {
                logoImage = value;
                Notify("LogoImage");
                Update();
            }
        }


        public AuthMethod AuthMethod
        {
            get
            {
                return _settings.AuthMethod;
            }
            set
            {
                _settings.AuthMethod = value;
                Notify("AuthMethod");
                Update();
            }
        }

        public bool UseAppProxy
        {
            get
            {
                return _settings.UseAppProxy;
            }
            set
            {
                _settings.UseAppProxy = value;
                Notify("AuthMethod");
                Update();
            }
        }

        public bool SupportPasswordChangeNextLogon
        {
            get
            {
                return _settings.SupportPasswordChangeNextLogon;
            }
            set
            {
                _settings.SupportPasswordChangeNextLogon = value;
                Notify(() => this.SupportPasswordChangeNextLogon);
                Update();
            }
        }

        public bool AllowOffice365External
        {
            get
            {
                return _settings.AllowOffice365External;
            }
            set
            {
                _settings.AllowOffice365External = value;
                Notify("AllowOffice365External");
                Update();
            }
        }

        /// <summary>
        /// Static No/Yes option list, rebuilt on every read.
        /// </summary>
        public static List<KeyValuePair<string, bool>> SupportChangePwdOptions
        {
            get
            {
                var res = new List<KeyValuePair<string, bool>>();
                res.Add(new KeyValuePair<string, bool>("No", false));
                res.Add(new KeyValuePair<string, bool>("Yes", true));
                return res;
            }
        }


        public bool ShowTicket
        {
            get
            {
                return _settings.ShowTicket;
            }
            set
            {
                _settings.ShowTicket = value;
                Notify("ShowTicket");
                Update();
            }
        }

        public bool ShowComment
        {
            get
            {
                return _settings.ShowComment;
            }
            set
            {
                _settings.ShowComment = value;
                Notify("ShowComment");
                Update();
            }
        }

        public string DefaultLogonDomain
        {
            get
            {
                return _settings.DefaultLogonDomain;
            }
            set
            {
                _settings.DefaultLogonDomain = value;
                Notify("DefaultLogonDomain");
                Update();
            }
        }

        public bool EnableTimeSaving
        {
            get
            {
                return _settings.EnableTimeSaving;
            }
            set
            {
                _settings.EnableTimeSaving = value;
                Notify("EnableTimeSaving");
                Update();
            }
        }
        public bool EnableEnterpriseSearch
        {
            get
            {
                return _settings.EnableEnterpriseSearch;
            }
            set
            {
                _settings.EnableEnterpriseSearch = value;
                Notify("EnableEnterpriseSearch");
                Update();
            }
        }
        public bool EnableDblClick
        {
            get
            {
                return _settings.EnableDoubleClick;
            }
            set
            {
                _settings.EnableDoubleClick = value;
                Notify("EnableDblClick");
                Update();
            }
        }

        public bool HideSSLinksOnLogonPage
        {
            get
            {
                return _settings.HideSSLinksOnLogonPage;
            }
            set
            {
                _settings.HideSSLinksOnLogonPage = value;
                Notify("HideSSLinksOnLogonPage");
                Update();
            }
        }

        public bool HideKeepMeSignedInOnLogonPage
        {
            get
            {
                return _settings.HideKeepMeSignedInOnLogonPage;
            }
            set
            {
                _settings.HideKeepMeSignedInOnLogonPage = value;
                Notify("HideKeepMeSignedInOnLogonPage");
                Update();
            }
        }

        public bool DisplayIE10_11Warn
        {
            get
            {
                return _settings.DisplayIE10_11Warn;
            }
            set
            {
                _settings.DisplayIE10_11Warn = value;
                Notify("DisplayIE10_11Warn");
                Update();
            }
        }

        /// <summary>
        /// UI nodes that mirror _settings.CustomMessages; the add, edit and delete methods keep the
        /// two in step by message Id.
        /// </summary>
        public MTObservableCollection<CustomMessageNode> CustomTextsItems
        {
            get
            {
                return _customTextsItems;
            }
        }
        /// <summary>
        /// Under XmlSerializer these nodes are written as elements named "Node".
        /// </summary>
        [System.Xml.Serialization.XmlElement("Node")]
        public MTObservableCollection<CustomTextNode> WebStringsItems { get; set; }
        /// <summary>
        /// Upserts by node Id. It creates the stored list on first use, then either overwrites
        /// Custom on the matching entry or appends a new entry.
        /// </summary>
        public void UpdateWebStrings(CustomTextNode node)
        {
            if (_settings.WebStrings == null)
                _settings.WebStrings = new List<PolicyWebString>();
            var v = _settings.WebStrings.Find(z => z.Id == node.Id);
            if (v != null)
                v.Custom = node.CustomText;
            else
            {
                _settings.WebStrings.Add(new PolicyWebString(){Id = node.Id, Custom = node.CustomText});
            }
            Notify("");
        }

        /// <summary>
        /// Copies edited texts from a node into the stored message with the same Id. A null text
        /// leaves the stored value as it is, and a node whose Id has no stored message changes
        /// nothing. The method does nothing while wasInit is false.
        /// </summary>
        public void UpdateCustomMessageNode(CustomMessageNode node)
        {
            if (!wasInit)
                return;
            if (_settings.CustomMessages == null)
                _settings.CustomMessages = new List<CustomMessage>();
            var v = _settings.CustomMessages.Find(z => z.Id == node.Id);
            if (v != null)
            {
                if (node.SuccessMessage != null)
                    v.SuccessMessage = node.SuccessMessage;
                if (node.ErrorMessage != null)
                    v.ErrorMessage = node.ErrorMessage;
            }
            Notify("");
        }

        /// <summary>
        /// Resolves each action id of the message against the cached rule list and builds one
        /// display line per action: the first label, a backslash and the rule name, or "[Deleted]-"
        /// plus the id when the rule is gone. For example, a rule "Unlock" labelled "Accounts"
        /// shows as "Accounts\Unlock", and without labels as "\Unlock". The lines are joined with
        /// newlines into one node, which is appended to CustomTextsItems.
        /// </summary>
        private void AddCustomMessageItem(CustomMessage cm)
        {
            var rules = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);

            List<string> actionNames = new List<string>();
            foreach (var webActionId in cm.WebActions)
            {
                var rule = rules.Find(r => r.RuleId == webActionId);
                if (rule == null)
                {
                    actionNames.Add("[Deleted]-" + webActionId.ToString());
                    continue;
                }
                actionNames.Add((rule.Labels != null && rule.Labels.Count > 0 ? rule.Labels[0] : string.Empty) + "\\" + rule.Name);
            }
            var c = new CustomMessageNode()
                    {
                        RootVM = this,
                        Id = cm.Id,
                        WebActions = string.Join("\n", actionNames),
                        SuccessMessage = cm.SuccessMessage,
                        ErrorMessage = cm.ErrorMessage
                    };
            CustomTextsItems.Add(c);
            Notify("CustomTextsItems");
        }


        /// <summary>
        /// Finds the web action rule set under the root node, collects the action ids already
        /// assigned to any message, and lets the user pick actions in SelectRuleDialog. If the user
        /// confirms with at least one pick, a message with a fresh Id and empty texts is stored in
        /// _settings and mirrored as a UI node. Exceptions are only logged.
        /// </summary>
        public ICommand AddCustomMessage
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            BusinessRules webActionsBr = null;
                            var root = RootNode.GetRootNode();

                            {
                                // Walks root, then the first SettingsContrainer, then the first
                                // WebBusinessRulesContrainer, then the first BusinessRules whose
                                // Filter is WebFilter.Action. A missing link anywhere leaves
                                // webActionsBr null, and the command then does nothing.
                                if (root != null && root.Children != null)
                                {
                                    var settingsContrainer =
                                        (from i in root.Children.OfType<SettingsContrainer>() select i).FirstOrDefault();
                                    if (settingsContrainer != null)
                                    {
                                        var webShown =
                                            (from i in settingsContrainer.Children.OfType<WebBusinessRulesContrainer>()
                                                select i).FirstOrDefault();
                                        if (webShown != null && webShown.Children != null)
                                        {
                                            webActionsBr =
                                                (from o in webShown.Children.OfType<BusinessRules>()
                                                    where o.Filter == WebFilter.Action
                                                    select o).FirstOrDefault();
                                        }
                                    }
                                }
                            }
                            if (webActionsBr == null)
                                return;
                            // A set, so an id used by several messages is passed to the dialog
                            // once; the dialog receives null instead of an empty list.
                            HashSet<Guid> alreadyUsed = new HashSet<Guid>();
                            if (_settings.CustomMessages != null)
                            {
                                foreach (var v in _settings.CustomMessages)
                                {
                                    if (v.WebActions != null && v.WebActions.Count > 0)
                                    {
                                        foreach (var vv in v.WebActions)
                                        {
                                            alreadyUsed.Add(vv);
                                        }
                                    }
                                }
                            }

                            var dlg = new SelectRuleDialog(webActionsBr, null, true, string.Empty, alreadyUsed.Count > 0 ? alreadyUsed.ToList() : null, null);
                            dlg.Owner = root.Hwnd;
                            // Cancelling, or confirming with nothing selected, adds no message.
                            if (dlg.ShowDialog() != true || ((VMWrapper2)dlg.DataContext).SelectedRulesMap.Count == 0)
                                return;
                            var selectedActions = new List<Guid>();
                            // Only the keys of the selection map, which are the rule ids, are
                            // stored.
                            foreach (var item in ((VMWrapper2)dlg.DataContext).SelectedRulesMap)
                            {
                                var ruleId = item.Key;
                                selectedActions.Add(ruleId);
                            }
                            if (_settings.CustomMessages == null)
                                _settings.CustomMessages = new List<CustomMessage>();
                            var m = new CustomMessage()
                                    {
                                        Id = Guid.NewGuid(),
                                        SuccessMessage = string.Empty,
                                        ErrorMessage = string.Empty,
                                        WebActions = selectedActions
                                    };
                            // Stored before the node is built, so the settings list and the UI
                            // list stay in step.
                            _settings.CustomMessages.Add(m);
                            AddCustomMessageItem(m);
                            Update();
                        }
                        catch (Exception e)
                        {
                            PM.GetLog().Trace(e, "AddCustomMessage>");
                        }
                    },
                    ()=>true);

            }
        }

        /// <summary>
        /// After a Yes confirmation, removes the UI node and every stored message that share the
        /// given node's Id. A null argument returns before the question is asked.
        /// </summary>
        public void DeleteCustomMessage(CustomMessageNode cs)
        {
            if (cs == null)
                return;
            if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd,
                PolicyManagerUI.Properties.Resources.MessageBoxCaption, PolicyManagerUI.Properties.Resources.ConfirmDelete) != System.Windows.MessageBoxResult.Yes)
                return;
            // Matched by Id rather than by reference, so a node instance other than the one held
            // in the list still removes the right entry.
            var n = CustomTextsItems.ToList().Find(x => x.Id == cs.Id);
            if (n != null)
                CustomTextsItems.Remove(n);
            _settings.CustomMessages.RemoveAll(t => t.Id == cs.Id);
            Notify("");
        }

        /// <summary>
        /// Reopens the rule dialog for an existing message with its current actions preselected,
        /// then replaces both the stored action list and the node's display text with the new
        /// picks. Ids held by the other messages are passed as already used, while this message's
        /// own ids are kept out of that set. A node whose Id isn't listed returns at once.
        /// </summary>
        public void EditCustomMessage(CustomMessageNode cs)
        {
            var n = CustomTextsItems.ToList().Find(x => x.Id == cs.Id);
            if (n == null)
                return;
            List<Guid> currentWebActions = new List<Guid>();
            try
            {
                BusinessRules webActionsBr = null;
                var root = RootNode.GetRootNode();

                {
                    if (root != null && root.Children != null)
                    {
                        var settingsContrainer =
                            (from i in root.Children.OfType<SettingsContrainer>() select i).FirstOrDefault();
                        if (settingsContrainer != null)
                        {
                            var webShown =
                                (from i in settingsContrainer.Children.OfType<WebBusinessRulesContrainer>()
                                    select i).FirstOrDefault();
                            if (webShown != null && webShown.Children != null)
                            {
                                webActionsBr =
                                    (from o in webShown.Children.OfType<BusinessRules>()
                                        where o.Filter == WebFilter.Action
                                        select o).FirstOrDefault();
                            }
                        }
                    }
                }
                if (webActionsBr == null)
                    return;
                HashSet<Guid> alreadyUsed = new HashSet<Guid>();
                if (_settings.CustomMessages != null)
                {
                    foreach (var v in _settings.CustomMessages)
                    {
                        // The message being edited supplies the preselection and is skipped, so
                        // its own actions don't count as taken.
                        if (v.Id == n.Id)
                        {
                            if (v != null && v.WebActions.Count > 0)
                                currentWebActions = v.WebActions;
                            continue;
                        }
                        if (v.WebActions != null && v.WebActions.Count > 0)
                        {
                            foreach (var vv in v.WebActions)
                            {
                                alreadyUsed.Add(vv);
                            }
                        }
                    }
                }

                var dlg = new SelectRuleDialog(webActionsBr, null, true, string.Empty, alreadyUsed.Count > 0 ? alreadyUsed.ToList() : null, currentWebActions.Count > 0 ? currentWebActions.ToList() : null);
                dlg.Owner = root.Hwnd;
                if (dlg.ShowDialog() != true || ((VMWrapper2)dlg.DataContext).SelectedRulesMap.Count == 0)
                    return;
                // Display lines are rebuilt in the same format AddCustomMessageItem uses.
                var rules = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);
                List<string> actionNames = new List<string>();
                List<Guid> selectedActions = new List<Guid>();
                foreach (var item in ((VMWrapper2)dlg.DataContext).SelectedRulesMap)
                {
                    var ruleId = item.Key;
                    selectedActions.Add(ruleId);
                    var rule = rules.Find(r => r.RuleId == ruleId);
                    if (rule == null)
                    {
                        actionNames.Add("[Deleted]-" + ruleId.ToString());
                        continue;
                    }
                    actionNames.Add((rule.Labels != null && rule.Labels.Count > 0 ? rule.Labels[0] : string.Empty) + "\\" + rule.Name);
                }
                n.WebActions = string.Join("\n", actionNames);
                // The stored list is replaced only if the message is still present in _settings.
                var m = _settings.CustomMessages.Find(z => z.Id == cs.Id);
                if (m != null)
                    m.WebActions = selectedActions;
                Update();
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "EditCustomMessage>");
            }
        }


        /// <summary>
        /// Has no notice of its own; Update announces IIS_UnsupportedUrl among the others.
        /// </summary>
        public string IIS_UnsupportedUrl
        {
            get
            {
                return _settings.UnsupportedUrl;
            }
            set
            {
                _settings.UnsupportedUrl = value;
                Update();
            }
        }

        /// <summary>
        /// The setter cuts the admin application segment tested below from the end of the address,
        /// with or without a trailing slash, and keeps the slash before it. The server base
        /// followed by that segment is stored as just the base ending in "/". A null value is
        /// stored as null.
        /// </summary>
        public string IIS_AddressDefault
        {
            get
            {
                return _settings.IisServerName;
            }
            set
            {
                if (value != null)
                {
                    if (value.EndsWith("/DaltatorWebAdmin"))
                        value = value.Substring(0, value.Length - "DaltatorWebAdmin".Length);
                    else if (value.EndsWith("/DaltatorWebAdmin/"))
                        value = value.Substring(0, value.Length - "DaltatorWebAdmin/".Length);
                }
                _settings.IisServerName = value;
                Update();
            }
        }

        public string IISLink
        {
            get
            {
                return string.Format("{0}{1}{2}", 
                    (!string.IsNullOrWhiteSpace(IIS_AddressDefault) ? IIS_AddressDefault : "https://localhost/"),
                    (IIS_AddressDefault != null ? (IIS_AddressDefault.EndsWith("/") ? "" : "/") : "/"),
                "DaltatorWebAdmin/QuickSearch"
                    );
            }
        }


        /// <summary>
        /// Can execute only while an address is set; Process.Start hands the link to the shell, and
        /// any failure appears in an error box.
        /// </summary>
        public ICommand OpenUrl
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            if (!String.IsNullOrWhiteSpace(IISLink))
                                Process.Start(IISLink);
                        }

                        catch (Exception exp)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                PolicyManagerUI.Properties.Resources.MessageBoxCaption, exp.Message);
                        }
                    },
                    () => (!String.IsNullOrWhiteSpace(IIS_AddressDefault)));
            }
        }

        /// <summary>
        /// Opens whatever the command parameter's ToString returns; a null or blank parameter does
        /// nothing.
        /// </summary>
        public ICommand OpenCustomUrl
        {
            get
            {
                return new RCommand(
                    obj =>
                    {
                        try
                        {
                            string s = obj != null ? obj.ToString() : null;
                            if (!String.IsNullOrWhiteSpace(s))
                                Process.Start(s);
                        }

                        catch (Exception exp)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                PolicyManagerUI.Properties.Resources.MessageBoxCaption, exp.Message);
                        }
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Starts the configuration executable located next to this assembly, or shows a warning
        /// when that file doesn't exist.
        /// </summary>
        public ICommand RunConfigTool
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            string f = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
                            if (f.StartsWith("file:///"))
                                f = f.Remove(0, 8);
                            if (f.StartsWith("file:\\"))
                                f = f.Remove(0, 6);
                            f += @"\Cyverex.WebAdminConfig.exe";
                            if (!File.Exists(f))
                            {
                                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Warning,
                                    PolicyManagerUI.Properties.Resources.MessageBoxCaption,
                                    PolicyManagerUI.Properties.Resources.Administration_Service_component_not_configured);
                                return;
                            }
                            if (!String.IsNullOrWhiteSpace(f))
                                Process.Start(f);
                        }

                        catch (Exception exp)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                PolicyManagerUI.Properties.Resources.MessageBoxCaption, exp.Message);
                        }
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Save shares Cancel's condition: enabled while the working copy differs from the
        /// baseline.
        /// </summary>
        public bool CanShowSaveCommand()
        {
            return CanShowCancelCommand();
        }

        /// <summary>
        /// Runs in this order: confirm time saving, normalise the address, upload the picked
        /// images, save the settings, then reload them as the new baseline. An upload failure is
        /// shown but doesn't stop the settings from being saved.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // The server's current value decides whether time saving is being newly
                        // turned on.
                        var currentWebSettings = CommunicationManager.GetWebSettings();
                        // The dialog appears only when time saving goes from off on the server to
                        // on here. Declining switches it off again, and the save still continues.
                        if (_settings.EnableTimeSaving && !currentWebSettings.EnableTimeSaving)
                        {
                            var dlg = new TimeSavingConfirmation() {Owner = ParentVM.Hwnd};
                            if (dlg.ShowDialog() != true)
                                EnableTimeSaving = false;
                        }
                        // The address is stored with a trailing slash so that IISLink and other
                        // users can append a path directly. This goes through the setter, so the
                        // /DaltatorWebAdmin trimming also runs.
                        if (!string.IsNullOrWhiteSpace(IIS_AddressDefault) && !IIS_AddressDefault.EndsWith("/"))
                            IIS_AddressDefault += "/";
                        // The picked background is uploaded only if it is still the selected name.
                        // Choosing a built-in afterwards leaves backgroundFilePath set, but the
                        // name check then skips the upload.
                        if (!string.IsNullOrEmpty(backgroundFilePath) &&
                            _settings.BackgroundImageName == Path.GetFileName(backgroundFilePath))
                        {
                            try
                            {
                                byte[] b = File.ReadAllBytes(backgroundFilePath);
                                CommunicationManager.AddThemeImage(_settings.BackgroundImageName, b);
                            }
                            catch (Exception e)
                            {
                                PM.GetLog().Error(e,"[SaveCommand failed]");
                                FlatMessageBoxViewModel.Show(ParentVM.Hwnd,
                                    MessageBoxType.Error,
                                    PolicyManagerUI.Properties.Resources.MessageBoxCaption, e.Message);
                            }
                        }
                        // The logo is uploaded under LogoImageName whenever a local file was
                        // picked and not cleared.
                        if (!string.IsNullOrEmpty(logoFilePath))
                        {
                            try
                            {
                                byte[] b = File.ReadAllBytes(logoFilePath);
                                CommunicationManager.AddThemeImage(_settings.LogoImageName, b);
                            }
                            catch (Exception e)
                            {
                                PM.GetLog().Error(e,"[SaveCommand failed]");
                                FlatMessageBoxViewModel.Show(ParentVM.Hwnd,
                                    MessageBoxType.Error,
                                    PolicyManagerUI.Properties.Resources.MessageBoxCaption, e.Message);
                            }
                        }
                        // On success, FillSettings re-fetches the settings, so the baseline
                        // matches the saved state and both commands turn off. A false result
                        // leaves the edits and pending paths in place.
                        if (CommunicationManager.SaveWebSettings(_settings))
                        {
                            logoFilePath = string.Empty;
                            backgroundFilePath = string.Empty;
                            FillSettings();
                            if (!IsSilentMode)
                                FlatMessageBoxViewModel.Show(ParentVM.Hwnd,
                                            MessageBoxType.Information,
                                            PolicyManagerUI.Properties.Resources.MessageBoxCaption,
                                            PolicyManagerUI.Properties.Resources.OperationCompleteSuccessfully);
                        }
                    },
                    () => CanShowSaveCommand());
            }
        }

        /// <summary>
        /// Lets the user pick a local logo file. The preview is loaded from the file, only the file
        /// name goes into the settings, and the full path is kept so Save can upload the bytes.
        /// </summary>
        public ICommand SelectLogoCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            var ofd = new Microsoft.Win32.OpenFileDialog();
                            // For example, ".png; .gif" becomes "*.png;*.gif", giving the filter
                            // "Image files (*.png;*.gif)|*.png;*.gif".
                            var filter = string.Join(";", WebAppSupportedImagesExtentions.Split(new []{',', ';'}, StringSplitOptions.RemoveEmptyEntries).Select(ext => "*" + ext.Trim()));
                            ofd.Filter = @"Image files (" + filter + @")|" + filter;
                            if (ofd.ShowDialog() == true)
                            {
                                LogoImage = GetBitmapImage(new Uri(ofd.FileName, UriKind.Absolute));
                                _settings.LogoImageName = Path.GetFileName(ofd.FileName);
                                LogoFileName = _settings.LogoImageName;
                                logoFilePath = ofd.FileName;
                            }
                        }

                        catch (Exception exp)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                PolicyManagerUI.Properties.Resources.MessageBoxCaption, exp.Message);
                        }
                    });
            }
        }
        /// <summary>
        /// Empties the preview, the stored logo name and the pending path; Save then sends the
        /// blank name and uploads nothing.
        /// </summary>
        public ICommand ClearLogoCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            LogoImage = null;
                            _settings.LogoImageName = string.Empty;
                            LogoFileName = string.Empty;

                            logoFilePath = string.Empty;
                        }

                        catch (Exception exp)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                PolicyManagerUI.Properties.Resources.MessageBoxCaption, exp.Message);
                        }
                    });
            }
        }
        /// <summary>
        /// Picks a local image as the custom background. It reuses the single custom entry by
        /// pointing it at the new file name, or appends one, then selects it and records the path
        /// for upload at Save.
        /// </summary>
        public ICommand SelectBackgounrdThemeCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            var ofd = new Microsoft.Win32.OpenFileDialog();
                            var filter = string.Join(";", WebAppSupportedImagesExtentions.Split(new []{',', ';'}, StringSplitOptions.RemoveEmptyEntries).Select(ext => "*" + ext.Trim()));
                            ofd.Filter = @"Image files (" + filter + @")|" + filter;
                            if (ofd.ShowDialog() == true)
                            {
                                GetBitmapImage(new Uri(ofd.FileName, UriKind.Absolute));
                                _settings.BackgroundImageName = Path.GetFileName(ofd.FileName);
                                // Matched by name prefix, so there is only one custom entry
                                // however many files are picked.
                                var current =
                                    BackgroundImages.FirstOrDefault(
                                        b => b.Name.StartsWith(CustomBackgroundItemName, StringComparison.OrdinalIgnoreCase));
                                if (current == null)
                                {
                                    BackgroundImages.Add(new FileDisplayNameHolder()
                                    {
                                        File = _settings.BackgroundImageName, Name = CustomBackgroundItemName
                                    });
                                }
                                else
                                {
                                    current.File = _settings.BackgroundImageName;
                                }
                                BackgroundImageName = _settings.BackgroundImageName;
                                backgroundFilePath = ofd.FileName;
                            }
                        }

                        catch (Exception exp)
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error,
                                PolicyManagerUI.Properties.Resources.MessageBoxCaption, exp.Message);
                        }
                    });
            }
        }
        /// <summary>
        /// Builds a bitmap from a URI between BeginInit and EndInit; unlike the logo loaded from
        /// the server, it is not frozen.
        /// </summary>
        private static BitmapImage GetBitmapImage(Uri logoPath)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = logoPath;
            img.EndInit();
            return img;
        }

        /// <summary>
        /// Returns true when the two lists differ, judged by their serialized text. A null list
        /// counts as the empty string, so two null lists are equal.
        /// </summary>
        public bool CompareWebStrings(List<PolicyWebString> src1, List<PolicyWebString> src2)
        {
            string s1 = string.Empty;
            string s2 = string.Empty;
            if (src1 != null)
            {
                s1 = ObjectCopier.Serialize(src1);
            }
            if (src2 != null)
            {
                s2 = ObjectCopier.Serialize(src2);
            }
            return s1 != s2;
        }

        /// <summary>
        /// Same rule as CompareWebStrings: true means the custom message lists differ.
        /// </summary>
        public bool CompareCustomMessages(List<CustomMessage> src1, List<CustomMessage> src2)
        {
            string s1 = string.Empty;
            string s2 = string.Empty;
            if (src1 != null)
            {
                s1 = ObjectCopier.Serialize(src1);
            }
            if (src2 != null)
            {
                s2 = ObjectCopier.Serialize(src2);
            }
            return s1 != s2;
        }

        /// <summary>
        /// Compares the fields listed below plus the two list checks; any single difference makes
        /// the result false. Fields not listed, and the LogoImage preview, don't affect the result.
        /// StoreChangeHistoryJsonAudit is compared even though no property here edits it.
        /// </summary>
        private bool SettingsEqual(PolicyWebUiSettings settings1, PolicyWebUiSettings settings2)
        {
            if (settings1.IisServerName != settings2.IisServerName ||
                settings1.BackgroundImageName != settings2.BackgroundImageName ||
                settings1.LogoImageName != settings2.LogoImageName ||
                settings1.EnableTimeSaving != settings2.EnableTimeSaving ||
                settings1.EnableEnterpriseSearch != settings2.EnableEnterpriseSearch ||
                settings1.EnableDoubleClick != settings2.EnableDoubleClick ||
                settings1.UnsupportedUrl != settings2.UnsupportedUrl ||
                settings1.AuthMethod != settings2.AuthMethod ||
                settings1.AllowOffice365External != settings2.AllowOffice365External ||
                settings1.SupportPasswordChangeNextLogon != settings2.SupportPasswordChangeNextLogon ||
                settings1.HideSSLinksOnLogonPage != settings2.HideSSLinksOnLogonPage ||
                settings1.HideKeepMeSignedInOnLogonPage != settings2.HideKeepMeSignedInOnLogonPage ||
                settings1.DefaultLogonDomain != settings2.DefaultLogonDomain ||
                settings1.ShowTicket != settings2.ShowTicket ||
                settings1.ShowComment != settings2.ShowComment ||
                settings1.StoreChangeHistoryJsonAudit != settings2.StoreChangeHistoryJsonAudit ||
                settings1.UseAppProxy != settings2.UseAppProxy ||
                settings1.DisplayIE10_11Warn != settings2.DisplayIE10_11Warn ||
                CompareWebStrings(settings1.WebStrings, settings2.WebStrings) ||
                CompareCustomMessages(settings1.CustomMessages, settings2.CustomMessages)
                )
                return false;
            return true;
        }
        /// <summary>
        /// True while the working copy differs from the baseline; this also decides Save.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            return !SettingsEqual(_initialSettings, _settings);
        }

        /// <summary>
        /// Re-fetches the settings from the server. The fetched object becomes the baseline and a
        /// clone becomes the working copy, then the theme and both lists are rebuilt. A null result
        /// from the server leaves the current edits untouched.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var settings = CommunicationManager.GetWebSettings();
                        if (settings != null)
                        {
                            _initialSettings = settings;
                            _settings = ObjectCopier.Clone(settings);
                            // Runs before FillWebStrings, the reverse of FillSettings; the theme
                            // part only reads the image names, so the lists don't depend on it.
                            InitalizeWebThemeSettings();
                            FillWebStrings();
                            UpdateField();
                        }
                    },
                    () => CanShowCancelCommand());
            }
        }


    }
}
