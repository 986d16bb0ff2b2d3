using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public partial class ChangeAttributesControl : UserControl
    {
        /// <summary>
        /// Name of the Selected Item property in the Viewmmodel.
        /// </summary>
        private const string NameOfScaledPropertyInVm = "SelectedItemsXml";

        /// <summary>
        /// Name of the Configuration property in the Viewmmodel.
        /// </summary>
        private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        /// <summary>
        /// Identifies the SelectedItemsXml dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsXmlProperty =
            DependencyProperty.Register("SelectedItemsXml", typeof(string), typeof(ChangeAttributesControl),
            new PropertyMetadata(OnResultXmlValueChanged));

        /// <summary>
        /// Get or sets the SelectedItemsXml dependency property.
        /// </summary>
        public string SelectedItemsXml
        {
            get { return (string)GetValue(SelectedItemsXmlProperty); }
            // Going through SetValue lets the TwoWay binding carry the new value to the view
            // model.
            set { SetValue(SelectedItemsXmlProperty, value); }
        }

        /// <summary>
        /// The callback does nothing; value changes are handled through the binding alone.
        /// </summary>
        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Identifies the ConfigXml dependency property.
        /// </summary>
        public static readonly DependencyProperty ConfigXmlProperty =
            DependencyProperty.Register("ConfigXml", typeof(string), typeof(ChangeAttributesControl),
            new PropertyMetadata(OnConfigXmlValueChanged));

        /// <summary>
        /// Get or sets the ConfigXml dependency property.
        /// </summary>
        public string ConfigXml
        {
            get { return (string)GetValue(ConfigXmlProperty); }
            set { SetValue(ConfigXmlProperty, value); }
        }

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public ChangeAttributesControl()
        {
            // Bindings are attached after the XAML content is loaded; both take effect once a
            // DataContext is available.
            this.InitializeComponent();

            // Bind the dependency property to the property in the ViewModel.
            Binding binding = new Binding(NameOfScaledPropertyInVm)
            {
                Mode = BindingMode.TwoWay
            };
            // No source is given, so this binding resolves against the inherited DataContext, and
            // the path must match the view model's property name exactly. TwoWay pushes values set
            // on the control back to the view model.
            this.SetBinding(SelectedItemsXmlProperty, binding);

            // BIND CONFIGURATION
            binding = new Binding(NameOfConfigurationPropertyInVm)
            {
                Mode = BindingMode.OneTime
            };
            // OneTime reads the configuration only when the DataContext first resolves, so later
            // changes to it in the view model never reach ConfigXml.
            this.SetBinding(ConfigXmlProperty, binding);
        }
    }
}
