/*
 * Exposes two string dependency properties on a WPF user control and binds them in the constructor
 * to properties of whatever view model is the inherited DataContext. The selected-items XML is
 * bound two-way, so values set on the control flow back to the view model. The configuration XML
 * is read only once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    /// <summary>
    /// Interaction logic for ObjectsPerDomainsControl.xaml
    /// </summary>
    public partial class ObjectsPerDomains : UserControl
    {
        /// <summary>
        /// These strings are binding paths into the view model, not the control's property names.
        /// They must match the view-model property names exactly, because a wrong path fails
        /// silently with no exception.
        /// </summary>
        private const string NameOfScaledPropertyInVm = "SelectedItemsXml";
        private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        public string SelectedItemsXml
        {
            get { return (string)GetValue(SelectedItemsXmlProperty); }
            set { SetValue(SelectedItemsXmlProperty, value); }
        }

        /// <summary>
        /// Keep the registered name equal to the wrapper's name. XAML bindings set the value
        /// through the dependency property and bypass the wrapper's setter.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsXmlProperty = DependencyProperty.Register(
            "SelectedItemsXml",
            typeof(string),
            typeof(ObjectsPerDomains),
            new PropertyMetadata(new PropertyChangedCallback(OnResultXmlValueChanged)));

        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public string ConfigXml
        {
            get { return (string)GetValue(ConfigXmlProperty); }
            set { SetValue(ConfigXmlProperty, value); }
        }

        public static readonly DependencyProperty ConfigXmlProperty = DependencyProperty.Register(
            "ConfigXml",
            typeof(string),
            typeof(ObjectsPerDomains),
            new PropertyMetadata(new PropertyChangedCallback(OnConfigXmlValueChanged)));

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public ObjectsPerDomains()
        {
            InitializeComponent();

            Binding bind = new Binding(NameOfScaledPropertyInVm)
                               {
                                   Mode = BindingMode.TwoWay
                               };
            SetBinding(SelectedItemsXmlProperty, bind);

            // OneTime copies ConfigurationXml when the binding activates or the DataContext
            // changes. Later changes to the view-model property are not pushed to ConfigXml.
            bind = new Binding(NameOfConfigurationPropertyInVm)
                       {
                           Mode = BindingMode.OneTime
                       };
            SetBinding(ConfigXmlProperty, bind);
        }
    }
}
