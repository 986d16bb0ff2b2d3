/*
 * A WPF user control that binds its two string dependency properties to view-model properties on
 * its DataContext: SelectedItemsXml two-way to SelectedItemsXml, and ConfigXml one-time to
 * ConfigurationXml. It also handles typing in the cbProfFilter combo box by rejecting any text
 * that no listed item contains.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for LicenseQuotaControl.xaml
    /// </summary>
    public partial class LicenseQuotaControl : UserControl
    {
        /// <summary>
        /// The last cbProfFilter text that matched at least one item; the text-changed handler
        /// restores it when new input matches nothing.
        /// </summary>
        private string _prevText = string.Empty;
        
        private const string NameOfScaledPropertyInVm = "SelectedItemsXml";
        private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        public LicenseQuotaControl()
        {
            InitializeComponent();

            // The path is resolved against the DataContext, so the view model must expose a
            // property with this exact name; TwoWay writes the control's value back into it.
            var bindingResult = new System.Windows.Data.Binding(NameOfScaledPropertyInVm)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay
            };
            SetBinding(SelectedItemsXmlProperty, bindingResult);

            // OneTime copies the view model's value once, when the DataContext becomes available;
            // later changes on the view model do not reach ConfigXml.
            var bindingConfig = new System.Windows.Data.Binding(NameOfConfigurationPropertyInVm)
            {
                Mode = System.Windows.Data.BindingMode.OneTime
            };
            SetBinding(ConfigXmlProperty, bindingConfig);
        }

        public static readonly DependencyProperty SelectedItemsXmlProperty
            = DependencyProperty.Register("SelectedItemsXml",
                                    typeof(string),
                                    typeof(LicenseQuotaControl),
                                    new PropertyMetadata(OnResultXmlValueChanged));

        public string SelectedItemsXml
        {
            get { return (string)GetValue(SelectedItemsXmlProperty); }
            set { SetValue(SelectedItemsXmlProperty, value); }
        }

        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty ConfigXmlProperty
            = DependencyProperty.Register("ConfigXml", typeof(string), typeof(LicenseQuotaControl),
            new PropertyMetadata(OnConfigXmlValueChanged));

        public string ConfigXml
        {
            get { return (string)GetValue(ConfigXmlProperty); }
            set { SetValue(ConfigXmlProperty, value); }
        }

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps the combo text only while some item contains it, ignoring case. Example: with
        /// items "Alpha" and "Beta", typing "ph" matches "Alpha" and is stored; typing "phz"
        /// matches nothing, so the text falls back to "ph". An empty text matches any item, because
        /// IndexOf of "" returns 0.
        /// </summary>
        private void cbTest_TextChanged(object sender, TextChangedEventArgs e)
        {
            foreach (var item in cbProfFilter.Items)
            {
                var s = item.ToString();
                if (s.IndexOf(cbProfFilter.Text, System.StringComparison.OrdinalIgnoreCase) != -1)
                {
                    _prevText = cbProfFilter.Text;
                    return;
                }
            }
            cbProfFilter.Text = _prevText;
        }
    }
}
