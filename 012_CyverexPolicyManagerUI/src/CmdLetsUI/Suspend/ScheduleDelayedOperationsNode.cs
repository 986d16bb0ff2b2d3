/*
 * Models one row of the scheduled-operations list around a ScheduleDelayedOperationsJson object
 * that the parent view model also serializes. Setters write straight into that shared object and
 * then call RootVM.Update so the parent's JSON follows. The row builds display text: the operation
 * name from a static map, a short details summary chosen by operation type, and the schedule modes
 * offered (custom scripts get an extra run-before-suspend choice). Delete, up and down commands
 * hand the list change to the parent, which owns the order, and then raise this row's own
 * notifications. The change command reopens the operation dialog with this row's Data and replaces
 * only its OperationDetails.
 */
using Cyverex.PolicyManager.Common.Suspend;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Cyverex.PolicyDefinitions;
using System.Security.Principal;
using System.Windows;
using Cyverex.PolicyManager.Common;
using System.DirectoryServices.AccountManagement;
using Cyverex.WPFBaseDialog;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public class ScheduleDelayedOperationsNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Display names for each operation. Any operation missing from this map is shown as
        /// "Unknown" by the Operation property.
        /// </summary>
        public static Dictionary<ScheduleDelayedOperationsEnum, string> DicOperationToName = new Dictionary<ScheduleDelayedOperationsEnum, string>() {
            { ScheduleDelayedOperationsEnum.MoveADObject, "Relocate Object to OU" },
            { ScheduleDelayedOperationsEnum.DeleteADObject, "Delete AD object" },
            { ScheduleDelayedOperationsEnum.CustomScript, "Custom Script" },
            { ScheduleDelayedOperationsEnum.MoveAzureObject, "Relocate to AU" },
            { ScheduleDelayedOperationsEnum.RemoveLicense, "Remove or replace license" },
            { ScheduleDelayedOperationsEnum.ConvertToSharedMailbox, "Convert to Shared Mailbox" },
            {ScheduleDelayedOperationsEnum.PutOnLitigationHold, "Put on litigation hold" },
            {ScheduleDelayedOperationsEnum.DeleteAzureObject, "Delete Azure object" },
        };

        /// <summary>
        /// Only custom scripts get this list, which adds RunImmediatelyBefore in front of the four
        /// modes in _changeModeList.
        /// </summary>
        private static List<KeyValuePair<String, ScheduleDelayedOperationsBehaviourEnum>> _changeModeListScript = new List<KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>>()
        {
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Run immediately before suspend", ScheduleDelayedOperationsBehaviourEnum.RunImmediatelyBefore),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Run immediately after suspend", ScheduleDelayedOperationsBehaviourEnum.RunImmediately),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Delayed execution after suspend", ScheduleDelayedOperationsBehaviourEnum.DelayedExecutionAfterSuspend),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Run immediately (Skip on suspend error)", ScheduleDelayedOperationsBehaviourEnum.RunImmediatelyIfNoErrors),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Delayed execution after suspend (Skip on suspend error)", ScheduleDelayedOperationsBehaviourEnum.DelayedExecutionAfterSuspendIfNoErrors),
        };

        private static List<KeyValuePair<String, ScheduleDelayedOperationsBehaviourEnum>> _changeModeList = new List<KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>>()
        {
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Run immediately after suspend", ScheduleDelayedOperationsBehaviourEnum.RunImmediately),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Delayed execution after suspend", ScheduleDelayedOperationsBehaviourEnum.DelayedExecutionAfterSuspend),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Run immediately (Skip on suspend error)", ScheduleDelayedOperationsBehaviourEnum.RunImmediatelyIfNoErrors),
            new KeyValuePair<string, ScheduleDelayedOperationsBehaviourEnum>("Delayed execution after suspend (Skip on suspend error)", ScheduleDelayedOperationsBehaviourEnum.DelayedExecutionAfterSuspendIfNoErrors),
        };

        /// <summary>
        /// Assigned only in the constructor, so the Id stays stable for the parent's lookups. The
        /// parent collects this same instance in Update.
        /// </summary>
        private ScheduleDelayedOperationsJson _data;
        public ScheduleDelayedOperationsJson Data
        {
            get
            {
                return _data;
            }
        }

        /// <summary>
        /// XmlIgnore keeps the back-reference to the parent out of XML serialization.
        /// </summary>
        [XmlIgnoreAttribute]
        public ScheduleDelayedOperationsControlVM RootVM { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public List<KeyValuePair<String, ScheduleDelayedOperationsBehaviourEnum>> ScheduleModeList
        {
            get
            {
                if (Data.Operation == ScheduleDelayedOperationsEnum.CustomScript)
                    return _changeModeListScript;

                return _changeModeList;
            }
        }

        public ScheduleDelayedOperationsNode(ScheduleDelayedOperationsControlVM rootVM, ScheduleDelayedOperationsJson data)
        {
            RootVM = rootVM;
            _data = data;
        }

        public string Operation
        {
            get
            {
                try
                {
                    // An unmapped operation throws KeyNotFoundException, which is caught so that
                    // "Unknown" is returned.
                    return DicOperationToName[_data.Operation];
                }
                catch (Exception)
                {
                }
                return "Unknown";
            }
        }

        /// <summary>
        /// Each branch expects the matching sub-object in OperationDetails to be present. The !
        /// operator does no runtime check, so a missing sub-object throws NullReferenceException.
        /// </summary>
        public string Details
        {
            get
            {
                if (_data.Operation == ScheduleDelayedOperationsEnum.DeleteADObject)
                {
                    // Values other than Delete and DeletePermenantly show no text.
                    if (_data.OperationDetails!.DeleteADObjectScheduledOperation!.DeleteRelated365Object == DeleteRelatedMS365AccountEnum.Delete)
                    {
                        return "Related synced object: Delete";
                    }
                    else if( _data.OperationDetails!.DeleteADObjectScheduledOperation!.DeleteRelated365Object == DeleteRelatedMS365AccountEnum.DeletePermenantly)
                    {
                        return "Related synced object: Delete Permanently";
                    }

                    return string.Empty;
                } else if (_data.Operation == ScheduleDelayedOperationsEnum.RemoveLicense)
                {
                    // A blank replacement SKU shows nothing, so the row reads as a plain removal.
                    if (string.IsNullOrWhiteSpace(_data.OperationDetails!.RemoveLicenseScheduledOperation!.ReplaceSkuIds))
                        return string.Empty;

                    return $"Replacement license SKU: { _data.OperationDetails!.RemoveLicenseScheduledOperation!.ReplaceSkuIds}";
                }
                else if (_data.Operation == ScheduleDelayedOperationsEnum.ConvertToSharedMailbox)
                {
                    return string.Empty;
                }
                else if (_data.Operation == ScheduleDelayedOperationsEnum.PutOnLitigationHold)
                {
                    // A duration of 0 means indefinite. For example, 30 shows "Litigation hold
                    // duration: 30".
                    if (_data.OperationDetails!.PutOnLitigationHoldScheduledOperation!.LitigationHoldDurationDays == 0)
                    {
                        return "Indefinitely";

                    }

                    return $"Litigation hold duration: {_data.OperationDetails!.PutOnLitigationHoldScheduledOperation!.LitigationHoldDurationDays}";
                }
                else if (_data.Operation == ScheduleDelayedOperationsEnum.MoveAzureObject)
                {
                    // An expression with no picked object counts as configured. When an object is
                    // picked, its display name is shown instead.
                    if (_data.OperationDetails!.MoveAzureObjectScheduledOperation!.Object == null && !string.IsNullOrWhiteSpace(_data.OperationDetails!.MoveAzureObjectScheduledOperation!.Expression))
                        return "<Configured>";
                    
                    if (_data.OperationDetails!.MoveAzureObjectScheduledOperation!.Object == null)
                        return string.Empty;

                    return _data.OperationDetails!.MoveAzureObjectScheduledOperation!.Object?.DisplayName;
                }
                else if (_data.Operation == ScheduleDelayedOperationsEnum.DeleteAzureObject)
                {
                    // Only the permanent-delete flag is shown; a normal delete shows no text.
                    if (!_data.OperationDetails!.DeleteAzureObjectScheduledOperation!.DeleteFromRecycleBin)
                        return string.Empty;

                    return "Delete Permanently (Skips Microsoft 365 Recycle Bin)";
                }
                else if (_data.Operation == ScheduleDelayedOperationsEnum.CustomScript)
                {
                    // If either script is non-blank, the row shows "<Configured>".
                    if (string.IsNullOrWhiteSpace(_data.OperationDetails!.CustomScriptScheduledOperation!.SuspendScript) &&
                        string.IsNullOrWhiteSpace(_data.OperationDetails!.CustomScriptScheduledOperation!.UndoSuspendScript))
                       return string.Empty;

                    return "<Configured>";
                }
                else if (_data.Operation == ScheduleDelayedOperationsEnum.MoveADObject)
                {
                    bool isConfigured = false;
                    // A single mapping whose target has type "ou" (compared case-insensitively)
                    // shows the string GetCanonicalNameForDnS returns for its Source. ObjectsMap
                    // is expected to be non-null.
                    if (_data.OperationDetails!.MoveADObjectScheduledOperation!.ObjectsMap.Count == 1)
                    {
                        var first = _data.OperationDetails!.MoveADObjectScheduledOperation!.ObjectsMap.First();
                        if (!string.IsNullOrWhiteSpace(first.Value.Id))
                        {
                            first = _data.OperationDetails!.MoveADObjectScheduledOperation!.ObjectsMap.First();
                            var dirQObject = first.Value;

                            if (string.Compare(dirQObject.Type, "ou", true) == 0)
                            {
                                return DNPathHelpers.GetCanonicalNameForDnS(dirQObject.Source, out string dn, out string cannDn);
                            }
                        }
                    }

                    // In every other case, any mapping with a non-blank Id counts as configured.
                    // Examples are one mapping to a non-OU target, or several mappings.
                    if (_data.OperationDetails!.MoveADObjectScheduledOperation!.ObjectsMap.Count > 0)
                    {
                        foreach (var ite in _data.OperationDetails!.MoveADObjectScheduledOperation!.ObjectsMap)
                        {
                            if (!string.IsNullOrWhiteSpace(ite.Value.Id))
                            {
                                isConfigured = true;
                                break;
                            }
                        }
                    }

                    if (!isConfigured)
                        return string.Empty;

                    return "<Configured>";
                }

                // Operations without a branch above show no details.
                return string.Empty;
            }
        }

        public ScheduleDelayedOperationsBehaviourEnum ScheduleMode
        {
            get
            {
                return _data.ScheduleMode;
            }
            set
            {
                // Setting the same value skips both the notifications and the re-serialization.
                if (_data.ScheduleMode != value)
                {
                    _data.ScheduleMode = value;
                    OnNotifyPropertyChanged("ScheduleMode");
                    // DelayControlVisibility depends on the mode, so bindings must re-read it.
                    OnNotifyPropertyChanged("DelayControlVisibility");
                    // Passing true re-serializes the shared data without refreshing the parent's
                    // view.
                    RootVM.Update(true);
                }
            }
        }

        public Visibility DelayControlVisibility
        {
            get
            {
                // The three immediate modes hide the delay input. Both delayed modes show it.
                if (_data.ScheduleMode == ScheduleDelayedOperationsBehaviourEnum.RunImmediately ||
                    _data.ScheduleMode == ScheduleDelayedOperationsBehaviourEnum.RunImmediatelyIfNoErrors ||
                    _data.ScheduleMode == ScheduleDelayedOperationsBehaviourEnum.RunImmediatelyBefore)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public float DelayInDays
        {
            get
            {
                return _data.DelayInDays;
            }
            set
            {
                // Unlike ScheduleMode, no change notification is raised here. The parent only
                // re-serializes.
                if (_data.DelayInDays != value)
                {
                    _data.DelayInDays = value;

                    RootVM.Update(true);
                }
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Any answer other than Yes keeps the row.
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDelete) != MessageBoxResult.Yes)
                        return;

                    // The parent removes the row by Id and calls Update, which refreshes the list
                    // view.
                    RootVM.RemoveItem(_data.Id);
                    OnNotifyPropertyChanged("DeleteCommand");
                }, () =>
                {
                    return true;
                });
            }
        }

        public Visibility UpCommandVisibility
        {
            get
            {
                // Hidden rather than Collapsed, so the button keeps its space and the row layout
                // stays aligned.
                if (!RootVM.CanUp(_data.Id))
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        public Visibility DownCommandVisibility
        {
            get
            {
                if (!RootVM.CanDown(_data.Id))
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        public ICommand UpCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // The parent swaps the row and refreshes the view. This row then notifies its
                    // own command and visibility properties so its arrows are evaluated again.
                    RootVM.UpItem(_data.Id);
                    OnNotifyPropertyChanged("UpCommand");
                    OnNotifyPropertyChanged("DownCommand");
                    OnNotifyPropertyChanged("UpCommandVisibility");
                    OnNotifyPropertyChanged("DownCommandVisibility");
                }, () =>
                {
                    return RootVM.CanUp(_data.Id);
                });
            }
        }

        public ICommand DownCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    RootVM.DownItem(_data.Id);
                    OnNotifyPropertyChanged("UpCommand");
                    OnNotifyPropertyChanged("DownCommand");
                    OnNotifyPropertyChanged("UpCommandVisibility");
                    OnNotifyPropertyChanged("DownCommandVisibility");
                }, () =>
                {
                    return RootVM.CanDown(_data.Id);
                });
            }
        }

        public ICommand ChangeCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    var dlg = new ScheduledOperationDlg();
                    // The existing Data is passed in so the dialog can show the current settings.
                    var vm = new ScheduledOperationVM(RootVM, Data)
                    {
                        Hwnd = dlg,
                    };

                    dlg.Owner = RootNode.GetRootNode().Hwnd;
                    dlg.DataContext = vm;
                    // A cancelled dialog leaves the current details unchanged.
                    if (dlg.ShowDialog() != true)
                        return;

                    ScheduledOperationDetails opDetails = vm.GetOperationDetails();

                    // Only OperationDetails is replaced. The Id, ScheduleMode, DelayInDays and
                    // Operation stay as they were, and Update re-serializes the list.
                    _data.OperationDetails = opDetails;
                    RootVM.Update();
                    OnNotifyPropertyChanged("ChangeCommand");
                }, () =>
                {
                    return true;
                });
            }
        }
    }
}
