/*
 * Hosts the XAML layout for a managed-domains editor. It exposes SelectedItemsXml and ConfigXml as
 * string dependency properties. The constructor binds SelectedItemsXml two-way, and ConfigXml
 * one-time, to data-context properties of the same names. The registered change callbacks are
 * empty, so data moves only through these bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ManagedDomainsControl.xaml
    /// </summary>
    public partial class ManagedDomainsControl : UserControl
    {
        public ManagedDomainsControl()
        {
            InitializeComponent();
            // Two-way, so the data context's SelectedItemsXml and this control's property follow
            // each other in both directions.
            System.Windows.Data.Binding bindingBetween = new System.Windows.Data.Binding(NameOfSelectedItemsXml) { Mode = System.Windows.Data.BindingMode.TwoWay };
            SetBinding(SelectedItemsXmlProperty, bindingBetween);

            // The data-context path here is ConfigXml, not ConfigurationXml. It is read once, when
            // the data context arrives, and later changes are ignored.
            bindingBetween = new System.Windows.Data.Binding(NameOfConfigXml) { Mode = System.Windows.Data.BindingMode.OneTime };
            SetBinding(ConfigXmlProperty, bindingBetween);
            
        }
        public static readonly DependencyProperty SelectedItemsXmlProperty =
            DependencyProperty.Register("SelectedItemsXml", typeof(string),
            typeof(ManagedDomainsControl), new PropertyMetadata(OnResultXmlValueChanged));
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
        /// Intentionally inert; the bindings carry all updates.
        /// </summary>
        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty ConfigXmlProperty =
            DependencyProperty.Register("ConfigXml", typeof(string), typeof(ManagedDomainsControl), new PropertyMetadata(OnConfigXmlValueChanged));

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
        /// Paths resolved on the DataContext. If a name matches no property there, the binding
        /// stays unset and raises no exception.
        /// </summary>
        const string NameOfSelectedItemsXml = "SelectedItemsXml";
        const string NameOfConfigXml = "ConfigXml";

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
