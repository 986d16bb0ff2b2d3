/*
 * Gives the control two string dependency properties and binds them to same-named properties of
 * its DataContext. SelectedItemsXml uses a two-way binding, so values set through the control are
 * written back to the source. ConfigXml is taken from the source once. Both bindings are attached
 * in the constructor after the XAML is loaded, and they target the control itself rather than a
 * child element.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaktionslogik für WorkdayAttributeMappingControl.xaml
    /// </summary>
    public partial class WorkdayAttributeMappingControl : UserControl
    {
        public WorkdayAttributeMappingControl()
        {
            InitializeComponent();

            // No Source is given, so the binding follows the control's DataContext; setting
            // DataContext on this control redirects both bindings.
            System.Windows.Data.Binding binding1 = new System.Windows.Data.Binding(NameOfSelectedItemsXml)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay
            };
            SetBinding(SelectedItemsXmlProperty, binding1);


            // Being OneTime, later source updates are not reflected here unless the DataContext is
            // replaced, which makes the binding read the value again.
            System.Windows.Data.Binding binding2 = new System.Windows.Data.Binding(NameOfConfigXml)
            {
                Mode = System.Windows.Data.BindingMode.OneTime
            };
            SetBinding(ConfigXmlProperty, binding2);
        }
        #region SelectedItemsXml

        /// <summary>
        ///     SelectedItemsXml Dependency Property
        /// </summary>
        public static readonly System.Windows.DependencyProperty SelectedItemsXmlProperty =
            System.Windows.DependencyProperty.Register("SelectedItemsXml", typeof(string), typeof(WorkdayAttributeMappingControl),
                    new System.Windows.PropertyMetadata(
                        new System.Windows.PropertyChangedCallback(OnResultXmlValueChanged)));

        /// <summary>
        /// Renaming this value without renaming the view-model property leaves SelectedItemsXml
        /// unbound, with no exception.
        /// </summary>
        private const string NameOfSelectedItemsXml = "SelectedItemsXml";


        /// <summary>
        ///     Gets or sets the SelectedItemsXml property.
        /// </summary>
        public string SelectedItemsXml
        {
            get { return (string)GetValue(SelectedItemsXmlProperty); }

            set { SetValue(SelectedItemsXmlProperty, value); }
        }

        /// <summary>
        ///     Handles changes to the SelectedItemsXml property.
        /// </summary>
        private static void OnResultXmlValueChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
        }


        #region ConfigXml

        /// <summary>
        ///     ConfigXml Dependency Property
        /// </summary>
        public static readonly System.Windows.DependencyProperty ConfigXmlProperty =
            System.Windows.DependencyProperty.Register("ConfigXml", typeof(string), typeof(WorkdayAttributeMappingControl),
                    new System.Windows.PropertyMetadata(
                        new System.Windows.PropertyChangedCallback(OnConfigXmlValueChanged)));

        /// <summary>
        /// This is the source path for the ConfigXml binding, so it must match the data context's
        /// property name.
        /// </summary>
        private const string NameOfConfigXml = "ConfigXml";

        /// <summary>
        ///     Gets or sets the ConfigXml property.
        /// </summary>
        public string ConfigXml
        {
            // Returns null until the one-time binding or a caller supplies a value, because no
            // default is registered.
            get { return (string)GetValue(ConfigXmlProperty); }

            // XAML and bindings write through SetValue rather than this setter, so side effects
            // belong in the change callback, not here.
            set { SetValue(ConfigXmlProperty, value); }
        }

        /// <summary>
        ///     Handles changes to the ConfigXml property.
        /// </summary>
        private static void OnConfigXmlValueChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #endregion
    }
}
