/*
 * Keeps a bindable list of identity objects (users, groups and the like) that can be grown through
 * an object-picker dialog and shrunk on confirmation. Each change is pushed to a parent view
 * model. SID entries get readable account names, which are cached in the shared
 * RootNode.SidToDisplayName map so each SID is translated at most once. The caller's List is held
 * by reference and kept in step with an observable copy that the view binds to. Adding loads
 * extensions and commands on a worker task, then opens the picker on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.CommonUI;
using System.Windows;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using System.Windows.Input;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common;
using System.Windows.Controls;
using System.Security.Principal;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.DB;
using System.Threading.Tasks;
using Cyverex.Auth;
using Cyverex.PolicyManagerUI.Extensions;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// View model for one identity list; it relies on ParentVM being set before AddCommand runs,
    /// because the background load reads its communication manager.
    /// </summary>
    public class IdentityObjectsListViewModel : VMBase
    {
        /// <summary>
        /// Resolves SID display names in place on the caller's objects, then copies every item into
        /// the observable collection; the given list instance itself becomes the backing list.
        /// </summary>
        public IdentityObjectsListViewModel(ref List<ObjectIdentity> list, IMembershipTusteeParent parentVm, string activeExtension)
        {
            ActiveExtension = activeExtension;
            _parentVm = parentVm;
            if (list != null && list.Count > 0)
            {
                // Only an entry whose IdFieldName is "SID" and whose Id is exactly this string is
                // relabelled "All Users"; this runs before the loop, and this Id never reaches the
                // translation below.
                ObjectIdentity sidAllUsers = list.Find(p => (p.IdFieldName == "SID" && (p.Id == "S-1-5-32-545" ) ));
                if (sidAllUsers != null)
                {
                    sidAllUsers.DisplayName = "All Users";
                }
                foreach (ObjectIdentity obj in list)
                {
                    // Only SIDs that split into exactly eight dash-separated parts are translated;
                    // for example "S-1-5-21-1-2-3-1000" gives eight parts, while "S-1-5-32-545"
                    // gives five and keeps its display name.
                    if (obj.IdFieldName == "SID" && !string.IsNullOrWhiteSpace(obj.Id) && (  (obj.Id.Split('-').Length == 8) ))
                    {
                        // A cache hit skips the Windows lookup; a miss is translated and cached
                        // only on success, so a SID that fails is tried again each time.
                        if (!RootNode.SidToDisplayName.ContainsKey(obj.Id)){ 
                                 try
                                 {
                                     SecurityIdentifier sid = new SecurityIdentifier(obj.Id);
                                     // Translate throws when the SID cannot be mapped to an
                                     // account; the catch below logs it and leaves the existing
                                     // DisplayName.
                                     IdentityReference identity = sid.Translate(typeof(NTAccount));
                                     if (identity != null && !string.IsNullOrWhiteSpace(identity.Value))
                                     {
                                         obj.DisplayName = identity.Value;

                                         RootNode.SidToDisplayName[obj.Id] = obj.DisplayName;
                                     }
                                     }
                                     catch (Exception ex)
                                     {
                                         PM.GetLog().Trace(ex, "IdentityObjectsListViewModel>>");
                                     }
                        }
                        else
                        {
                            obj.DisplayName = RootNode.SidToDisplayName[obj.Id];
                      }
                    }
                }
            }
            // From here on, adds and deletes go to both _list and _listObs so the caller's list
            // and the bound view stay equal.
            _list = list;
            _listObs.Clear();
            foreach (ObjectIdentity item in list)
            {
                _listObs.Add(item);
            }
        }
        /// <summary>
        /// When true, AddCommand keeps only the commands "ADGetADGroupWhere" and
        /// "Off365GetMSGraphGroupWhere" for the picker.
        /// </summary>
        public bool FilterForRuleRestrictionSet { get; set; }
        /// <summary>
        /// Source of the communication manager, role checks, allowed extensions and design mode
        /// used by AddCommand.
        /// </summary>
        public ConfigWindowViewModel ParentVM { get; set; }
        public string ActiveExtension { get; set; }
        /// <summary>
        /// Owner that receives IsBusy, Notify("") and Update() after every successful add or
        /// delete.
        /// </summary>
        private IMembershipTusteeParent _parentVm;
        /// <summary>
        /// Owner window for message boxes and the picker dialog.
        /// </summary>
        public Window Hwnd { get; set; }

        private MTObservableCollection<ObjectIdentity> _listObs = new MTObservableCollection<ObjectIdentity>();

        public MTObservableCollection<ObjectIdentity> IdentityLists
        {
            get
            {
                return _listObs;
            }
            set
            {
                _listObs = value; Notify(nameof(IdentityLists));
            }
        }

        /// <summary>
        /// The caller's list, shared by reference, so Add and Remove here change the caller's data.
        /// </summary>
        private List<ObjectIdentity> _list;
        private const char _spltSid = '-';
        /// <summary>
        /// Replaces the backing list and rebuilds the observable copy; unlike the constructor it
        /// does not resolve SID display names.
        /// </summary>
        public void UpdateList(ref List<ObjectIdentity> list)
        {
            _list = list;
            _listObs.Clear();
            foreach (ObjectIdentity item in list)
            {
                _listObs.Add(item);
            }
            // An empty property name is the INotifyPropertyChanged convention for "all properties
            // changed".
            Notify("");
        }

        public ICommand AddCommand
        {
            get
            {
                // The second lambda keeps the command always enabled.
                return new RCommand(
                    () =>
                    {
                        // Filled through an out parameter by the background load and read in the
                        // continuation; a non-empty value produces a warning, not an abort.
                        string error = string.Empty;
                        try
                        {
                            List<PmExtension> listExtension = new List<PmExtension>();
                            List<ComInfo> listAllCmdLets = new List<ComInfo>();
                            // Read on the calling thread before the task starts; the combined
                            // value "PM.Ext.AD,Office365Ext" means both extensions are offered.
                            string initExtension = _parentVm.GetTargetExtension();
                            bool adStatus = false;
                            bool offStatus = false;
                            // Runs on a thread-pool thread; its exceptions surface as x.IsFaulted
                            // in the continuation, while the outer catch only sees errors raised
                            // before the task starts.
                            Task.Factory.StartNew(() =>
                            {
                                _parentVm.IsBusy = true;
                                // IsBusy is set on the worker thread and cleared in the
                                // continuation on the UI thread.
                                listExtension = RootNode.GetModulesInformation(ParentVM.CommunicationManager);

                                adStatus = ParentVM.CommunicationManager.GetExtStatus("PM.Ext.AD");
                                offStatus = ParentVM.CommunicationManager.GetExtStatus("Office365Ext");

                                // Non-administrators see only extensions whose Id appears,
                                // case-insensitively, in their AllowedExtensions list.
                                if (!ParentVM.IsAdminstratorsRole())
                                {
                                    listExtension = listExtension.Where((PmExtension ext) => ParentVM.ResourcesAccessList.AllowedExtensions.Contains(ext.Id, StringComparer.InvariantCultureIgnoreCase)).ToList();
                                }

                                // Extensions that cannot drive the picker are dropped: they have
                                // no commands, no picker commands or no group settings definition.
                                listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || (p.ObjectPickerCommands == null  ) || (p.GroupSettingsDefinition    == null)  );

                                // A single target keeps only the extension with that Id, compared
                                // case-insensitively; the combined target keeps all of them and
                                // opens on PM.Ext.AD.
                                if (initExtension != "PM.Ext.AD,Office365Ext")
                                {
                                    listExtension.RemoveAll(p => string.Compare(p.Id, initExtension, true) != 0);
                                }
                                else {
                                    initExtension = "PM.Ext.AD";
                                }

                                listAllCmdLets = CmdLetCache.GetAllCmdLets(ParentVM.CommunicationManager, false, out error);
                                if (FilterForRuleRestrictionSet)
                                {
                                    listAllCmdLets = listAllCmdLets.Where(z => z.Name == "ADGetADGroupWhere" || z.Name == "Off365GetMSGraphGroupWhere").ToList();
                                }
                                // Sorting happens last, after all removals, so the picker shows
                                // the final set in order.
                                listExtension.Sort(ActionListModel.Compare);
                            }).ContinueWith(x =>
                                {
                                    // Runs on the captured synchronization context, so the dialog
                                    // and collection updates happen on the UI thread.
                                    _parentVm.IsBusy = false;
                                    if (x.IsFaulted)
                                    {
                                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, x.Exception.GetBaseException().Message);
                                        return;
                                    }
                                    // A command load error is shown as elsewhere; the picker still
                                    // opens with whatever was loaded.
                                    if (!string.IsNullOrWhiteSpace(error) && DoNotShowStatus.Get(Properties.Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                                    {
                                        bool dont;
                                        var mbResult = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(string.Format(Properties.Resources.Error_loadCommands, error)), out dont);
                                        if (dont)
                                        {
                                            DoNotShowStatus.Set(Properties.Resources.Error_loadCommands, new Status { IsChecked = dont, MbResult = mbResult });
                                        }
                                    }
                                    // Trustee mode opens the picker with the
                                    // "QueriesForTrusteesPicker" query set; otherwise it uses
                                    // "QueriesForMembersPicker".
                                    var isTarget = _parentVm.IsTrusteeWorkingMode;
                                    // When the AD extension is off but Office 365 is on, the
                                    // picker starts on Office365Ext and the AD extension is
                                    // removed from the list; with both off the earlier choice
                                    // stands.
                                    if (!adStatus)
                                    {
                                    if (offStatus)
                                        {
                                            initExtension = "Office365Ext";

                                            PmExtension extStatus = listExtension.Find(zz => zz.Id == "PM.Ext.AD");
                                            if (extStatus != null)
                                            {
                                                listExtension.Remove(extStatus);
                                            }
                                        }
                                    }

                                    ObjectPickerView editor = new ObjectPickerView();
                                    ObjectPickerViewModel vm = new ObjectPickerViewModel(initExtension, listAllCmdLets, listExtension, editor, ParentVM.DesignMode, (isTarget)? "QueriesForTrusteesPicker" : "QueriesForMembersPicker");
                                    vm.ParentVM  = ParentVM;
                                    editor.Owner = Hwnd;
                                    vm.Hwnd = editor;
                                    editor.DataContext = vm;
                                    // Nothing changes unless the dialog returns true.
                                    bool? res = editor.ShowDialog();
                                    if (res == true)
                                    {
                                        if (vm.SelectedObjectIdentity != null)
                                        {
                                            ObjectIdentity oi = vm.SelectedObjectIdentity;
                                            if (oi == null)
                                            {
                                                return;
                                            }
                                            // Duplicates are detected by Id only, compared
                                            // ordinally while ignoring case; when one is found,
                                            // the method returns before any notification reaches
                                            // the parent.
                                            bool isExist = false;
                                            foreach (ObjectIdentity item in _listObs)
                                            {
                                                if (string.Compare(item.Id, oi.Id, StringComparison.OrdinalIgnoreCase) == 0)
                                                {
                                                    isExist = true;
                                                }
                                            }
                                            if (isExist)
                                            {
                                                return;
                                            }

                                            // Same eight-part SID check and cache use as in the
                                            // constructor, applied to the newly picked object.
                                            if (oi.IdFieldName == "SID" && !string.IsNullOrWhiteSpace(oi.Id) && ((oi.Id.Split('-').Length == 8) ))
                                            {
                                                if (!RootNode.SidToDisplayName.ContainsKey(oi.Id))
                                                {
                                                    try
                                                    {
                                                        SecurityIdentifier sid = new SecurityIdentifier(oi.Id);
                                                        IdentityReference identity = sid.Translate(typeof(NTAccount));
                                                        if (identity != null && !string.IsNullOrWhiteSpace(identity.Value))
                                                        {
                                                            oi.DisplayName = identity.Value;
                                                            RootNode.SidToDisplayName[oi.Id] = oi.DisplayName;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        PM.GetLog().Trace(ex, "AddCommand>>");
                                                    }
                                                }
                                                else
                                                {
                                                    oi.DisplayName = RootNode.SidToDisplayName[oi.Id];
                                                }
                                            }
                                            // Added to both collections so the view and the
                                            // caller's list stay equal.
                                            _listObs.Add(oi);
                                            _list.Add(oi);
                                            // Raises change notices for TargetGroupBrush and
                                            // MembershipRuleStatusBrush by name, then for all
                                            // properties.
                                            Notify("TargetGroupBrush");
                                            Notify("MembershipRuleStatusBrush");
                                            Notify("");
                                        }
                                        Notify("IdentityLists");
                                        // The parent is told to refresh and update whenever the
                                        // dialog returns true, even if nothing was selected.
                                        _parentVm.Notify("");
                                        _parentVm.Update();
                                    }
                                 },
                                  TaskScheduler.FromCurrentSynchronizationContext());
                        }
                        catch (Exception ex)
                        {
                            FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                        }
                    },
                    () => true);
            }
        }
        private ObjectIdentity _selectedItem;

        public ObjectIdentity SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // Compares by reference, so assigning the same object again raises no change
                // notice.
                if (!Object.ReferenceEquals(_selectedItem, value))
                {
                    _selectedItem = value; Notify("SelectedItem");
                }
            }
        }


        /// <summary>
        /// Orders extensions by Name with an ordinal comparison, so uppercase letters sort before
        /// lowercase ones; for example "Zeta" comes before "alpha".
        /// </summary>
        internal static int Compare(PmExtension source, PmExtension target)
        {
            // sort by name
            return string.CompareOrdinal(source.Name, target.Name);
        }


        /// <summary>
        /// Enabled only while an item is selected.
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            // The selection is captured before the confirmation dialog, and that
                            // captured object is the one removed.
                            ObjectIdentity obj = SelectedItem;
                            if (FlatMessageBoxViewModel.ShowQuestion(Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDelete) != MessageBoxResult.Yes)
                            {
                                return;
                            }
                            // Removal is by object equality from both collections, followed by the
                            // same parent refresh that AddCommand uses.
                            _list.Remove(obj);
                            _listObs.Remove(obj);
                            Notify(nameof(IdentityLists));
                            _parentVm.Notify("");
                            _parentVm.Update();
                        }
                        catch (Exception ex)
                        {
                            FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
                        }
                    },
                    () => SelectedItem != null);
            }
        }
    }
}
