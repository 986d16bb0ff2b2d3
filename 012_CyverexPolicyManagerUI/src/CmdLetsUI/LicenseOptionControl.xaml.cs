/*
 * A WPF user control that exposes a string dependency property, ConfigXml. Unlike
 * AdminConsentControl, its constructor sets up no binding, so the value comes only from the XAML
 * that uses the control or from code that sets it.
 */
using System.Windows;
using System.Windows.Controls;
using Cyverex.PolicyManager.Common.Contracts;
using Cyverex.PolicyManager.Common;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public partial class LicenseOptionControl : UserControl
    {
        /// <summary>
        /// Registered under the name "ConfigXml" with this control as owner, so a XAML binding to
        /// ConfigXml on this control resolves to this property.
        /// </summary>
        public static readonly DependencyProperty ConfigXmlProperty = DependencyProperty.Register("ConfigXml", typeof(string), typeof(LicenseOptionControl), new PropertyMetadata(new PropertyChangedCallback(OnConfigXmlValueChanged)));


        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }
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
        public LicenseOptionControl()
        {
            InitializeComponent();
        }
    }
}
