/*
 * Builds the settings branch of the configuration tree and its support logging leaf. Each
 * container's constructor sets ParentVM and ItemName, then calls FillItems, which builds every
 * child item at once and replaces Children with a new collection. ExtensionsConfigContrainer lists
 * extension modules that have settings or can be disabled, and records which ones define a
 * CheckSettings script function. SupportServiceLogging turns the service's debug log on and off,
 * sets its level, and shows its size. Its send, download and clear commands run on a background
 * task, set ParentVM.IsBusy while running, and finish on the UI thread.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI.GUITools;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.ViewModels;
using Ionic.Zip;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI
{
  /// <summary>
  /// Root of the settings branch, under "Home".
  /// </summary>
  public class SettingsContrainer : LeftTreeItem
  {

    private string LabelName { get; set; }

    /// <summary>
    /// The order of the adds is the display order. ExtensionsContrainer appears only in design
    /// mode, and the changed items and VA items appear only for a global administrator.
    /// </summary>
    public void FillItems()
    {
      var lst = new MTObservableCollection<LeftTreeItem>();
      lst.Add(new RolesContainerItem(ParentVM));
      lst.Add(new WebBusinessRulesContrainer(ParentVM, ParentVM.Hwnd));
      lst.Add(new SettingsItemContrainer(ParentVM));
      lst.Add(new ExtensionsConfigContrainer(ParentVM));
      if (ParentVM.DesignMode)
      {
        lst.Add(new ExtensionsContrainer(ParentVM));
      }

      lst.Add(new SupportContrainer(ParentVM));
      if (ParentVM != null && ParentVM.IsGlobalAdmin())
      {
        lst.Add(new View.ChangedItems(ParentVM, ParentVM.Hwnd));
        lst.Add(new VaContainerItem(ParentVM));
      }


      lst.Add(new View.LicensesItem(ParentVM));
      lst.Add(new ExecutionHistory(ParentVM, null));
      Children = lst;
    }


    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }

    public SettingsContrainer(ConfigWindowViewModel parentVM)
    {
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ItemName_Settings_Settings;

      FillItems();
    }



    /// <summary>
    /// The folder icon follows the expanded state, for example "OpenFolderGear16hp" when expanded.
    /// </summary>
    public override string GetIconName()
    {
      if (IsExpanded) return "OpenFolderGear16hp";
      return "ClosedFolderGear16hp";
    }
    public override string GetBigIconName()
    {
      if (IsExpanded) return "OpenFolderGear64hp";
      return "ClosedFolderGear64hp";
    }
  }





  public class ExtensionsConfigContrainer : LeftTreeItem
  {
    /// <summary>
    /// Ids of modules whose scripts define a CheckSettings function; filled by FillItems and only
    /// ever appended to.
    /// </summary>
    readonly System.Collections.Generic.List<string> _lstExtWithCheckSettingFunctions = new System.Collections.Generic.List<string>();
    public bool IsExtSupportCheckSettings(string extID)
    {
      // Exact, case-sensitive match on the module id.
      return _lstExtWithCheckSettingFunctions.Contains(extID);
    }


    private string LabelName { get; set; }

    public void FillItems()
    {
      var lstExtensionsForConfiguration = new Dictionary<string, string>();
      MTObservableCollection<LeftTreeItem> lst = new MTObservableCollection<LeftTreeItem>();
      // Children is assigned only when modules come back non-empty; otherwise the existing
      // children are left as they are.
      var modules = RootNode.GetModulesInformation(this.ParentVM.CommunicationManager);
      if (modules != null && modules.Count > 0)
      {
        foreach (var module in modules)
        {
          // A module is listed when it has at least one setting or can be disabled; other modules
          // are skipped.
          if ((module.Settings != null && module.Settings.Count > 0) || module.CanBeDisabled)
          {
                        if (module.Scripts != null &&  module.Scripts.Count > 0)
            {
              bool hasCheckSettingFunction = false;
              foreach (var script in module.Scripts)
              {
                string scriptText = script.ScriptText;
                if (!string.IsNullOrWhiteSpace(scriptText))
                {
                                    // One matching script is enough to set the flag for the
                                    // module; the remaining scripts are still scanned.
                                    if (RxCheck.Match( scriptText).Success)
                                    {
                    hasCheckSettingFunction = true;
                  }
                }
              }
              if (hasCheckSettingFunction)
              {
                _lstExtWithCheckSettingFunctions.Add(module.Id);
              }
            }
            lstExtensionsForConfiguration[module.Id] = module.Name;
            // A null settings list is replaced by an empty one, so modules listed only because
            // they can be disabled still pass a list.
            var itemExtension = new ExtSettingsItem(this, module.Id, module.Name, module.Settings ?? new List<PoShSetting>(), module.CanBeDisabled, module.Version)
            {
              ParentVM = this.ParentVM
            };
            lst.Add(itemExtension);
          }
        }

        // Items are sorted by display name before they replace Children.
        var sortedExtensions = new MTObservableCollection<LeftTreeItem>(lst.OrderBy(p => p.ItemName));

        Children = sortedExtensions;
      }



    }

    /// <summary>
    /// Matches "function", optional whitespace, "CheckSettings", optional whitespace, then "{",
    /// ignoring case. So "Function CheckSettings {" matches, while "function CheckSettings() {"
    /// does not, because the parentheses come before the brace.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex RxCheck = new System.Text.RegularExpressions.Regex(@"((function)\s*(?<funct>CheckSettings\s*{))",
      System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline| System.Text.RegularExpressions.RegexOptions.Compiled);


 

 
    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home > Configuration");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }

    public ExtensionsConfigContrainer(ConfigWindowViewModel parentVM)
    {
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ExtensionsConfigContrainer;
      FillItems();
    }



    public override string GetIconName() { return "cloud_computing_network16"; }
    public override string GetBigIconName() { return "cloud_computing_network64"; }
  }






  /// <summary>
  /// Fixed support group with three children: service logging, design mode and session management.
  /// </summary>
  public class SupportContrainer : LeftTreeItem
  {
    private string LabelName { get; set; }

    public void FillItems()
    {
      MTObservableCollection<LeftTreeItem> _itemsDelegation_configLst = new MTObservableCollection<LeftTreeItem>();
      _itemsDelegation_configLst.Add(new SupportServiceLogging(ParentVM));
      _itemsDelegation_configLst.Add(new SupportDesignMode(ParentVM));
      _itemsDelegation_configLst.Add(new SessionManagement(ParentVM));


      MTObservableCollection<LeftTreeItem> lst = _itemsDelegation_configLst;
      Children = lst;
    }

    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home > Configuration");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }
    public SupportContrainer(ConfigWindowViewModel parentVM)
    {
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ItemName_Support_Container;
      FillItems();
    }

    public override string GetIconName() { return "Handshake16hp"; }
    public override string GetBigIconName() { return "Handshake64hp"; }
  }





  public class SettingsItemContrainer : LeftTreeItem
  {
    private string LabelName { get; set; }

    public void FillItems()
    {
      MTObservableCollection<LeftTreeItem> _itemsDelegation_configLst = new MTObservableCollection<LeftTreeItem>();
      _itemsDelegation_configLst.Add(new ChangeHistorySettings(ParentVM));
      _itemsDelegation_configLst.Add(new ConfigurationDatabaseSettings(ParentVM));
      _itemsDelegation_configLst.Add(new ConfirmationMessagesSettings(ParentVM));
      _itemsDelegation_configLst.Add(new EmailSettings(ParentVM));
      _itemsDelegation_configLst.Add(new View.PublicApiSettingsTreeItem(ParentVM));
      // If building the replication item throws, it is left out and the remaining items are still
      // added.
      try
      {
        var treeItemReplication = new View.ReplicationItem(ParentVM);
        _itemsDelegation_configLst.Add(treeItemReplication);
      }
      catch { }
      _itemsDelegation_configLst.Add(new ReportingSettings(ParentVM));
      _itemsDelegation_configLst.Add(new VersionInformationSettings(ParentVM));

      MTObservableCollection<LeftTreeItem> lst = _itemsDelegation_configLst;
      Children = lst;
    }

    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home > Configuration");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }
    public SettingsItemContrainer(ConfigWindowViewModel parentVM)
    {
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ItemName_Settings;
      FillItems();
    }


    public override string GetIconName()
    {
      return "OptionsGear16hp";
    }
    public override string GetBigIconName()
    {
      return "OptionsGear64hp";
    }
  }











  
public class SupportServiceLogging : LeftTreeItem
  {
    
    /// <summary>
    /// Static, so every instance shares it; once a non-blank path has been fetched it is reused
    /// without asking the service.
    /// </summary>
    static string _debugLogPath = string.Empty;

    private string LabelName { get; set; }

    public void FillItems()
    {
      // Writes the fields directly rather than through the setters, so loading does not send an
      // enable or disable call back to the service.
      if (ParentVM != null)
      {
        var rslt = ParentVM.CommunicationManager.IsDebugLogEnabled();
        this._logEnabled = rslt.IsEnabled;
        this._logLevel = rslt.Level;
      }
    }


    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home > Configuration > Support");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }

    string _logSize = string.Empty;
    string _filelogSize = string.Empty;
    string _filelogName = string.Empty;
    /// <summary>
    /// Unit names indexed by how many times a size was divided by 1024.
    /// </summary>
    string[] sizes = { "bytes", "Kb", "Mb", "Gb", "Tb" };
    public SupportServiceLogging(ConfigWindowViewModel parentVM)
    {
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ItemName_ServiceLogging;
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


     
               
    
    
    public string Title
    {
      get
      {
        return Properties.Resources.ItemName_ServiceLogging;
      }
    }

    public override string GetHelpUrl()
    {
      return @"https://support.vendor.example/hc/en-us/articles/360033768951";
    }

    /// <summary>
    /// Stored in local user settings, not on the service; it is sent along with every log enable or
    /// level change. A failed save is ignored and the value stays in memory.
    /// </summary>
    public bool ClearLogOnStart
    {
      get { return Properties.Settings.Default.ClearLogs; }
      set
      {
        Properties.Settings.Default.ClearLogs = value;
        try
        {
          Properties.Settings.Default.Save();
        }
        catch { }
      }
    }

    bool _logEnabled;
    public bool LogEnabled
    {
      get { return this._logEnabled; }
      set
      {
        var bkpValue = this._logEnabled;
        // Setting the same value does nothing. Otherwise the enabled flag, the clear-on-start flag
        // and the level are sent together.
        if (this._logEnabled == value) return;
        this._logEnabled = value;
        this.ParentVM.CommunicationManager.EnableDisableDebugLog(this._logEnabled,
          this.ClearLogOnStart, _logLevel);
        Notify(() => this.LogEnabled);
        Notify(() => OpenFolderLocation);
        Notify(() => EnableDisableButtonTextx);
        if (ParentVM != null)
        {
          ParentVM.UpdateDebugLogEnabledInformation();
          ParentVM.Notify("");
        }
          
        // After logging is turned off, UpdateLogInfo fetches the file name and sizes; a file name
        // is required before send, download and clear are enabled.
        if (!this._logEnabled && bkpValue != _logEnabled)
          this.UpdateLogInfo();
      }
    }
    string _logLevel;
    public string LogLevel
    {
      get
      {
        return _logLevel;
      }
      set
      {

        if (this._logLevel == value) return;
        this._logLevel = value;
        // The new level is sent together with the current enabled flag, so changing the level
        // never switches logging on or off.
        this.ParentVM.CommunicationManager.EnableDisableDebugLog(this._logEnabled,
          this.ClearLogOnStart, _logLevel);
        Notify(() => LogLevel);
      }
    }

    /// <summary>
    /// A new list is created on each read.
    /// </summary>
    public static List<KeyValuePair<string, string>> LogLevels => new List<KeyValuePair<string, string>>
        {
          new KeyValuePair<string, string>("Default", "Default"),
          new KeyValuePair<string, string>("Extended", "Extended")
        };
    public string LogSize
    {
      get
      {
        return _logSize;
      }
    }
    /// <summary>
    /// Sending needs logging off, no other operation running, and a log file name known from
    /// UpdateLogInfo.
    /// </summary>
    private bool IsSendCommandEnable()
    {
      return !this.LogEnabled &&
             !this.ParentVM.IsBusy &&
             !string.IsNullOrWhiteSpace(_filelogName);
    }
    public ICommand SendCommand
    {
      get
      {
        return new RCommand((() =>
        {
          var vm = new Cyverex.PolicyManagerUI.Dialogs.SendLogDialog.SendLogVM(System.IO.Path.GetFileName(_filelogName), _filelogSize);
          var d = new Cyverex.PolicyManagerUI.Dialogs.SendLogDialog.SendLogDialog();
          d.DataContext = vm;
          d.Owner = RootNode.GetRootNode().Hwnd;
          vm.Hwnd = d;
          // Nothing is sent unless the modal dialog returns true.
          var s = d.ShowDialog();
          if (s == true)
          {
            bool rslt = false;
            // rslt is written by the background task and read in the continuation, which runs
            // after the task ends. If sending throws, rslt stays false and no message is shown.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
          {
            this.ParentVM.IsBusy = true;
            rslt = RootNode.GetRootNode().CommunicationManager.SendDebugLogData(new SendDebugLogData
            {
              LogFile = _filelogName,
              SendTo = vm.ToEmail,
              TicketId = vm.TicketId,
              Comment = vm.Comment
            });
          }).ContinueWith((x) =>
          {
            this.ParentVM.IsBusy = false;
            if (true == rslt)
            {
              FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.LogSendSuccess);
            }
          }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
          }
        }

        ), new Func<bool>(IsSendCommandEnable));
      }
    }
    public void UpdateLogInfo()
    {

      long totalLenght = 0;
      long fileLength = 0;
      // The file name is cleared first, so a failed query leaves the log commands disabled and the
      // sizes at "0 bytes".
      this._filelogName = string.Empty;

      try
      {
        var response = RootNode.GetRootNode().CommunicationManager.GetDebugLogInfo();
        this._filelogName = response.FileName;
        totalLenght = response.TotalSize;
        fileLength = response.FileSize;
      }
      catch (Exception) { }

      int order = 0;
      // Integer division by 1024 until the value is below 1024 or the unit reaches "Tb". For
      // example, 5,000,000 becomes 4882, then 4, giving "4 Mb" with no decimals.
      while (totalLenght >= 1024 && order < sizes.Length - 1)
      {
        order++;
        totalLenght = totalLenght / 1024;
      }

      this._logSize = string.Format("{0:0.##} {1}", totalLenght, sizes[order]);

      order = 0;
      while (fileLength >= 1024 && order < sizes.Length - 1)
      {
        order++;
        fileLength = fileLength / 1024;
      }

      this._filelogSize = string.Format("{0:0.##} {1}", fileLength, sizes[order]);

      Notify(() => LogSize);
      Notify("");
    }
    public string LastLogFileName { get; set; }
    public string LastLogFileSize { get; set; }
    /// <summary>
    /// The folder button is shown only for a local service connection, and the download button only
    /// for a remote one.
    /// </summary>
    public Visibility OpenFolderVisibility
    {
      get
      {
        if (!ConfigWindowViewModel.IsLocalServiceConnection()) return Visibility.Collapsed;
        return Visibility.Visible;
      }
    }

    public Visibility DownloadCommandVisibility
    {
      get
      {
        if (ConfigWindowViewModel.IsLocalServiceConnection()) return Visibility.Collapsed;
        return Visibility.Visible;
      }

    }
    private bool IsDownloadCommandEnable()
    {
      return !this.ParentVM.IsBusy && !this.LogEnabled &&
             !string.IsNullOrWhiteSpace(_filelogName);
    }
    public ICommand DownloadCommand
    {
      get
      {
        return new RCommand((() =>
        {
          DownloadDebugLog resp = null;
          System.Threading.Tasks.Task.Factory.StartNew(() =>
          {
            this.ParentVM.IsBusy = true;
            resp = RootNode.GetRootNode().CommunicationManager.DownloadLog(_filelogName);
          }).ContinueWith((x) =>
          {
            this.ParentVM.IsBusy = false;
            // Nothing is written unless a file name and non-empty zip content came back.
            if (resp != null && !string.IsNullOrWhiteSpace(resp.FileName) && resp.Zip != null && resp.Zip.Length > 0)
            {
              var downloadsDir = KnownFolders.GetPath(KnownFolder.Downloads);
              // Only the file-name part of the returned name is kept, so the file always lands
              // directly in the Downloads folder, replacing a file of the same name.
              var fn = System.IO.Path.GetFileName(resp.FileName);
              var outFn = System.IO.Path.Combine(downloadsDir, fn);
              try
              {
                System.IO.File.WriteAllBytes(outFn, resp.Zip);
                Process.Start(downloadsDir);
              }
              catch (Exception ex)
              {
                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
              }

            }
          }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        ), new Func<bool>(IsDownloadCommandEnable));
      }
    }
    private bool IsClearLogCommandEnable()
    {
      return !this.LogEnabled &&
             !this.ParentVM.IsBusy &&
             !string.IsNullOrWhiteSpace(_filelogName);
    }
    public ICommand ClearLogCommand
    {
      get
      {
        return new RCommand((() =>
        {
          var rslt = false;
          System.Threading.Tasks.Task.Factory.StartNew(() =>
          {
            this.ParentVM.IsBusy = true;
            // The result is ignored; the log info is refreshed in any case.
            rslt = RootNode.GetRootNode().CommunicationManager.ClearLogs();
          }).ContinueWith((x) =>
          {
            this.ParentVM.IsBusy = false;
            UpdateLogInfo();
          }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        ), new Func<bool>(IsClearLogCommandEnable));
      }
    }
    public string EnableDisableButtonTextx
    {
      get
      {
        if (!LogEnabled) return Properties.Resources.EnableLogging;
        return Properties.Resources.DisableLogging;
      }
    }
    /// <summary>
    /// The directory is checked on the local machine, so the command is enabled only when the
    /// service's log path exists here.
    /// </summary>
    private bool CanOpenFolder()
    {
      if (string.IsNullOrWhiteSpace(_debugLogPath))
      {
        _debugLogPath = ParentVM.CommunicationManager.GetDebugLogPath();
      }
      if (string.IsNullOrWhiteSpace(_debugLogPath)) return false;
      if (!System.IO.Directory.Exists(_debugLogPath)) return false;
      return true;
    }
    public ICommand OpenFolderLocation
    {
      get
      {
        return new RCommand((() =>
        {

          // The path is fetched again on each run instead of using the cached _debugLogPath.
          var folder = ParentVM.CommunicationManager.GetDebugLogPath();
          if (string.IsNullOrWhiteSpace(folder)) return;
          try
          {
            Process.Start(folder);
          }
          catch (Exception ex)
          {
            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
          }
        }

        ), new Func<bool>(this.CanOpenFolder));
      }
    }































  }


}
