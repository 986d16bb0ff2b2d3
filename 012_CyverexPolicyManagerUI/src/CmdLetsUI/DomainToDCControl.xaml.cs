/*
 * Hosts the XAML layout for the domain-to-DC editor. It exposes SelectedItemsXml and ConfigXml as
 * string dependency properties that the constructor binds to the data context's SelectedItemsXml
 * (two-way) and ConfigurationXml (one-time). Those are the paths that DomainToDCControlVM exposes.
 * The change callbacks are empty, so the bindings are the only link.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for DomainToDCControl.xaml
    /// </summary>
    public partial class DomainToDCControl : UserControl
    {
        public DomainToDCControl()
        {
            InitializeComponent();
            // Paths carry no Source, so they resolve against whatever DataContext the control
            // inherits or receives.
            System.Windows.Data.Binding bindingBetween = new System.Windows.Data.Binding(NameOfScaledPropertyInVm) { Mode = System.Windows.Data.BindingMode.TwoWay };
            SetBinding(SelectedItemsXmlProperty, bindingBetween);

            // Configuration is read once, when the data context arrives. Later changes to
            // ConfigurationXml do not reach ConfigXml.
            bindingBetween = new System.Windows.Data.Binding(NameOfConfigurationPropertyInVm) { Mode = System.Windows.Data.BindingMode.OneTime };
            SetBinding(ConfigXmlProperty, bindingBetween);
        }
        public static readonly DependencyProperty SelectedItemsXmlProperty =
            DependencyProperty.Register("SelectedItemsXml", typeof(string), 
            typeof(DomainToDCControl), new PropertyMetadata(OnResultXmlValueChanged));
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
        /// Left empty; updates reach the data context through the two-way binding alone.
        /// </summary>
        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }
        public static readonly DependencyProperty ConfigXmlProperty =
            DependencyProperty.Register("ConfigXml", typeof(string), typeof(DomainToDCControl), new PropertyMetadata(OnConfigXmlValueChanged));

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
        /// Must match property names on the data context, since an unmatched path fails without an
        /// exception.
        /// </summary>
        const string NameOfScaledPropertyInVm = "SelectedItemsXml";
        const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
