/*
 * Backs a dialog that lists runbook rules by id and name and lets the user pick one. The
 * constructor narrows the root node's cached rule list to the given ids. OK stays disabled until
 * SelectedRunbook is no longer Guid.Empty, then sets the window's DialogResult to true and closes
 * it, so Hwnd must be set before OK runs.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy;
using System.Collections;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.RunbookTemplateWizard
{
    internal class NavigateToRunbookDlgVM : VMBase
    {

        ObservableCollection<KeyValuePair<Guid, string>> _values;
        public ObservableCollection<KeyValuePair<Guid,string>> Values { get { return _values; } }

        public Window Hwnd { get;  set; }

        public Guid SelectedRunbook { get; set; }
        public NavigateToRunbookDlgVM(List<Guid> runbooks)
        {
            _values = new ObservableCollection<KeyValuePair<Guid, string>>();
            // Ids with no matching cached rule add no entry. Entries keep the cache's order rather
            // than the order of runbooks, and a repeated id in runbooks adds no second entry.
            foreach (var r in ((IEnumerable<PSQueryPolicyRule>)RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager)).
                Where((r) => { return runbooks.Contains(r.RuleId);}).ToList())
            {
                _values.Add(new KeyValuePair<Guid, string>(r.RuleId, r.Name));
            }
        }
        public ICommand OKCommand
        {
            get
            {
                // Each get builds a new command object. Its can-execute check reads
                // SelectedRunbook at the moment it is asked.
                return new RCommand(() => { Hwnd.DialogResult = true; Hwnd.Close(); }, () => { return SelectedRunbook != Guid.Empty; });
            }
        }

    }
}
