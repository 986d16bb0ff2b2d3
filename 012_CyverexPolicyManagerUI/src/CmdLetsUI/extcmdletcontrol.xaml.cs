/*
 * A user control that shows a command's parameter sets in a tab control. Whenever the tab
 * control's data context changes, it takes the control's own DataContext as the command view
 * model, keeps a reference to it, and makes the first parameter set the selected tab.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ExtCmdletControl.xaml
    /// </summary>
    public partial class ExtCmdletControl : UserControl
    {
        /// <summary>
        /// Label for the advanced section, set to a localized resource in the constructor; being a
        /// dependency property, the XAML can bind to it.
        /// </summary>
        public string AdvancedSectionName
        {
            get { return (string)GetValue(AdvancedSectionNameProperty); }
            set { SetValue(AdvancedSectionNameProperty, value); }
        }

        // Using a DependencyProperty as the backing store for AdvancedSectionName.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty AdvancedSectionNameProperty =
            DependencyProperty.Register("AdvancedSectionName", typeof(string), typeof(ExtCmdletControl), new PropertyMetadata(null));


        public ExtCmdletControl()
        {
            InitializeComponent();
            this.AdvancedSectionName = Properties.Resources.ParemeterControl_MoreParameters;
            // Hooked after InitializeComponent, so ParameterSetTabControl already exists when the
            // handler is attached.
            this.ParameterSetTabControl.DataContextChanged += ParameterSetTabControl_DataContextChanged;
        }

        /// <summary>
        /// Holds the view model last taken from DataContext; it is updated only when a non-null
        /// context arrives.
        /// </summary>
        private CommandExtViewModel currentCommandViewModel;
        private CommandExtViewModel CurrentCommandViewModel => currentCommandViewModel;

        
        /// <summary>
        /// Selecionar o parameterSet default.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ParameterSetTabControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext == null)
            {
                return;
            }

            // A non-null DataContext must be a CommandExtViewModel, or this cast throws
            // InvalidCastException.
            CommandExtViewModel commandViewModel = (CommandExtViewModel)this.DataContext;
            this.currentCommandViewModel = commandViewModel;

            // With no parameter sets there is nothing to select, so the tab control keeps whatever
            // selection it had.
            if (commandViewModel.ParameterSets.Count == 0)
            {
                return;
            }
            this.ParameterSetTabControl.SelectedItem = commandViewModel.ParameterSets[0];
        }

    }
}
