/*
 * Wraps a XAML-defined layout in a user control with two string dependency properties,
 * SelectedItemsXml and ConfigXml. The constructor binds them to the data context: SelectedItemsXml
 * two-way to its SelectedItemsXml property, and ConfigXml one-time to its ConfigurationXml
 * property. Both change callbacks are empty, so values move only through these bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for CheckTreeParamControlAttrPolicy.xaml
    /// </summary>
    public partial class CheckTreeParamControlAttrPolicy : UserControl
    {
        public static readonly DependencyProperty SelectedItemsXmlProperty = 
            DependencyProperty.Register("SelectedItemsXml", typeof(string), 
            typeof(CheckTreeParamControlAttrPolicy), new PropertyMetadata(OnResultXmlValueChanged));

        private void TreeView_Collapsed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Scalar value representing Xml for scaled property
        /// </summary>
        public string SelectedItemsXml
        {
            get
            {
                return (string)GetValue(SelectedItemsXmlProperty);
            }
            set
            {
                SetValue(SelectedItemsXmlProperty, value);
            }
        }

        /// <summary>
        /// Does nothing; the two-way binding alone carries changes.
        /// </summary>
        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }
        public static readonly DependencyProperty ConfigXmlProperty =
            DependencyProperty.Register("ConfigXml", typeof(string), typeof(CheckTreeParamControlAttrPolicy), new PropertyMetadata(OnConfigXmlValueChanged));
        
        public string ConfigXml
        {
            get
            {
                return (string)GetValue(ConfigXmlProperty);
            }
            set
            {
                SetValue(ConfigXmlProperty, value);
            }
        }
        
        /// <summary>
        /// Property paths looked up on the DataContext. A path that matches nothing leaves the
        /// property unset and throws no exception, so these strings must follow any renames there.
        /// </summary>
        const string NameOfScaledPropertyInVm = "SelectedItemsXml";
        const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public CheckTreeParamControlAttrPolicy()
        {
            InitializeComponent();
            // Two-way, so values flow both from the data context into SelectedItemsXml and back
            // from it.
            System.Windows.Data.Binding bindingBetween = new Binding(NameOfScaledPropertyInVm) { Mode = BindingMode.TwoWay };
            SetBinding(SelectedItemsXmlProperty, bindingBetween);

            // OneTime reads ConfigurationXml once, when a data context becomes available, and
            // ignores its later changes.
            bindingBetween = new Binding(NameOfConfigurationPropertyInVm) { Mode = BindingMode.OneTime };
            SetBinding(ConfigXmlProperty, bindingBetween);
        }

    }

}
