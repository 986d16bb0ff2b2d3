/*
 * Exposes two string dependency properties and binds them in code to DataContext properties with
 * fixed names, so a view model only has to supply those names. Both change callbacks are empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for WorkItemNotificationCtrl.xaml
    /// </summary>
    public partial class WorkItemNotificationCtrl : UserControl
    {
        /// <summary>
        /// These are binding paths on the DataContext. The first also serves as the registered name
        /// of the SelectedItemsXml dependency property.
        /// </summary>
        const string NameOfScaledPropertyInVm = "SelectedItemsXml";
        const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        public static readonly DependencyProperty SelectedItemsXmlProperty =
                              DependencyProperty.Register(NameOfScaledPropertyInVm, typeof(string), typeof(WorkItemNotificationCtrl),
                              new PropertyMetadata(OnResultXmlValueChanged));


        public string SelectedItemsXml
        {
            get { return (string)GetValue(SelectedItemsXmlProperty); }
            set { SetValue(SelectedItemsXmlProperty, value); }
        }

        static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }



        public static readonly DependencyProperty ConfigXmlProperty =
                              DependencyProperty.Register("ConfigXml", typeof(string), typeof(WorkItemNotificationCtrl),
                              new PropertyMetadata(OnConfigXmlValueChanged));


        public string ConfigXml
        {
            get { return (string)GetValue(ConfigXmlProperty); }
            set { SetValue(ConfigXmlProperty, value); }
        }

        static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        #region Ctor
        public WorkItemNotificationCtrl()
        {
            InitializeComponent();

            // TwoWay lets edits to SelectedItemsXml flow back to the view model's SelectedItemsXml
            // property.
            var setn = new Binding(NameOfScaledPropertyInVm);
            setn.Mode = System.Windows.Data.BindingMode.TwoWay;
            this.SetBinding(SelectedItemsXmlProperty, setn);

            setn = new Binding(NameOfConfigurationPropertyInVm);
            // OneTime reads ConfigurationXml once, when the binding first resolves against a
            // DataContext. Later changes in the view model do not reach ConfigXml.
            setn.Mode = System.Windows.Data.BindingMode.OneTime;
            this.SetBinding(ConfigXmlProperty, setn);
        }

        #endregion

    }
}
