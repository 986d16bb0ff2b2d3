/*
 * Gives the control two string dependency properties and binds them to its DataContext.
 * SelectedItemsXml is bound two-way to a source property of the same name, so edits flow back to
 * the data context. ConfigXml is bound one-time to a source property named ConfigurationXml, so
 * the names on the two sides differ. The XAML is loaded before either binding is attached.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    /// <summary>
    /// Interaktionslogik für ObjectIdDisplayNameControl.xaml
    /// </summary>
    public partial class ObjectIdDisplayNameControl : UserControl
    {
        public ObjectIdDisplayNameControl()
        {
            InitializeComponent();

            // Without a Source, the path is looked up on the DataContext, so a control placed
            // under a view model binds to that view model's property.
            System.Windows.Data.Binding binding1 = new System.Windows.Data.Binding(NameOfScaledPropertyInVm)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay
            };
            SetBinding(SelectedItemsXmlProperty, binding1);


            // The path here is ConfigurationXml, not ConfigXml, so the data context must expose a
            // property with that name. Being OneTime, the value is taken once per DataContext.
            System.Windows.Data.Binding binding2 = new System.Windows.Data.Binding(NameOfConfigurationPropertyInVm)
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
            System.Windows.DependencyProperty.Register("SelectedItemsXml", typeof(string), typeof(ObjectIdDisplayNameControl),
                    new System.Windows.PropertyMetadata(
                        new System.Windows.PropertyChangedCallback(OnResultXmlValueChanged)));

        /// <summary>
        /// The binding path for SelectedItemsXml must match the data context's property exactly; a
        /// mismatch only fails silently.
        /// </summary>
        private const string NameOfScaledPropertyInVm = "SelectedItemsXml";


        /// <summary>
        ///     Gets or sets the SelectedItemsXml property.
        /// </summary>
        public string SelectedItemsXml
        {
            // The property was registered with type string and no default, so the cast yields null
            // until a value arrives.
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
            System.Windows.DependencyProperty.Register("ConfigXml", typeof(string), typeof(ObjectIdDisplayNameControl),
                    new System.Windows.PropertyMetadata(
                        new System.Windows.PropertyChangedCallback(OnConfigXmlValueChanged)));

        /// <summary>
        /// The target dependency property keeps the name ConfigXml; only the source path uses this
        /// name.
        /// </summary>
        private const string NameOfConfigurationPropertyInVm = "ConfigurationXml";

        /// <summary>
        ///     Gets or sets the ConfigXml property.
        /// </summary>
        public string ConfigXml
        {
            // No default value is registered, so this returns null until the one-time binding
            // supplies a value.
            get { return (string)GetValue(ConfigXmlProperty); }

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
