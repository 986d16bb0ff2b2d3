/*
 * Shows and edits three session limits (limited session count, parallel session count, rule run
 * time) and a manual session termination switch as one item in the configuration tree. On
 * construction the settings are fetched from the service into a working copy, and a clone of that
 * copy is kept as the baseline. Save and Cancel are enabled only while the three limits differ
 * from the baseline. Save writes only those three values onto freshly fetched settings and then
 * reloads. The termination switch does not use Save: each change goes straight to the service and
 * is cached on RootNode.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI.GUITools;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Common.ControlMethods;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.ViewModels;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI
{
  public class SessionManagement : LeftTreeItem
  {
    /// <summary>
    /// Baseline snapshot that SettingsEqual compares with _settings to decide whether Save and
    /// Cancel are enabled.
    /// </summary>
    private Cyverex.PolicyManager.Common.PolicyManagerSettings _initialSettings;
    /// <summary>
    /// Working copy behind the bound properties; stays null when ParentVM was null at construction.
    /// </summary>
    private Cyverex.PolicyManager.Common.PolicyManagerSettings _settings;
    private string LabelName { get; set; }
        /// <summary>
        /// Fetches the settings once and clones them, so later edits to _settings leave
        /// _initialSettings unchanged.
        /// </summary>
        public void FillItems()
        {
            if (ParentVM != null)
            {
                _settings = this.ParentVM.CommunicationManager.GetSettings();
                _initialSettings = ObjectCopier.Clone(_settings);
            }


        }


    /// <summary>
    /// For example, this yields "Home &gt; Configuration &gt; Support &gt; " followed by ItemName.
    /// </summary>
    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home > Configuration > Support");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }
    public SessionManagement(ConfigWindowViewModel parentVM)
    {
      // ParentVM must be set before FillItems, which reads the service through it.
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ItemName_SessionManagement;
      FillItems();
    }
    public override string GetIconName()
    {
      return "ConfigurationSmall";
    }
    public override string GetBigIconName()
    {
      return "ConfigurationBig";
    }

    public int MaxLimitedSession
    {
      get
      {
        // A stored value of zero or less is replaced by 2 in the working copy only, so merely
        // reading it can make the copy differ from the baseline and enable Save.
        if (_settings.MaxLimitedSession <= 0)
        {
                    _settings.MaxLimitedSession = 2;
        }
        return _settings.MaxLimitedSession;
      }
      set
      {
        _settings.MaxLimitedSession = value;
        
        Notify(() => this.MaxLimitedSession);
      }
    }
    public int MaxParallelSession
    {
      get
      {
        if (_settings.MaxParallelSession <= 0)
        {
                    _settings.MaxParallelSession = 2;
        }
        return _settings.MaxParallelSession;
      }
      set
      {
        _settings.MaxParallelSession = value;
         
        Notify(() => this.MaxParallelSession);
      }
    }
    public int MaxRuleRunTime
    {
      get
      {
        // Accepted range is 1 to 240; anything outside falls back to 48, both on read and on write
        // (setting 300 stores and shows 48).
        if (_settings.MaxRuleRunTime <= 0 || _settings.MaxRuleRunTime > 240)
        {
                    _settings.MaxRuleRunTime = 48;
        }
        return _settings.MaxRuleRunTime;
      }
      set
      {
        _settings.MaxRuleRunTime = value;
                if (_settings.MaxRuleRunTime <= 0 || _settings.MaxRuleRunTime > 240)
        {
                    _settings.MaxRuleRunTime = 48;
        }
        Notify(() => this.MaxRuleRunTime);
      }
    }

    public bool TerminationEnabled
    {
      get
      {
        bool rslt = false;
        // The state is cached on RootNode as a nullable; the first read asks the service. If that
        // call throws, the result is false and the cache stays unset, so the next read asks again.
        if (!RootNode.TerminationEnabled.HasValue)
        {
          try
          {
            RootNode.TerminationEnabled = ParentVM.CommunicationManager.IsTerminationEnabled();
            rslt = RootNode.TerminationEnabled.Value;
          }
          catch { }
        }
        else
        {
          rslt = RootNode.TerminationEnabled.Value;
        }

        return rslt;
      }
      set
      {
        // Applied at once rather than through Save; the service state is then read back into the
        // cache. On failure the cache keeps the requested value.
        RootNode.TerminationEnabled = value;
        if (RootNode.TerminationEnabled.HasValue)
        {
          try
          {
            this.ParentVM.CommunicationManager.EnableDisableSessionTermination(RootNode.TerminationEnabled.Value);
            RootNode.TerminationEnabled = this.ParentVM.CommunicationManager.IsTerminationEnabled();
          }
          catch
          {

          }
        }
        // An empty name refreshes every binding, including the button text derived from this
        // property.
        Notify("");
      }
    }

    public string TerminationButtonEnabledText
    {
      get
      {
        if (!TerminationEnabled) return " Enable Manual Termination";
        return "Disable Manual Termination";
      }
    }



    public string Title
    {
      get
      {
        return Properties.Resources.ItemName_SessionManagement;
      }
    }

    public override string GetHelpUrl()
    {
      return @"https://support.vendor.example/hc/en-us/articles/360040434211";
    }

    /// <summary>
    /// Save and Cancel share one condition: unsaved changes to the three limits.
    /// </summary>
    public bool CanShowSaveCommand()
    {
      return CanShowCancelCommand();
    }


    /// <summary>
    /// Only the three limits are compared; other setting fields never enable Save or Cancel.
    /// </summary>
    private bool SettingsEqual(Cyverex.PolicyManager.Common.PolicyManagerSettings settings1, Cyverex.PolicyManager.Common.PolicyManagerSettings settings2)
    {
      if (settings1.MaxLimitedSession != settings2.MaxLimitedSession) return false;
      if (settings1.MaxParallelSession != settings2.MaxParallelSession) return false;
      if (settings1.MaxRuleRunTime != settings2.MaxRuleRunTime) return false;
      return true;
    }

    public ICommand SaveCommand
    {
      get
      {
        return new RCommand((() =>
        {
          // Current server settings are fetched again, and only the three limits are copied onto
          // them, so other fields keep their server values.
          var bkpSettings = this.ParentVM.CommunicationManager.GetSettings();
          bkpSettings.MaxLimitedSession = _settings.MaxLimitedSession;
          bkpSettings.MaxParallelSession = _settings.MaxParallelSession;
          bkpSettings.MaxRuleRunTime = _settings.MaxRuleRunTime;

          var rslt = this.ParentVM.CommunicationManager.SaveSettings(bkpSettings);
          // When saving returns false, nothing is reloaded and the baseline is kept, so Save stays
          // enabled.
          if (rslt)
          {
            _settings = this.ParentVM.CommunicationManager.GetSettings();
            _initialSettings = ObjectCopier.Clone(_settings);
            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfullyRestartRequired);
          }
        }

        ), new Func<bool>(() => CanShowSaveCommand()));
      }
    }
    public bool CanShowCancelCommand()
    {
      return !SettingsEqual(_initialSettings, _settings);
    }
    public ICommand CancelCommand
    {
      get
      {
        return new RCommand((() =>
        {
          // If the service returns null, the edits are kept. Otherwise both copies are reset to
          // equal values, which disables Save and Cancel.
          var settings = ParentVM.CommunicationManager.GetSettings();
          if (settings != null)
          {
            _initialSettings = settings;
            _settings = ObjectCopier.Clone(settings);
            Notify("");
          }
        }

        ), new Func<bool>(() => CanShowCancelCommand()));
      }
    }






  }


}
