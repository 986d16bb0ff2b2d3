namespace Cyverex.PolicyManagerUI.View
{
  public partial class ConfigurationWizardViewModel
  {
    /// <summary>
    /// A module on the current page (the Microsoft 365 service principal set-up) is working: the page's
    /// extension node counts as busy, as during the wizard's own checks, so Next, Back and Cancel wait.
    /// </summary>
    public bool IsModuleBusy
    {
      get { return IsBusy(); }
      set
      {
        if (SelectedItem is ExtSettingsItem extSetItem)
          extSetItem.IsBusy = value;
      }
    }
  }
}
