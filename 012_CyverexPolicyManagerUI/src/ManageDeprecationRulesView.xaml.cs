/*
 * Represents one deprecated rule as a bindable row. Plain properties hold the rule's data,
 * computed properties turn its status and migration target into a brush and a link visibility, and
 * two commands navigate by ID through the root node. Changing the selection also notifies the
 * parent view model.
 */
using System;
using System.Windows;
using Cyverex.PolicyManager.Common;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI
{
    public class DeprecetedRuleItem : VMBase
    {
        /// <summary>
        /// Parent view model that is told of selection changes; it may be null, in which case only
        /// this item's own change is raised.
        /// </summary>
        private VMBase _parent;
        private bool _isSelected;

        public DeprecetedRuleItem(VMBase parent)
        {
            _parent = parent;
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            // The value is stored and raised even if unchanged, then the parent's parameterless
            // Notify is called so it sees the new selection.
            set
            {
                _isSelected = value;
                Notify(() => this.IsSelected);
                if (_parent != null)
                    _parent.Notify();
            }
        }

        public Guid RuleID { get; set; }
        public string MigrationRuleID { get; set; }
        public string RuleName { get; set; }
        public string RuleDescription { get; set; }
        public string StatusStr { get; set; }
        public DeprecationStatus Status { get; set; }
        public string Folder { get; set; }
        public string DeprecetedVersion { get; set; }
        public string Schedule { get; set; }
        public string EndOfLife { get; set; }
        /// <summary>
        /// A new command is built on each read; it can always execute and navigates by the rule's
        /// Guid formatted as a string.
        /// </summary>
        public RCommand GoDepricatedRule
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var rootNode = RootNode.GetRootNode();
                        rootNode.GotoRuleById(RuleID.ToString());
                    },
                    () => true);
            }
        }
        public Brush StatusBrush
        {
            get
            {
                // HasFlag is true whenever Migrated is among the set flags, so any migrated status
                // draws black and every other status draws red.
                if (Status.HasFlag(DeprecationStatus.Migrated))
                {
                    return Brushes.Black;
                }
                else
                {
                    return Brushes.Red;
                }
            }
        }
        public RCommand GoMigrationRule
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var rootNode = RootNode.GetRootNode();
                        rootNode.GotoRuleById(MigrationRuleID);
                    },
                    () => true);
            }
        }
        public Visibility ShowGoMigrationLink
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(MigrationRuleID))
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
    }
}
