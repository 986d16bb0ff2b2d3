/*
 * Backs the design-mode support page. It offers a toggle for design-mode editing whose state is
 * cached on the root node and applied to the service immediately. A label follows that state, and
 * a command opens the default mail handler addressed to support. FillItems does nothing, so
 * construction only sets the parent and display name. Reads query the service only while the
 * shared cache is empty, so every page using the root node sees the same value.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Common.ControlMethods;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.PolicyManagerUI.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI
{
  public class SupportDesignMode : LeftTreeItem
  {
    private string LabelName { get; set; }

    public void FillItems()
    {
    }

    public override string GetLocationPath()
    {
      var item = new StringBuilder();
      item.Append("Home > Configuration > Support");
      item.Append(" > ");
      item.Append(this.ItemName);
      return item.ToString();
    }
    public SupportDesignMode(ConfigWindowViewModel parentVM)
    {
      this.ParentVM = parentVM;
      this.ItemName = Properties.Resources.ItemName_DesignMode;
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
        return Properties.Resources.ItemName_DesignMode;
      }
    }

    public override string GetHelpUrl()
    {
      return @"https://support.vendor.example/hc/en-us/articles/360034328491";
    }

    public bool DesignModeEnabled
    {
      // A null cache triggers one service query. A failing query yields false and keeps the cache
      // null, so the next read retries.
      get
      {
        bool rslt = false;
        if (!RootNode.DesignModeActivated.HasValue)
        {
          try
          {
            RootNode.DesignModeActivated = ParentVM.CommunicationManager.IsDesignModeEnabled();
            rslt = RootNode.DesignModeActivated.Value;
          }
          catch { }
        }
        else
        {
          rslt = RootNode.DesignModeActivated.Value;
        }

        return rslt;
      }
      set
      {
        // Caches the requested value, applies it, then re-reads so the cache holds the service's
        // actual state. If either call throws, the requested value stays cached.
        RootNode.DesignModeActivated = value;
        if (RootNode.DesignModeActivated.HasValue)
        {
          try
          {
            this.ParentVM.CommunicationManager.EnableDisableDesignMode(RootNode.DesignModeActivated.Value);
            RootNode.DesignModeActivated = this.ParentVM.CommunicationManager.IsDesignModeEnabled();
          }
          catch
          {

          }
        }
        // Refreshes all bindings so DesignModeEnabledText follows the new state.
        Notify("");
      }
    }

    public string DesignModeEnabledText
    {
      get
      {
        if (!DesignModeEnabled) return "Enable Editing in Design Mode";
        return "Disable Editing in Design Mode";
      }
    }

    public ICommand MailToSupportCommand
    {
      get
      {
        // Always enabled; a failure to start the mail handler is silently ignored.
        return new RCommand(((() =>
        {
          try
          {
            System.Diagnostics.Process.Start("mailto:support@vendor.example");
          }
          catch
          {
          }
        }
        )), new Func<bool>(() => true));
      }
    }
  }
}
