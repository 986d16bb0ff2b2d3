/*
 * A WPF user control with one string dependency property, ConfiguredOptionName, whose default is
 * "---" until a binding or caller sets it. The control's layout and markup come from
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;


namespace Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy
{   
    public partial class MustContainPwdControl : UserControl
    {
        /// <summary>
        /// AffectsMeasure makes each change of the name start a new measure pass, so the control
        /// can resize to fit a longer or shorter text.
        /// </summary>
        public static readonly DependencyProperty ConfiguredOptionNameProperty =
          DependencyProperty.Register("ConfiguredOptionName", typeof(string), typeof(MustContainPwdControl),
           new FrameworkPropertyMetadata("---", FrameworkPropertyMetadataOptions.AffectsMeasure));
        public string ConfiguredOptionName
        {
            get { return (string)GetValue(ConfiguredOptionNameProperty); }
            set { SetValue(ConfiguredOptionNameProperty, value); }
        }

        public MustContainPwdControl()
        {
            InitializeComponent();
        }
    }
}
