/*
 * Hosts the new-rule wizard window, which calls SilentMove on its view model once loaded if
 * StartWithFilters is set, and defines two VMBase-derived data classes: a rule description with
 * target lists and follow-up commands, and a checkable item that notifies when toggled.
 */
using Cyverex.CommonUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for NewRuleWizard.xaml
    /// </summary>
    public partial class NewRuleWizard : Window
    {
        public NewRuleWizard()
        {
            InitializeComponent();

            // The check waits for Loaded so it reads whatever DataContext holds once the window is
            // shown, not during construction.
            this.Loaded += NewRuleWizard_Loaded;
        }

        void NewRuleWizard_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext is cast directly, so it must be a NewRuleWizardViewModel; null or any
            // other type throws here.
            if (((NewRuleWizardViewModel)DataContext).StartWithFilters)
            {
                ((NewRuleWizardViewModel)DataContext).SilentMove();
            }
        }
    }

    public class RuleItem : VMBase
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string AltNames { get; set; }
        public string Description { get; set; }
        public string TargetSystem { get; set; }

        public List<string> TargetSystems { get; set; }

        public List<string> TargetObjects { get; set; }
        public List<string> TargetCapabilites { get; set; }

        public List<PolicyManager.Common.CmdLetCommand> PostCommands { get; set; }
        public int SortOrder { get; set; }
        public Guid DesiredOutput { get; set; }
    }

    public class CheckItems : VMBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            // Notify runs on every assignment, even when the new value equals the current one.
            set
            {
                _isChecked = value;
                Notify("");
            }
        }
    }
}
