/*
 * Wraps one Workday attribute mapping record for editing in the list owned by
 * WorkdayAttributeMappingVM. Getters read straight from the wrapped WorkdayAttributeMappingData.
 * Setters write back to it, raise a change notification and then have the owner re-serialize every
 * row through Update. A row whose Id is Guid.Empty is treated as read-only and shows no remove
 * button. Other rows remove themselves through the owner's RemoveItem once the user confirms.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common.Workday;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class WorkdayAttributeMappingNode : VMBase
    {
        public WorkdayAttributeMappingVM RootVM { get; set; }

        public WorkdayAttributeMappingData WorkdayAttributeMapping { get; set; }
        public WorkdayAttributeMappingNode(WorkdayAttributeMappingVM parentVm, WorkdayAttributeMappingData workdayAttributeMapping)
        {
            RootVM = parentVm;
            WorkdayAttributeMapping = workdayAttributeMapping;
        }

        public bool IsReadonly
        {
            get => Id == Guid.Empty;
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the button keeps its layout space even when it is not
        /// shown.
        /// </summary>
        public Visibility RemoveButtonVisibility => Id == Guid.Empty ? Visibility.Hidden : Visibility.Visible;

        public Guid Id
        {
            get => WorkdayAttributeMapping.Id;
        }

        public string XPath
        {
            get => WorkdayAttributeMapping.XPath;
            set
            {
                // The wrapped record is written before Update runs because Update rebuilds
                // SelectedItemsXml by reading these properties from every row.
                WorkdayAttributeMapping.XPath = value; Notify(() => (XPath));
                if (RootVM != null)
                {
                    RootVM.Update();
                }

            }
        }

        public string FieldName
        {
            get => WorkdayAttributeMapping.FieldName;
            set
            {
                WorkdayAttributeMapping.FieldName = value; Notify(() => (FieldName));
                if (RootVM != null)
                {
                    RootVM.Update();
                }
            }
        }

        public string Alias
        {
            get => WorkdayAttributeMapping.Alias;
            set
            {
                WorkdayAttributeMapping.Alias = value; Notify(() => Alias);
                if (RootVM != null)
                {
                    RootVM.Update();
                }
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                return new RCommand(
                    () => {
                        // Any answer other than Yes cancels the removal; RootVM.Hwnd is passed as
                        // the dialog's owner window.
                        if (FlatMessageBoxViewModel.ShowQuestion(RootVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDeleteSharedFolder) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        // RemoveItem matches on Id, so the owner drops every row sharing this
                        // node's Id and then re-serializes and refreshes the list.
                        if (RootVM != null)
                            RootVM.RemoveItem(Id);
                    },
                    () => true);
            }
        }
    }
}
