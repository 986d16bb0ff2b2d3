/*
 * Gives a WPF user control two string dependency properties and binds both by name to the view
 * model reached through the DataContext, with no explicit source. The constructor wires
 * SelectedItemsXml two-way, so the view model sees every change the control makes. ConfigXml
 * receives ConfigurationXml once as a one-time snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    /// <summary>
    /// Interaction logic for ScheduleDelayedOperationsControl.xaml
    /// </summary>
    public partial class ScheduleDelayedOperationsControl : UserControl
    {
        /// <summary>
        /// These are view-model property names used as binding paths. Renaming either view-model
        /// property breaks the binding without a compile error or exception.
        /// </summary>
        private const string NameOfScaledPropertyInVm = "SelectedItemsXml";
        private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        public string SelectedItemsXml
        {
            get { return (string)GetValue(SelectedItemsXmlProperty); }
            set { SetValue(SelectedItemsXmlProperty, value); }
        }

        /// <summary>
        /// The registered name and owner type must match this class and its wrapper. Bindings and
        /// styles address the property through this registration rather than through the CLR
        /// property.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsXmlProperty = DependencyProperty.Register(
            "SelectedItemsXml",
            typeof(string),
            typeof(ScheduleDelayedOperationsControl),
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
            typeof(ScheduleDelayedOperationsControl),
            new PropertyMetadata(new PropertyChangedCallback(OnConfigXmlValueChanged)));

        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public ScheduleDelayedOperationsControl()
        {
            InitializeComponent();

            Binding bind = new Binding(NameOfScaledPropertyInVm)
                               {
                                   Mode = BindingMode.TwoWay
                               };
            SetBinding(SelectedItemsXmlProperty, bind);

            // The Binding variable is reused, which is fine because SetBinding has already taken
            // the first binding. OneTime means ConfigXml is not refreshed if ConfigurationXml
            // later changes on the same DataContext.
            bind = new Binding(NameOfConfigurationPropertyInVm)
                       {
                           Mode = BindingMode.OneTime
                       };
            SetBinding(ConfigXmlProperty, bind);
        }
    }
}
