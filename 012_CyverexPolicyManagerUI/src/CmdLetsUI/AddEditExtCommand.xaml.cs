using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
  /// <summary>
  /// Interaction logic for AddEditExtCommand.xaml
  /// </summary>
  public partial class AddEditExtCommand : Window
  {
    /// <summary>
    /// Only loads the XAML-declared name box, search box and command list.
    /// </summary>
    public AddEditExtCommand()
    {
      InitializeComponent();
    }
  }
}
