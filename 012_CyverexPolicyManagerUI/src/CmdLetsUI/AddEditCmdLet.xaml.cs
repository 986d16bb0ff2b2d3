using System.Windows;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
  /// <summary>
  /// Interaction logic for AddEditCmdLet.xaml: the dialog that adds or edits a plain cmdlet of an action list; its
  /// AddEditCmdLetViewModel is the DataContext.
  /// </summary>
  public partial class AddEditCmdLet : Window
  {
    public AddEditCmdLet()
    {
      InitializeComponent();
    }
  }
}
