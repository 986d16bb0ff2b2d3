/*
 * A WPF view model for a first-run configuration wizard. It keeps an ordered list of pages in
 * WizardItems, uses _wizardStep as the index of the current page, and exposes that page through
 * SelectedItem. The constructor builds the start page, the extension selection page and a closing
 * page. When Next leaves the selection page, FillSelectExt inserts a settings page for each ticked
 * extension, plus the email settings page, before the closing page. Next saves or tests the
 * current page before moving on, running extension checks on a background task and resuming on the
 * UI thread. Back, Skip and window closing adjust or leave that sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.Activation;
using Cyverex.PolicyManagerUI.Dialogs.O365Credentials;
using Cyverex.PolicyManagerUI.Extensions;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.TreeItems;

namespace Cyverex.PolicyManagerUI.View
{
  public partial class ConfigurationWizardViewModel : VMBase
  {
    #region Fields

    private ConfigWindowViewModel _parentVM;
    /// <summary>
    /// Ordered wizard pages. The constructor puts the start page at index 0 and the closing page
    /// last. FillSelectExt inserts pages just before the last entry, so the closing page keeps its
    /// place.
    /// </summary>
    private MTObservableCollection<LeftTreeItem> WizardItems;
    private Object _selItem;

    /// <summary>
    /// Index into WizardItems of the page being shown. NextButtonName, HelpVisibility, MarginHelp
    /// and the commands all compare it against LastWizardPage() or fixed step numbers.
    /// </summary>
    int _wizardStep = 0;
    int _previousWizardStep = 0;

    SelectExtensionsInitialConfig _selectExtensionsInitialConfig;

    RootNode _rootNode;
    
    /// <summary>
    /// Set by FillSelectExt when the AD extension page is added. Together with DontShowLicensePage,
    /// it decides whether Next and Back jump over the rule page with id d9baf9b9-....
    /// </summary>
    bool _addedAdExt;

    private WizardConfigPageEmptyItem _firstPage;
    /// <summary>
    /// The EmailSettings node found under the first settings container. FillSelectExt inserts it as
    /// a page, and Next prefills it with the notification address and Office 365 SMTP defaults.
    /// </summary>
    private LeftTreeItem _smtpConfig;
    /// <summary>
    /// Assigned only when the roles container holds exactly one GlobalAdmin role; otherwise it
    /// stays null and the role save in Next is skipped.
    /// </summary>
    private LeftTreeItem _globalAdminPage;

    const string Office365Ext = "Office365Ext";
    const string PMExtADExt = "PM.Ext.AD";
    const string Office365SmtpServer = "smtp.office365.com";

    /// <summary>
    /// Reset to false each time Next leaves step 1. It is set from the "FormLicenseAssignOptions"
    /// parameter of the rule page with id 92e54ccc-....
    /// </summary>
    bool DontShowLicensePage = false;

    private System.Windows.Window Hwnd { get; set; }

    /// <summary>
    /// Page bound to the view. The setter raises change notification for all properties, so the
    /// button caption, help and skip visibility are recomputed on every page change.
    /// </summary>
    public Object SelectedItem
    {
      get { return _selItem; }
      set
      {
        _selItem = value;
        Notify("");
      }
    }

    /// <summary>
    /// Parameter names handed to each extension page as FilteredParameters before FillSettings runs
    /// in FillSelectExt.
    /// </summary>
    private List<string> filteredParameters = new List<string>()
{
            "AD_User_DisplayNameValidation","AD_User_DisplayNameGenerationRule","AD_User_CNGenerationRule","AD_User_UPNPrefixGenerationRule","AD_User_SamAccountNameGenerationRule","AD_User_MailGenerationRule","AD_User_ConflictResolution","AD_User_DisplayNameGenerationRuleAlt","AD_User_CNGenerationRuleAlt",
            "AD_User_UPNPrefixGenerationRuleAlt","AD_User_SamAccountNameGenerationRuleAlt","AD_User_MailGenerationRuleAlt","AD_User_FormCounterFormat","AD_User_RunMailboxPolicy","AD_User_RunSkypePolicy","AD_User_RunOneDrivePolicy","AD_User_ShowMailboxControl","AD_DefWebColumnsUsers","AD_DefWebColumnsGroups",
            "AD_DefWebColumnsComputers","AD_DefWebColumnsContacts","AD_DefWebColumnsOU","AD_DefWebColumnsMembers","AD_PasswordLength","AD_PasswordNonAlphanumeric","AD_PasswordPolicy","AD_CustomPasswordComplexityDescription","AD_RunOfficeSuspend","AD_SuspendUserSettings",
            "AD_UndoSuspendUserSettings","AD_SuspendGroupSettings","AD_UndoSuspendGroupSettings","AD_WebAdminScopeDN","AD_WebAdminComputersScopeDN","AD_WebAdminGroupsScopeDN","AD_UseDNCache","AD_FormFilter","AD_RestrictDomains","AD_DNLookupChunkSize",
            "AD_DisableContainsSearch","AD_DefaultWcfSendTimeout","AD_AlternativeUPNMatch","AD_DGTargetExclusions","Office365_MaxResults","Office365_UseLyncOnline","Office365_UseSharepointOnline","Office365_User_DisplayNameGenerationRule","Office365_User_UPNPrefixGenerationRule","Office365_User_ConflictResolution",

            "Office365_User_UPNPrefixGenerationRuleAlt","Office365_User_FormCounterFormat","Office365_MailboxLanguage","Office365_TimeZone","Office365_LicensePrice","Office365_LicenseDef","Office365_PrecedenceList","Office365_LicenseServicesAddIns","Office365_OutlookConnectionUri","Office365_MSGraphAPIReportURL",
            "Office365_DGTargetExclusions","Office365_GetFormatDataWorkaround","Office365_ConfigureAzure","Office365_PasswordPolicy","ExchangeOnPrem_MaxResults","Office365_SPOConnectUrl","Office365_SPOMySiteHostUrl", "Office365_MSGraphAdvancedQueries", "Office365_UseLegacyEXOCommands"
};


    #endregion

    public ConfigurationWizardViewModel(ConfigWindowViewModel parentVM, Window hwnd, RootNode rn)
    {
      _rootNode = rn;
      _parentVM = parentVM;
      Hwnd = hwnd;



      WizardItems = new MTObservableCollection<LeftTreeItem>();

      // For a Microsoft 365 principal connection, every Office365Ext settings item is flagged
      // enabled. This happens before the selection page is built from the same tree.
      if (CommunicationMgrExtensions.IsMs365Principal(parentVM.CommunicationManager))
      {
        foreach (var sett in rn.Children.OfType<SettingsContrainer>())
        {
          foreach (var ext in sett.Children.OfType<ExtensionsConfigContrainer>())
          {
            foreach (var extSet in ext.Children.OfType<ExtSettingsItem>().Where(a => a.ExtensionID == Office365Ext))
            {
              if (!extSet.IsExtEnabled)
                extSet.IsExtEnabled = true;
            }
          }
        }
      }

      _selectExtensionsInitialConfig = new SelectExtensionsInitialConfig(rn);

      // The start page collects the notification email. For a Microsoft 365 principal it is
      // prefilled with the identity's UPN, or null when no identity is returned.
      _firstPage = new WizardConfigPageEmptyItem { IsFirstPage = true };
      if (CommunicationMgrExtensions.IsMs365Principal(parentVM.CommunicationManager))
      {

        _firstPage.NotifyEmail = (parentVM.CommunicationManager.GetMs365Identity()?.UserPrincipalName);
      }

      WizardItems.Add(_firstPage);
      WizardItems.Add(_selectExtensionsInitialConfig);

      // Only the first SettingsContrainer child is searched; the break stops after it whether or
      // not the email and role nodes were found.
      foreach (var sett in rn.Children)
      {
        if (sett is SettingsContrainer)
        {
          _smtpConfig = RootNode.FindNode(sett.Children, typeof(EmailSettings)) as EmailSettings;

          foreach (var item in sett.Children)
            if (item is RolesContainerItem)
            {
              // With zero or several GlobalAdmin roles, _globalAdminPage stays unset, so no role
              // page is saved.
              var roles = item.Children.Reverse().Where(e => e is RoleItem && ((RoleItem)e).RoleData.RoleType == RoleTypeEnum.GlobalAdmin).ToList();
              if (roles.Count == 1)
                _globalAdminPage = roles[0];
            }


          break;
        }
      }


      // After construction the list is [start, selection, closing], so LastWizardPage() is 2 until
      // FillSelectExt runs.
      WizardItems.Add(new WizardConfigPageEmptyItem { IsFirstPage = false });

      SelectedItem = WizardItems[0];
    }

    /// <summary>
    /// Rebuilds the pages between the selection page and the closing page from the current tick
    /// state, and syncs each extension's enabled status with the server. It runs every time Next
    /// leaves step 1, so going Back and forward again replaces the earlier pages instead of adding
    /// to them.
    /// </summary>
    private void FillSelectExt()
    {
      _addedAdExt = false;

      // Walking backwards from the end keeps RemoveAt from shifting indexes not yet visited, and
      // stopping at 1 leaves the start page alone. For example, [start, selection, ext A, email,
      // closing] loses indexes 3 and 2, giving [start, selection, closing].
      for (int i = WizardItems.Count - 1; i >= 1; i--)
      {
        if (WizardItems[i] is ExtSettingsItem || WizardItems[i] is RuleConfigurationSettingsItem || WizardItems[i] == _smtpConfig || WizardItems[i] == _globalAdminPage)
          WizardItems.RemoveAt(i);
      }

      Dictionary<string, List<IntialWizardConfiguration>> extParams = new Dictionary<string, List<IntialWizardConfiguration>>();
      List<PmExtension> pmExts = RootNode.GetModulesInformation(_rootNode.ParentVM.CommunicationManager);

      foreach (var pmExt in pmExts)
      {
        if (pmExt.IntialWizardConfigurations != null && pmExt.IntialWizardConfigurations.Count > 0)
          extParams.Add(pmExt.Id, pmExt.IntialWizardConfigurations);
      }

      // Each of these is non-null only when that extension is present and ticked; they drive the
      // web UI auth method below.
      var adExt = _selectExtensionsInitialConfig.ExtensionsListItems.ToList().Find(o => string.CompareOrdinal(o.Id, PMExtADExt) == 0 && o.IsChecked);
      var oExt = _selectExtensionsInitialConfig.ExtensionsListItems.ToList().Find(o => string.CompareOrdinal(o.Id, Office365Ext) == 0 && o.IsChecked);

      foreach (var item in _rootNode.Children)
      {
        if (item is SettingsContrainer settingsContrainer)
        {
          foreach (var exts in settingsContrainer.Children.Where(e => e is ExtensionsConfigContrainer))
            foreach (var extSet in exts.Children.Where(e => e is ExtSettingsItem))
            {
              ExtSettingsItem extSeti = (ExtSettingsItem)extSet;
              // Only extensions that support enable/disable take part; all others are left
              // untouched and never get a page.
              if (extSeti.IsSupportExtEnabledFunctionality)
              {

                var findExt = _selectExtensionsInitialConfig.ExtensionsListItems.ToList().Find(o => string.CompareOrdinal(o.Id, extSeti.ExtensionID) == 0 && o.IsChecked);
                // An unticked extension, or a ticked one with no parameters, only has its enabled
                // flag synced to the tick. The server call is skipped when the extension is both
                // unticked and already disabled. A ticked one with no parameters is enabled
                // without a page.
                if (findExt == null || extSeti.SettingsValues == null || extSeti.SettingsValues.Parameters == null || extSeti.SettingsValues.Parameters.Count == 0)
                {
                  if (extSeti.IsExtEnabled || findExt != null)
                  {
                    extSeti.IsExtEnabled = findExt != null;
                    _rootNode.ParentVM.CommunicationManager.SetExtStatus(extSeti.ExtensionID, extSeti.IsExtEnabled);
                  }
                }
                else
                {
                  // A ticked extension with parameters is enabled on the server, given its initial
                  // values (failures there are ignored), refilled with the filtered parameter
                  // list, forced enabled and added as a page.
                  _rootNode.ParentVM.CommunicationManager.SetExtStatus(extSeti.ExtensionID, true);
                  try
                  {
                    extSeti.SetInitialHardcodedValues();
                    extSeti.Notify("");
                  }
                  catch (Exception)
                  {

                  }
                  extSeti.FilteredParameters = filteredParameters;
                  extSeti.FillSettings();

                  extSeti.EnforseHideEnable = true;
                  extSeti.IsExtEnabled = true;

                  if (((ExtSettingsItem)extSet).ExtensionID == PMExtADExt)
                    _addedAdExt = true;


                  // Inserting at Count - 1 keeps the closing page last, and the extension pages
                  // appear in the tree's order.
                  WizardItems.Insert(WizardItems.Count - 1, extSet);

                  // An extension page that already has an InjectedParent keeps it; only unparented
                  // pages are tied to this wizard.
                  if (extSet.InjectedParent == null)
                    extSet.InjectedParent = this;

                }
              }
            }
          // As in the constructor, only the first settings container is processed.
          break;
        }
      }

      // The email page is added only when one was found, and it lands after all extension pages.
      // When Office 365 is ticked, the web UI auth method becomes AdForms if AD is also ticked,
      // otherwise O365. Failures are logged and do not stop the rebuild.
      if (_smtpConfig != null)
      {
        if (oExt != null)
        {
          try
          {
            PolicyWebUiSettings webUiSettings = this._rootNode.ParentVM.CommunicationManager.GetWebSettings();
            if (webUiSettings != null)
            {
              webUiSettings.AuthMethod = adExt != null ? AuthMethod.AdForms : AuthMethod.O365;
              this._rootNode.ParentVM.CommunicationManager.SaveWebSettings(webUiSettings);
            }
          }
          catch (Exception e)
          {
            PM.GetLog().Trace(e, "PolicyWebUiSettings>>");
          }
        }
        WizardItems.Insert(WizardItems.Count - 1, _smtpConfig);
      }

    }

    /// <summary>
    /// Index of the closing page, because every insertion keeps it at the end.
    /// </summary>
    private int LastWizardPage()
    {
      return WizardItems.Count - 1;
    }

    public string NextButtonName
    {
      get
      {
        // On the last page the Next button acts as Finish, matching the finish branch in
        // NextCommand.
        if (LastWizardPage() == _wizardStep)
        {
          return "Finish";
        }

        return "Next";
      }
    }

    public Visibility HelpVisibility
    {
      get
      {
        if (LastWizardPage() == _wizardStep)
          return Visibility.Collapsed;
        else
          return Visibility.Visible;
      }
    }
    /// <summary>
    /// Builds a help address whose anchor depends on the current page type and opens it with
    /// Process.Start. Extension anchors drop dots, so "PM.Ext.AD" gives "#ExtPMExtAD". Rule anchors
    /// drop the hyphens of the rule GUID. The closing page gets no anchor.
    /// </summary>
    public ICommand HelpUrl
    {
      get
      {
        return new RCommand(() =>
              {
                string url = "https://support.example/hc/en-us/articles/360016828451";

                LeftTreeItem o = WizardItems[_wizardStep];

                if (o is WizardConfigPageEmptyItem w && w.IsFirstPage)
                  url = url + "#StartPage";

                if (o is SelectExtensionsInitialConfig)
                  url = url + "#Extensions";

                if (o is ExtSettingsItem it)
                  url = url + "#Ext" + it.ExtensionID.Replace(".","");

                if (o is RoleItem )
                  url = url + "#GlobalAdmins";

                if (o is RuleConfigurationSettingsItem r)
                  url = url + "#Rule" + r.RuleId.ToString().Replace("-", "");

                  if (o is EmailSettings )
                  url = url + "#GeneralSettings";



                Process.Start(url);
              },
                           () =>
                           {
                             return true;
                           });
      }
    }

    /// <summary>
    /// Only extension pages can be busy. While a background check runs, this disables Cancel, Next,
    /// Skip and Back.
    /// </summary>
    private bool IsBusy()
    {
      if (SelectedItem is ExtSettingsItem extSetItem)
      {
        return ((ExtSettingsItem)SelectedItem).IsBusy;
      }
      return false;
    }

    /// <summary>
    /// Set just before the wizard closes itself on finish, so OnWindowClosing does not ask for
    /// confirmation.
    /// </summary>
    public bool SkipCloseWarning { get; set; }

    public bool SetFinishedFlag { get; set; }

    /// <summary>
    /// Unless the close was started by finishing, this asks the user to confirm. Yes marks the
    /// wizard finished and sets DialogResult false. No only sets DialogResult false. Any other
    /// answer cancels the close and leaves the wizard open.
    /// </summary>
    public void OnWindowClosing(object sender, CancelEventArgs e)
    {
      if (SkipCloseWarning)
        return;

      ConfirmConfigWizardClose cfg = new ConfirmConfigWizardClose();
      cfg.ShowDialog();

      if (cfg.Result == System.Windows.MessageBoxResult.Yes)
      {
        SetFinishedFlag = true;
        Hwnd.DialogResult = false;
      }
      else if (cfg.Result == System.Windows.MessageBoxResult.No)
      {
        Hwnd.DialogResult = false; //not to save
      }
      else
      {
        e.Cancel = true;
      }
    }

    public ICommand CancelCommand
    {
      get
      {
        return new RCommand(() =>
        {
          // Closing the window leads to the confirmation prompt unless SkipCloseWarning is set.
          Hwnd.Close();
        },
          () =>
          {
            return !IsBusy();

          });
      }
    }

    /// <summary>
    /// On the start page, Next stays disabled until an email is entered. Elsewhere it is disabled
    /// only while the current extension page is busy.
    /// </summary>
    bool NextCommandAvaliable()
    {
      if (_wizardStep == 0)
      {
        if (_firstPage != null && !_firstPage.EmailSpecified())
          return false;
      }
      return !IsBusy();
    }

    static readonly Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);
    static readonly Thickness shiftedHelpMargin = new Thickness(0, 13, 0, 0);

    /// <summary>
    /// From step 2 onward, which is every page after extension selection, the help link is shifted
    /// down by 13 units.
    /// </summary>
    public Thickness MarginHelp
    {
      get
      {
        if (_wizardStep >= 2)
          return shiftedHelpMargin;
        return defaultHelpMargin;
      }
    }

    bool SkipCommandAvaliable()
    {
      return NextCommandAvaliable();
    }

    /// <summary>
    /// Drops the current extension page. It first unticks the extension in the selection list, so a
    /// later FillSelectExt does not add the page back. It then disables the extension on the server
    /// in the background, logging failures. When that finishes, it removes the page on the UI
    /// thread.
    /// </summary>
    public ICommand SkipCommand
    {
      get
      {
        return new RCommand(() =>
        {
          // Skip does nothing unless the current page is an extension page, matching
          // SkipCommandVisibility.
          if (!(WizardItems[_wizardStep] is ExtSettingsItem wiz))
            return;

          foreach (var el in _selectExtensionsInitialConfig.ExtensionsListItems)
          {
            if (string.CompareOrdinal(el.Id, wiz.ExtensionID) == 0)
              el.IsChecked = false;
          }

          wiz.IsBusy = true;
          Task.Factory.StartNew(() =>
          {
            try
            {
              _rootNode.ParentVM.CommunicationManager.SetExtStatus(wiz.ExtensionID, false);
            }
            catch (Exception e)
            {

              PM.GetLog().Error(e, "UpdateRule>>");
            }
          }).ContinueWith(x =>
          {
            // The removal runs on the UI thread while the skipped page is still busy, so no
            // other command can change the step or the collection in between.
            wiz.IsBusy = false;
            // Removing the current index slides the following page into the same slot, so
            // _wizardStep stays put. Skipping AD in [start, selection, AD, O365, email, closing]
            // at step 2 leaves O365 at step 2.
            WizardItems.RemoveAt(_wizardStep);
            SelectedItem = WizardItems[_wizardStep];

            // The page that moved into the slot has its busy flag cleared too, so navigation is
            // not blocked on it.
            if (WizardItems[_wizardStep] is ExtSettingsItem)
              ((ExtSettingsItem)WizardItems[_wizardStep]).IsBusy = false;

            Notify("");
            Notify("MarginHelp");
          }, TaskScheduler.FromCurrentSynchronizationContext());

        },
          SkipCommandAvaliable);
      }
    }

    public Visibility SkipCommandVisibility
    {
      get
      {
        if (WizardItems[_wizardStep] is ExtSettingsItem)
          return Visibility.Visible;
        return Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Comma-separated extension ids. When it is set, Next on the start page ticks those extensions
    /// and jumps past the selection page. Ids are compared exactly, without trimming spaces.
    /// </summary>
    public string SkipAndGoNext { get; set; }

    public ICommand NextCommand
    {
      get
      {
        return new RCommand(() =>
          {
            // The start page email is rejected, and the wizard stays on that page, when it
            // contains "@" followed by any domain in ActivationFormViewModel.Disabled, ignoring
            // case.
            if (_wizardStep == 0 && _firstPage != null)
            {
              foreach (var disabled in ActivationFormViewModel.Disabled)
              {
                if (_firstPage.NotifyEmail.IndexOf("@" + disabled, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                  FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption,
                    Cyverex.PolicyManagerUI.Properties.Resources.Activaction_ProhibitedEmail);
                  return;
                }
              }

              // The trimmed start page email becomes both the SMTP notify address and the Exchange
              // Online default mailbox.
              if (_smtpConfig is EmailSettings emall)
              {
                emall.SmtpNotify = _firstPage.NotifyEmail.Trim();
                emall.ExoDefaultMailbox = _firstPage.NotifyEmail.Trim();
              }


              if (!string.IsNullOrWhiteSpace(SkipAndGoNext))
              {
                var ids = SkipAndGoNext.Split(new char[] { ',' });

                if (_selectExtensionsInitialConfig != null)
                {
                  foreach (var el in _selectExtensionsInitialConfig.ExtensionsListItems)
                  {
                    if (ids.Contains(el.Id))
                      el.IsChecked = true;
                  }
                }
                // Setting the step to 1 lets the step-1 block below rebuild the pages. The plain
                // advance at the end then moves to step 2, so the selection page is never shown.
                _previousWizardStep = 0;
                _wizardStep = 1;//go select extensions
              }
            }

            // Leaving the selection page resets the license flag and rebuilds all extension and
            // email pages from the current ticks.
            if (_wizardStep == 1)
            {
              DontShowLicensePage = false;
              FillSelectExt();
            }

            // Rule pages are saved before moving on. The rule 92e54ccc-... sets
            // DontShowLicensePage when its "FormLicenseAssignOptions" equals "2".
            if (WizardItems[_wizardStep] is RuleConfigurationSettingsItem)
            {
              RuleConfigurationSettingsItem rule = (RuleConfigurationSettingsItem)WizardItems[_wizardStep];
              if (rule.RuleId == Guid.Parse("92e54ccc-e5c9-4036-bb34-ca50635d6050"))
              {
                var setting = rule.SettingsValues.GetParams(true).Find(o => o.ParamName == "FormLicenseAssignOptions");
                if (setting != null)
                  DontShowLicensePage = setting.Value == "2";
              }

              rule.Save();
              // For rule d9baf9b9-..., three license parameters are copied into the server's rule
              // 25cf49d1-.... Each value is copied only when the parameter exists on both sides.
              // Update failures are logged and do not block navigation.
              if (rule.RuleId == Guid.Parse("d9baf9b9-ded3-4d72-a868-3ede1949d063")
              )
              {
                var items = rule.SettingsValues.GetParams(true);

                var SelectedLicenseOptions = items.Find(o => o.ParamName == "SelectedLicenseOptions");
                var SelectedLicenseMethod = items.Find(o => o.ParamName == "SelectedLicenseMethod");
                var FormPrecedenceList = items.Find(o => o.ParamName == "FormPrecedenceList");

                var licMethodExisting = this._rootNode.ParentVM.CommunicationManager.GetRule(Guid.Parse("25cf49d1-2f78-492c-a8c0-e79fedd2d63b"));
                if (licMethodExisting != null && ((PSQueryPolicyRule)licMethodExisting).ActionVarVals != null)
                {
                  var otherItems = ((PSQueryPolicyRule)licMethodExisting).ActionVarVals;

                  var SelectedLicenseOptionsO = otherItems.Find(o => o.Id == "SelectedLicenseOptions");
                  var SelectedLicenseMethodO = otherItems.Find(o => o.Id == "SelectedLicenseMethod");
                  var FormPrecedenceListO = otherItems.Find(o => o.Id == "FormPrecedenceList");

                  if (SelectedLicenseOptionsO != null && SelectedLicenseOptions != null)
                    SelectedLicenseOptionsO.Val = SelectedLicenseOptions.Value;

                  if (SelectedLicenseMethodO != null && SelectedLicenseMethod != null)
                    SelectedLicenseMethodO.Val = SelectedLicenseMethod.Value;

                  if (FormPrecedenceListO != null && FormPrecedenceList != null)
                    FormPrecedenceListO.Val = FormPrecedenceList.Value;

                  try
                  {
                    this._rootNode.ParentVM.CommunicationManager.UpdateRule(licMethodExisting);
                  }
                  catch (Exception e)
                  {
                    PM.GetLog().Error(e, "UpdateRule>>");
                  }
                }
              }
            }

            // On the role page, the single global admin role is saved. Errors are logged and the
            // wizard still advances.
            if (WizardItems[_wizardStep] is RoleItem && _globalAdminPage != null)
            {
              try
              {
                ((RoleItem)_globalAdminPage).Save(true);
              }
              catch (Exception e)
              {
                PM.GetLog().Error(e, "UpdateRole>>");
              }
            }

            // An extension page whose test command is enabled is saved and then checked in the
            // background, and this path returns early. If the test command is not enabled, the
            // page falls through to the plain finish or advance logic below.
            if (WizardItems[_wizardStep] is ExtSettingsItem)
            {
              ExtSettingsItem exSetItem = (ExtSettingsItem)WizardItems[_wizardStep];

              if (exSetItem.TestCommandEnabled())
              {
                try
                {
                  exSetItem.Save(true);
                  ExtResult rslt = null;

                  Task.Factory.StartNew(() =>
                  {
                    // The busy flag keeps every navigation command disabled until the continuation
                    // clears it.
                    exSetItem.IsBusy = true;


                    rslt = exSetItem.ParentVM.CommunicationManager.CheckSettings(exSetItem.ExtensionID, string.Empty);

                    // After a successful AD check, settings are shared with the enabled Exchange
                    // on-premises and Office 365 pages. If more than one page matches, the last
                    // one in WizardItems is used.
                    if (exSetItem.ExtensionID == PMExtADExt && rslt != null && rslt.Result)
                    {
                      ExtSettingsItem eoAdvItem = null;
                      ExtSettingsItem o365Item = null;

                      foreach (var item in WizardItems)
                      {
                        if (item is ExtSettingsItem &&
                        ((ExtSettingsItem)item).ExtensionID == "PM.Ext.ExchangeOnPrem" && ((ExtSettingsItem)item).IsExtEnabled
                        )
                          eoAdvItem = (ExtSettingsItem)item;

                        if (item is ExtSettingsItem &&
                       ((ExtSettingsItem)item).ExtensionID == Office365Ext && ((ExtSettingsItem)item).IsExtEnabled
                       )
                          o365Item = (ExtSettingsItem)item;
                      }
                      // AD credentials are copied into ExchangeOnPrem_Credentials only when that
                      // value is blank, and the Exchange page is then reloaded from the server.
                      if (eoAdvItem != null && eoAdvItem.SettingsValues != null && eoAdvItem.SettingsValues.Parameters != null)
                      {
                        var valueExchangeOnPrem = eoAdvItem.SettingsValues.Parameters.Find(s => s.Name == "ExchangeOnPrem_Credentials");
                        if (valueExchangeOnPrem != null && string.IsNullOrWhiteSpace(valueExchangeOnPrem.Value as string))
                        {
                          var valueAD = exSetItem.SettingsValues.Parameters.ToList().Find(s => s.Name == "AD_Credentials");
                          if (valueAD != null)
                          {
                            exSetItem.ParentVM.CommunicationManager.SaveExtSettings("PM.Ext.ExchangeOnPrem", new List<ExtSetVal>
                            {
                              new ExtSetVal
                              {
                                Id = "ExchangeOnPrem_Credentials", Val = valueAD.Value as string
                              }
                            });

                            eoAdvItem.FillSettings();
                          }
                        }

                      }

                      // AD naming rules are copied into their Office 365 counterparts. The three
                      // generation rules are skipped when blank or when they contain "Initials".
                      // Conflict resolution is copied whenever it is non-blank. Nothing is saved
                      // if no value qualifies.
                      if (o365Item != null && o365Item.SettingsValues != null && o365Item.SettingsValues.Parameters != null)
                      {
                        var newValues = new List<ExtSetVal>();

                        var old1 = exSetItem.SettingsValues.Parameters.ToList().Find(s => s.Name == "AD_User_DisplayNameGenerationRule");
                        var old2 = exSetItem.SettingsValues.Parameters.ToList().Find(s => s.Name == "AD_User_UPNPrefixGenerationRule");
                        var old3 = exSetItem.SettingsValues.Parameters.ToList().Find(s => s.Name == "AD_User_UPNPrefixGenerationRuleAlt");
                        var old4 = exSetItem.SettingsValues.Parameters.ToList().Find(s => s.Name == "AD_User_ConflictResolution");

                        if (old1 != null && !string.IsNullOrWhiteSpace(old1.Value as string) && ((string)old1.Value).IndexOf("Initials", StringComparison.Ordinal) == -1)
                        {
                          newValues.Add(new ExtSetVal()
                          {
                            Id = "Office365_User_DisplayNameGenerationRule",
                            Val = (string)old1.Value

                          });
                        }

                        if (old2 != null && !string.IsNullOrWhiteSpace(old2.Value as string) && ((string)old2.Value).IndexOf("Initials", StringComparison.Ordinal) == -1)
                        {
                          newValues.Add(new ExtSetVal()
                          {
                            Id = "Office365_User_UPNPrefixGenerationRule",
                            Val = (string)old2.Value

                          });
                        }

                        if (old3 != null && !string.IsNullOrWhiteSpace(old3.Value as string) && ((string)old3.Value).IndexOf("Initials", StringComparison.Ordinal) == -1)
                        {
                          newValues.Add(new ExtSetVal()
                          {
                            Id = "Office365_User_UPNPrefixGenerationRuleAlt",
                            Val = (string)old3.Value

                          });
                        }

                        if (old4 != null && !string.IsNullOrWhiteSpace(old4.Value as string))
                        {
                          newValues.Add(new ExtSetVal()
                          {
                            Id = "Office365_User_ConflictResolution",
                            Val = (string)old4.Value

                          });
                        }

                        if (newValues.Count > 0)
                        {
                          exSetItem.ParentVM.CommunicationManager.SaveExtSettings(Office365Ext, newValues);
                          o365Item.FillSettings();
                        }
                      }
                    }

                    // After a successful Office 365 check, the check details go to
                    // ActivationViewModel.Office365Additional. If no SMTP server is set yet, the
                    // email page is filled with SMTP over SSL to smtp.office365.com on port 587
                    // with no limit.
                    if (exSetItem.ExtensionID == Office365Ext && rslt != null && rslt.Result)
                    {
                      ActivationViewModel.Office365Additional = rslt.Details;

                      if (_smtpConfig is EmailSettings && string.IsNullOrWhiteSpace(((EmailSettings)_smtpConfig).SmtpServerName))
                      {
                        var value = exSetItem.SettingsValues.Parameters.ToList().Find(s => s.Name == "Office365_Credentials").Value as string;

                        EmailSettings em = ((EmailSettings)_smtpConfig);

                        em.EmailSettingsType = EmailSettingsTypeEnum.Smtp;
                        em.SmtpServerName = Office365SmtpServer;
                        em.SmtpEnableSSL = true;
                        em.SmtpPort = 587;
                        em.SmtpLimit = "Unlimited";

                        // The credential value is used only when it is a single XML Credentials
                        // element. Its U attribute supplies the sender, account and mailbox. Its P
                        // attribute is an id sent to GetRawO365Credentials, and that result,
                        // passed through DcDiffieHellman, becomes the SMTP password. Any read
                        // error is logged and the other SMTP defaults stay.
                        if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && value.EndsWith("/>"))
                        {
                          try
                          {
                            using (XmlReader reader = XmlReader.Create(new StringReader(value)))
                            {
                              reader.ReadToFollowing("Credentials");
                              reader.MoveToAttribute("U");
                              var username = reader.ReadContentAsString();

                              em.SmtpFrom = username;
                              em.SmtpAccountName = username;
                              em.ExoMailSettingsMailbox = username;

                              reader.MoveToAttribute("P");
                              var id = reader.ReadContentAsString();

                              var pass = DiffieHellman.DcDiffieHellman(exSetItem.ParentVM.CommunicationManager.GetRawO365Credentials(id));

                              em.SmtpPassword = pass;
                            }
                          }
                          catch (Exception e)
                          {
                            PM.GetLog().Error(e, "Faild to get PSCredential");
                          }
                        }
                      }
                    }
                  }).ContinueWith(x =>
                 {

                   // Runs on the UI thread. A faulted task shows the base exception message and
                   // stays on the page. A failed check shows either the MFA dialog or a generic
                   // error built from the details, and also stays.
                   exSetItem.IsBusy = false;
                   if (x.IsFaulted)
                   {
                     var err = x.Exception.GetBaseException();
                     FlatMessageBoxViewModel.Show(exSetItem.ParentVM.Hwnd, MessageBoxType.Information, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, string.Format(Resources.CheckSettings_Error, err.Message));
                     return;
                   }
                   if (rslt != null && !rslt.Result)
                   {
                     var textr = string.Format(Resources.CheckSettings_Error, rslt.Details);

                     if (O365CredentialHelper.IsMfaError(rslt.Details))
                     {
                       O365AccountConfigureWizardViewModel.ShowMfaError(exSetItem.ParentVM.Hwnd, exSetItem.ParentVM.Hwnd, rslt.Details);
                     }
                     else
                       FlatMessageBoxViewModel.Show(exSetItem.ParentVM.Hwnd, MessageBoxType.Information, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, textr);
                   }
                   else
                   {
                     // A successful check on the last page finishes the wizard the same way as the
                     // non-extension finish path below.
                     if (LastWizardPage() == _wizardStep)
                     {
                       foreach (var item in WizardItems)
                       {
                         if (item is EmailSettings)
                         {
                           ((EmailSettings)item).IsSilentMode = true; //to prevent pop-up 
                           ((EmailSettings)item).SaveCommand.Execute(null);
                         }
                         if (item is ExtSettingsItem)
                           ((ExtSettingsItem)item).Save(true);
                       }

                       if (_rootNode != null && _rootNode.ParentVM != null && _rootNode.ParentVM.CommunicationManager != null)
                       {
                         //fix AD suspend/restore settings

                         try
                         {
                           var extStatuses = _rootNode.ParentVM.CommunicationManager.GetExtStatuses(new List<string>() { PMExtADExt, Office365Ext, "PM.Ext.MSHybrid" });
                           if (extStatuses != null && extStatuses.Count > 0)
                           {
                             if (extStatuses.Values.All(z => z))
                             {
                               var pmExtADOldSettings = _rootNode.ParentVM.CommunicationManager.GetExtSettings(PMExtADExt);
                               var pmExtADRunOfficeSuspend = pmExtADOldSettings.Find(z => z.Id == "AD_RunOfficeSuspend");
                               if (pmExtADRunOfficeSuspend != null)
                               {
                                 if (pmExtADRunOfficeSuspend.Val == "($False)")
                                   pmExtADRunOfficeSuspend.Val = "($True)";
                               }
                               _rootNode.ParentVM.CommunicationManager.SaveExtSettings(PMExtADExt, pmExtADOldSettings);
                             }
                           }
                         }
                         catch (Exception)
                         {

                         }
                       }


                       SkipCloseWarning = true;
                       Hwnd.DialogResult = true;
                       Hwnd.Close();

                       return;
                     }
                     else
                     {
                       // If the next page is rule d9baf9b9-... and the license page is not wanted,
                       // or no AD page was added, the step moves one extra. For example, from step
                       // 3 with that rule at 4, the wizard lands on 5.
                       if (WizardItems[_wizardStep + 1] is RuleConfigurationSettingsItem &&
                         ((RuleConfigurationSettingsItem)WizardItems[_wizardStep + 1]).RuleId == Guid.Parse("d9baf9b9-ded3-4d72-a868-3ede1949d063"))
                       {
                         if (DontShowLicensePage || !_addedAdExt) //skip license and next method if set license in UI 
                           _wizardStep++;
                       }
                       _previousWizardStep = _wizardStep;
                       _wizardStep++;
                       SelectedItem = WizardItems[_wizardStep];
                       Notify("");
                     }
                   }

                 }, TaskScheduler.FromCurrentSynchronizationContext());

                }
                catch (Exception e)
                {
                  FlatMessageBoxViewModel.Show(exSetItem.ParentVM.Hwnd, MessageBoxType.Information, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, e.Message);
                  return;
                }
                return;
              }
            }


            if (LastWizardPage() == _wizardStep)
            {
              // Finishing saves every email page without a pop-up and every extension page in list
              // order.
              foreach (var item in WizardItems)
              {
                if (item is EmailSettings)
                {
                  ((EmailSettings)item).IsSilentMode = true; //to prevent pop-up 
                  ((EmailSettings)item).SaveCommand.Execute(null);
                }
                if (item is ExtSettingsItem)
                  ((ExtSettingsItem)item).Save(true);
              }

              // When all the returned statuses for AD, Office 365 and MSHybrid are true,
              // AD_RunOfficeSuspend changes from "($False)" to "($True)" and the AD settings are
              // written back. Errors are ignored so finishing still completes.
              if (_rootNode != null && _rootNode.ParentVM != null && _rootNode.ParentVM.CommunicationManager != null)
              {
                //fix AD suspend/restore settings

                try
                {
                  var extStatuses = _rootNode.ParentVM.CommunicationManager.GetExtStatuses(new List<string>() { PMExtADExt, Office365Ext, "PM.Ext.MSHybrid" });
                  if (extStatuses != null && extStatuses.Count > 0)
                  {
                    if (extStatuses.Values.All(z => z))
                    {
                      var pmExtADOldSettings = _rootNode.ParentVM.CommunicationManager.GetExtSettings(PMExtADExt);
                      var pmExtADRunOfficeSuspend = pmExtADOldSettings.Find(z => z.Id == "AD_RunOfficeSuspend");
                      if (pmExtADRunOfficeSuspend != null)
                      {
                        if (pmExtADRunOfficeSuspend.Val == "($False)")
                          pmExtADRunOfficeSuspend.Val = "($True)";
                      }
                      _rootNode.ParentVM.CommunicationManager.SaveExtSettings(PMExtADExt, pmExtADOldSettings);
                    }
                  }
                }
                catch (Exception)
                {

                }
              }


              // SkipCloseWarning must be set before Close, or OnWindowClosing would prompt.
              // DialogResult true signals a completed wizard.
              SkipCloseWarning = true;

              Hwnd.DialogResult = true;

              Hwnd.Close();
              return;
            }


            // Plain advance for pages that were saved synchronously above, or that need no saving.
            _previousWizardStep = _wizardStep;
            _wizardStep++;
            SelectedItem = this.WizardItems[_wizardStep];
            Notify("");
            Notify("MarginHelp");
          },
          NextCommandAvaliable);
      }
    }

    /// <summary>
    /// Back is unavailable on the start page, so _wizardStep - 1 below is never negative.
    /// </summary>
    bool BackCommandAvaliable()
    {
      if (_wizardStep == 0)
        return false;
      return !IsBusy();
    }

    public ICommand BackCommand
    {
      get
      {
        return new RCommand(() =>
        {
          _previousWizardStep = _wizardStep;

          // Mirrors the forward jump: when the previous page is rule d9baf9b9-... under the same
          // condition, Back moves two steps and skips over it.
          if (WizardItems[_wizardStep - 1] is RuleConfigurationSettingsItem &&
              ((RuleConfigurationSettingsItem)WizardItems[_wizardStep - 1]).RuleId == Guid.Parse("d9baf9b9-ded3-4d72-a868-3ede1949d063"))
          {
            if (DontShowLicensePage || !_addedAdExt) //skip license and next method if set license in UI 
            {
              _wizardStep--;
            }
          }

          _wizardStep--;
          SelectedItem = WizardItems[_wizardStep];

          Notify("");
        },
            BackCommandAvaliable
            );
      }
    }

  }
}
