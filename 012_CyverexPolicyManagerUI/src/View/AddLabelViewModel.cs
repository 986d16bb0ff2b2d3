/*
 * Drives a dialog that picks a label for a policy object passed in as the parent view model:
 * either an existing label or a newly typed name. The constructor gathers the parent's labels
 * through GetAllLabel. It starts in new-label mode when there are none and otherwise preselects
 * the first. The OK command, enabled by CanShowOKCommand, writes the choice to ResultLabel and
 * closes the window with a true dialog result. A new name that matches an existing label, ignoring
 * case, shows a warning and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.View
{
    public class AddLabelViewModel : VMBase
    {
        /// <summary>
        /// Held as object and type-tested in GetAllLabel, because its type decides where labels are
        /// read from.
        /// </summary>
        private Object _parentVm = null;

        public AddLabelViewModel(Object parentVm, System.Windows.Window thisWnd)
        {
            _parentVm = parentVm;
            Hwnd = thisWnd;
            // Labels is non-null from here on, since GetAllLabel returns an empty list rather than
            // null.
            this.Labels = this.GetAllLabel();
            if ((this.Labels.Count == 0))
            {
                this.Mode = LabelCreatingMode.NewLabel;
                this.Notify("");
            }
            else
            {
                // Labels come back sorted, so the alphabetically first one is preselected.
                this.Selectedlabel = this.Labels[0];
            }
        }

        public System.Windows.Window Hwnd
        {
            get;
            set;
        }

        public LabelCreatingMode Mode
        {
            get;
            set;
        }

        public string NewLabelName
        {
            get;
            set;
        }

        public List<string> Labels
        {
            get;
            set;
        }

        public string Selectedlabel
        {
            get;
            set;
        }

        public string ResultLabel
        {
            get;
            set;
        }

        /// <summary>
        /// Reads labels from a query policy's RulesObject, from a group policy's GroupRootObject,
        /// or else from the first BusinessRules child of the root node. It sorts them with the
        /// default string comparer; a missing source, a null set or an empty set all give an empty
        /// list. OK calls it again so that a new name is checked against the labels current at that
        /// moment.
        /// </summary>
        private List<string> GetAllLabel()
        {
            HashSet<string> lst = new HashSet<string>();
            if ((_parentVm is PSQueryPolicy) && ((PSQueryPolicy)_parentVm).RulesObject != null)
                lst = ((PSQueryPolicy)_parentVm).RulesObject.GetAllLabels();
            else if (_parentVm is PSGroupPolicy)
                lst = ((PSGroupPolicy)_parentVm).GroupRootObject.GetAllLabels();
            else
            {

                RootNode hRoot = RootNode.GetRootNode();
                if (hRoot != null && hRoot.Children != null)
                {
                    var target = hRoot.Children.OfType<BusinessRules>().Select((i) =>
                   {
                          return i; 
 
                   }).FirstOrDefault(); ;
                    if (target != null)
                        lst = target.GetAllLabels();
                } 
            }

            if ((lst == null || lst.Count == 0))
                return new List<string>();
            return lst.OrderBy((q) =>
            {
                return q;
            }).ToList();
        }

        public bool ModifyMode
        {
            get;
            set;
        }

        public string Title
        {
            get
            {
                if (ModifyMode) return Properties.Resources.Command_MoveRule;
                return Properties.Resources.AddLabel_Title;
            }
        }

        public bool AUMode
        {
            get;
            set;
        }
        public bool RbChangeEnabled
        {
            // While AUMode is set, the controls that switch between new and existing label are
            // disabled.
            get { return !AUMode; }
        }

        /// <summary>
        /// In new-label mode a name with at least one non-whitespace character is required; in any
        /// other mode the selected label must be non-whitespace.
        /// </summary>
        public bool CanShowOKCommand()
        {
            if ((this.Mode == LabelCreatingMode.NewLabel))
            {
                return ((this.NewLabelName != null) && !String.IsNullOrWhiteSpace(this.NewLabelName));
            }
            return !String.IsNullOrWhiteSpace(this.Selectedlabel);
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Cleared first so that an early return leaves no stale value behind.
                    this.ResultLabel = String.Empty;
                    if ((this.Mode == LabelCreatingMode.SelectExisting))
                    {
                        if ((this.Selectedlabel == null))
                        {
                            return;
                        }
                        else
                        {
                            this.ResultLabel = this.Selectedlabel;
                        }
                    }
                    else
                    {
                        List<String> allExistingLabels = GetAllLabel();
                        // Example: " Alpha " is trimmed to "Alpha"; with an existing label
                        // "alpha", the ordinal ignore-case compare finds index 0, so the warning
                        // is shown and nothing is stored.
                        string newLabel = (NewLabelName ?? "").Trim();
                        int saveIndex = allExistingLabels.FindIndex(x =>
                        {
                            return System.StringComparer.OrdinalIgnoreCase.Compare(x, newLabel)==0;
                        });
                        if (saveIndex != -1)
                        {
                            string msg = String.Format(Properties.Resources.LabelIsAlreadyExists, newLabel);
                            CommonUI.Dialogs.FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Warning, Properties.Resources.MessageBoxCaption, msg);
                            return;
                        }
                        this.ResultLabel = newLabel;
                    }

                    // Reached only after ResultLabel holds the selected or the new label.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                },
           () =>
           {
               return this.CanShowOKCommand();
           });
            }
        }



    }

}
