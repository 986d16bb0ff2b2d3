using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
  /// <summary>
  /// Interaction logic for PasswordPolicyControl.xaml
  /// </summary>
  public partial class PasswordPolicyControl : UserControl
  {
    /// <summary>
    /// These names must match the view model's properties. A wrong path only yields a binding
    /// error, not an exception.
    /// </summary>
    private const string NameOfScaledPropertyInVm = "SelectedItemsXml";
    public static readonly DependencyProperty SelectedItemsXmlProperty = DependencyProperty.Register("SelectedItemsXml", typeof(string), typeof(PasswordPolicyControl), new PropertyMetadata(OnResultXmlValueChanged));

    public string SelectedItemsXml
    {
      get { return (string)GetValue(SelectedItemsXmlProperty); }
      set { SetValue(SelectedItemsXmlProperty, value); }
    }

    private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
    }

    private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";
    /// <summary>
    /// Identifies the <see cref="ConfigXml"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ConfigXmlProperty =
      DependencyProperty.Register("ConfigXml", typeof(string), typeof(PasswordPolicyControl), new PropertyMetadata(OnConfigXmlValueChanged));

    /// <summary>
    /// Gets or sets the configuration XML from VM Controller.
    /// </summary>
    /// <value>The configuration XML.</value>
    public string ConfigXml
    {
      get { return (string)GetValue(ConfigXmlProperty); }
      set { SetValue(ConfigXmlProperty, value); }
    }

    /// <summary>
    /// Called when [configuration XML value changed].
    /// </summary>
    /// <param name="o">The o.</param>
    /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
    private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PasswordPolicyControl"/> class.
    /// </summary>
    public PasswordPolicyControl()
    {
      InitializeComponent();
      // The paths have no Source, so they resolve against the inherited DataContext. Two-way lets
      // edits flow back.
      var binding = new Binding(NameOfScaledPropertyInVm) { Mode = BindingMode.TwoWay };
      SetBinding(SelectedItemsXmlProperty, binding);
      //Configuration
      binding = new Binding(NameOfConfigurationPropertyInVm) { Mode = BindingMode.OneTime };
      SetBinding(ConfigXmlProperty, binding);
    }
  }
}
