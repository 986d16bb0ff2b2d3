/*
 * A WPF user control that exposes a string dependency property, ConfigXml, and fills it once from
 * the "ConfigurationXml" property of whatever DataContext the control receives. The constructor
 * loads the XAML first and then attaches that binding, so nothing else has to be wired up by the
 * caller.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Cyverex.PolicyManager.Common.Contracts;
using Cyverex.PolicyManager.Common;
using Cyverex.CommonUI.Dialogs;
using Xceed.Wpf.Toolkit;
using System.Security.Policy;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public partial class AdminConsentControl : UserControl
    {
        /// <summary>
        /// Binding path used in the constructor; it must match the view model's property name
        /// exactly, or WPF leaves ConfigXml unset and only reports a binding trace error.
        /// </summary>
        private const String NameOfConfigurationPropertyInVm = "ConfigurationXml";

        public static readonly DependencyProperty ConfigXmlProperty = DependencyProperty.Register("ConfigXml", typeof(string), typeof(AdminConsentControl), new PropertyMetadata(new PropertyChangedCallback(OnConfigXmlValueChanged)));


        private static void OnResultXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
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


        private static void OnConfigXmlValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        public AdminConsentControl()
        {
            InitializeComponent();

            // OneTime reads the source value once, when a DataContext is available. Later changes
            // on the view model are not picked up, and values written to ConfigXml never flow back
            // to the view model.
            var b = new Binding(NameOfConfigurationPropertyInVm)
            {
                Mode = BindingMode.OneTime
            };
            SetBinding(ConfigXmlProperty, b);
        }
    }
}
