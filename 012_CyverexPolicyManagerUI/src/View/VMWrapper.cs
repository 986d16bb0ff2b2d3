using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The export dialog's model: the rule tree to tick and the package name; OK collects the ticked rules.
    /// </summary>
    public class VMWrapper : VMBase
    {
        public List<RulesCheckViewModel> Items { get; set; }

        public string PackageName { get; set; }

        public Window Hwnd { get; set; }

        public HashSet<Guid> SelectedRules { get; set; }

        private static IEnumerable<RulesCheckViewModel> Ticked(IEnumerable<RulesCheckViewModel> items)
        {
            foreach (var item in items ?? Enumerable.Empty<RulesCheckViewModel>())
            {
                if (item.ItemType == TreeItemType.BRule && item.IsChecked == true)
                    yield return item;
                foreach (var child in Ticked(item.Children))
                    yield return child;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    SelectedRules = new HashSet<Guid>(Ticked(Items).Select(i => i.RuleId));
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => !string.IsNullOrWhiteSpace(PackageName) && Ticked(Items).Any());
            }
        }
    }

    /// <summary>
    /// The rule picker's model: the rule and group tree to tick (one rule, or several with Multiselect); OK
    /// collects the ticked rules with their names.
    /// </summary>
    public class VMWrapper2 : VMBase
    {
        public bool Multiselect { get; set; }

        public List<RulesCheckViewModel2> Items { get; set; }

        public string PackageName { get; set; }

        public Window Hwnd { get; set; }

        public HashSet<Guid> SelectedRules { get; set; }

        public Dictionary<Guid, string> SelectedRulesMap { get; set; }

        private static IEnumerable<RulesCheckViewModel2> Ticked(IEnumerable<RulesCheckViewModel2> items)
        {
            foreach (var item in items ?? Enumerable.Empty<RulesCheckViewModel2>())
            {
                if (item.ItemType == TreeItemType.BRule && item.IsChecked == true)
                    yield return item;
                foreach (var child in Ticked(item.Children))
                    yield return child;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    var ticked = Ticked(Items).GroupBy(i => i.RuleId).Select(g => g.First()).ToList();
                    SelectedRules = new HashSet<Guid>(ticked.Select(i => i.RuleId));
                    SelectedRulesMap = ticked.ToDictionary(i => i.RuleId, i => i.Name);
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () =>
                {
                    int count = Ticked(Items).Select(i => i.RuleId).Distinct().Count();
                    return Multiselect ? count > 0 : count == 1;
                });
            }
        }
    }
}
