/*
 * Backs a configuration tree node that lists virtual attributes in a data grid. The user adds,
 * edits and removes them locally, then sends the differences to the server in one save. FillItems
 * loads a snapshot (_initVaList) from the communication manager and builds the VaRecords wrappers
 * from it, and the grid binds to them through VaCollectionView, sorted by Name. The Add, Edit and
 * Remove commands change only VaRecords. Comparing VaRecords with the snapshot decides whether
 * Save and Cancel are enabled, and SaveCommand turns that comparison into server calls and then
 * reloads. On a replica nothing is loaded and the editing controls are hidden.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManager.Common;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using System.Windows.Data;
using Cyverex.PolicyManagerUI.Dialogs.WorkItems;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Text;
using System.Collections;
using System.Windows.Threading;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.Controls;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    /// <summary>
    /// The grid writes its current selection into DataGridSelectedItems through
    /// IDataGridSelectedItems, and the edit, remove and can-execute checks read that list.
    /// </summary>
    internal sealed class VaContainerItem : LeftTreeItem, IDataGridSelectedItems
	{
        /// <summary>
        /// Server state as of the last FillItems call, set on every path through it. Save and
        /// Cancel diff against it, and Add checks new names against it.
        /// </summary>
        private List<VirtualAttribute> _initVaList;
        /// <summary>
        /// Created lazily by the VaCollectionView getter, so it is null until the grid first binds;
        /// each Refresh call below checks for that.
        /// </summary>
        private ICollectionView _vaCollectionView;
        /// <summary>
        /// Starts as an empty list so CanEdit and CanDelete can count it before the grid has pushed
        /// any selection.
        /// </summary>
        private IList _selectedItems = new System.Collections.ArrayList();
        
     
        /// <summary>
        /// ParentVM must be set before FillItems, because loading reads its ReplicationRole and
        /// CommunicationManager.
        /// </summary>
        public VaContainerItem(ConfigWindowViewModel parentVM)
		{
			this.ParentVM = parentVM;
			base.ItemName = Properties.Resources.ItemName_VaContainerItem;
			this.FillItems();
		}

		public override string GetHelpUrl()
		{
			return "https://support.example/hc/en-us/articles/360028237212";
		}

        /// <summary>
        /// Existing VaRecords lists are cleared rather than replaced, because the collection view
        /// wraps that exact list instance and would stay on a stale list if it were swapped.
        /// </summary>
        private void FillItems()
		{
            // A replica makes no server call and gets an empty snapshot and an empty record list.
            if (ParentVM.ReplicationRole == ReplicationRoleEnum.Replica)
            {
                if (this.VaRecords == null)
                {
                    this.VaRecords = new List<VaRecordRecordWrapper>();
                }
                else
                {
                    VaRecords.Clear();
                }
                _initVaList = new List<VirtualAttribute>();
            }
            else
            {
                // On failure the snapshot and VaRecords are both reset to empty.
                try
                {
                    // The snapshot is fetched before VaRecords is cleared, so a failing call
                    // leaves the clearing to the catch block.
                    this._initVaList = this.ParentVM.CommunicationManager.GetVirtualAttributes();
                    if (this.VaRecords == null)
                    {
                        this.VaRecords = new List<VaRecordRecordWrapper>();
                    }
                    else
                    {
                        VaRecords.Clear();
                    }

                    foreach (var record in this._initVaList)
                    {
                        // Loaded records get JustAdded false. Edit then keeps their type and
                        // system unchanged, and Remove asks for confirmation before dropping them.
                        this.VaRecords.Add(new VaRecordRecordWrapper()
                        {
                            AttributeId = record.AttributeId,
                            Name = record.Name,
                            Description = record.Description,
                            VaType = record.Type,
                            VaSystem = record.System,
                            JustAdded = false,
                            VaTag = record.Tag
                        });
                    }

                    if (this._vaCollectionView != null)
                    {
                        // VaRecords is a plain List, which raises no change notifications, so the
                        // view has to be refreshed by hand after every change to it.
                        this._vaCollectionView.Refresh();
                    }
                }
                catch (Exception ex)
                {
                    PM.GetLog().Trace(ex, "FillItems");
                    this._initVaList = new List<VirtualAttribute>();
                    if (this.VaRecords != null)
                    {
                        this.VaRecords.Clear();
                    }
                    if (this._vaCollectionView != null)
                    {
                        this._vaCollectionView.Refresh();
                    }
                }
            }
        }

		/// <summary>
		/// Visible everywhere except on a replica; ShowReplWarningControls is its exact opposite.
		/// </summary>
		public Visibility ShowMainControls
        {
            get
            {
                if(ParentVM.ReplicationRole == ReplicationRoleEnum.Replica)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        
        public Visibility ShowReplWarningControls
        {
            get
            {
                if (ParentVM.ReplicationRole != ReplicationRoleEnum.Replica)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Each read builds a new command that navigates the root node to the rule identified by
        /// SharedGuids.ClearVaObjectsRule; it can always execute.
        /// </summary>
        public ICommand GotoClearVaRule
        {
            get
            {
                return new RCommand(() =>
                {
                    RootNode root = RootNode.GetRootNode();
                    string ruleId = SharedGuids.ClearVaObjectsRule.ToString();
                    root.GotoRuleById(ruleId);
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Recomputed on each read by walking the tree: root children of type BusinessRules, then
        /// their label containers, then PSQueryPolicy entries whose RuleId matches. If several
        /// match, the last one's Enabled value wins. The notice shows only when not on a replica
        /// and the rule was not found or is disabled.
        /// </summary>
        public Visibility ShowVaClearNotConfigured
        {
            get
            {
                string ruleId = SharedGuids.ClearVaObjectsRule.ToString();
                bool isEnabled = false;
                foreach (LeftTreeItem item in RootNode.GetRootNode().Children)
                {
                    if (item is BusinessRules)
                    {
                        foreach (LeftTreeItem it in ((BusinessRules)item).Children)
                        {
                            var cont = it as BusinessRulesLabelContrainer;
                            if (cont != null && cont.Children != null && cont.Children.Count > 0)
                            {
                                foreach (var r in cont.Children)
                                {
                                    var psrule = r as PSQueryPolicy;
                                    if (psrule != null)
                                    {
                                        if (psrule.RuleId.ToString() == ruleId)
                                        {
                                            isEnabled = psrule.Enabled;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (ParentVM.ReplicationRole == ReplicationRoleEnum.Replica || isEnabled)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

		public override string GetBigIconName()
		{
            return "va";
		}

		public override string GetIconName()
		{
			return "va16";
		}

		/// <summary>
		/// For an item named "Virtual Attributes" this gives "Home &gt; Configuration &gt; Virtual
		/// Attributes".
		/// </summary>
		public override string GetLocationPath()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("Home");
			sb.Append(" > ");
			sb.Append("Configuration");
			sb.Append(" > ");
			sb.Append(this.ItemName);
			return sb.ToString();
		}

        public VaRecordRecordWrapper CurrentSelObject { get; set; }

        public IList<VaRecordRecordWrapper> VaRecords { get; set; }

        /// <summary>
        /// The view is the default view of the VaRecords list. A SortDescription with no direction
        /// set uses Ascending, so rows sort by Name from A to Z.
        /// </summary>
        public ICollectionView VaCollectionView
        {
            get
            {
                if (this._vaCollectionView == null)
                {
                    if (this.VaRecords == null)
                    {
                        this.VaRecords = new List<VaRecordRecordWrapper>();
                    }

                    this._vaCollectionView = CollectionViewSource.GetDefaultView(this.VaRecords);

                    _vaCollectionView.SortDescriptions.Add(new SortDescription
                    {
                        PropertyName = "Name"
                    });
                }
                return this._vaCollectionView;
            }
        }

        /// <summary>
        /// A double click opens the editor only when CanEdit holds, which is exactly one row
        /// selected and nothing busy.
        /// </summary>
        public ICommand DataGridDoubleClick
        {
            get
            {
                return new RCommand(() =>
                {
                    if (!this.CanEdit())
                    {
                        return;
                    }

                    this.EditCommand.Execute(null);
                });
                
            }
        }
        /// <summary>
        /// Edits exactly one row. The row's "Predefined" tag is passed to the dialog, and unlike
        /// Add no duplicate-name check is made.
        /// </summary>
        public ICommand EditCommand
        {
            get
            {
                return new RCommand
                (
                    () =>
                    {
                        if (this.DataGridSelectedItems.Count != 1)
                        {
                            return;
                        }

                        bool isPredefined = false;
                        foreach (VaRecordRecordWrapper item in this.DataGridSelectedItems)
                        {
                            if(item.VaTag == "Predefined")
                            {
                                isPredefined = true;
                            }
                        }

                        var vaExisting = (VaRecordRecordWrapper)this.DataGridSelectedItems[0];

                        var w = new Dialogs.VirtualAttribute.VirtualAttributedDlg();
                        var vm = new VirtualAttributedVM(vaExisting, isPredefined)
                        {
                            Hwnd = w,
                        };

                        w.DataContext = vm;
                        w.Owner = RootNode.GetRootNode().Hwnd;
                        bool? b = w.ShowDialog();
                        // Only name and description are copied for rows that came from the server,
                        // matching SaveCommand, which sends only those two fields for existing
                        // attributes. Type and system are taken over only for rows added in this
                        // session.
                        if (b.GetValueOrDefault() == true)
                        {
                            vaExisting.Name = vm.StoreItem.Name;
                            vaExisting.Description = vm.StoreItem.Description;
                            if(vaExisting.JustAdded)
                            {
                                vaExisting.VaType = vm.StoreItem.VaType;
                                vaExisting.VaSystem = vm.StoreItem.VaSystem;
                            }
                            if (this._vaCollectionView != null)
                            {
                                this._vaCollectionView.Refresh();
                            }
                        }
                    },
                    this.CanEdit
                );
            }
        }

        /// <summary>
        /// Opens the dialog with no existing record and appends the result as a JustAdded row that
        /// carries the dialog's AttributeId.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                return new RCommand
                (
                    () =>
                    {
                        var w = new Dialogs.VirtualAttribute.VirtualAttributedDlg();
                        var vm = new VirtualAttributedVM(null, false)
                        {
                            Hwnd = w,
                        };

                        w.DataContext = vm;
                        w.Owner = RootNode.GetRootNode().Hwnd;
                        bool? b = w.ShowDialog();
                        if (b.GetValueOrDefault() == true)
                        {
                            // Names are compared without regard to case against both the snapshot
                            // and the current rows. For example, "Dept" is rejected when "dept"
                            // exists. Because the snapshot is checked too, a name removed in this
                            // session but not yet saved also counts as taken.
                            bool isJustAddedAlreadyExists = this._initVaList.Find(t => { return String.Compare(t.Name, vm.StoreItem.Name, true) == 0; }) != null;
                            var existing = this.VaRecords.ToList().Find(t => { return String.Compare(t.Name, vm.StoreItem.Name, true) == 0; });
                            if (isJustAddedAlreadyExists || existing != null)
                            {
                                FlatMessageBoxViewModel.Show(
                                    ParentVM.Hwnd,
                                    MessageBoxType.Error,
                                    Properties.Resources.MessageBoxCaption,
                                    "Attribute with same name already exists.");
                                return;
                            }

                            this.VaRecords.Add(new VaRecordRecordWrapper()
                            {
                                VaType = vm.StoreItem.VaType,
                                AttributeId = vm.StoreItem.AttributeId,
                                Name = vm.StoreItem.Name,
                                Description = vm.StoreItem.Description,
                                JustAdded = true,
                                VaSystem = vm.StoreItem.VaSystem
                            });

                            if (this._vaCollectionView != null)
                            {
                                this._vaCollectionView.Refresh();
                            }
                        }
                    },
                    () =>
                    {
                        // Adding is allowed whenever neither this item nor the parent window is
                        // busy, even with no selection.
                        return (!this.IsBusy && !this.ParentVM.IsBusy);
                    }
                );
            }
        }



        /// <summary>
        /// A single row tagged "Predefined" anywhere in the selection blocks deleting the whole
        /// selection.
        /// </summary>
        public bool CanDelete()
        {
            if(this.DataGridSelectedItems.Count > 0 )
            {
                foreach(var item in this.DataGridSelectedItems)
                {
                    if(((VaRecordRecordWrapper)item).VaTag == "Predefined")
                    {
                        return false;
                    }
                }
            }
            return (this.DataGridSelectedItems.Count > 0 && !this.IsBusy && !this.ParentVM.IsBusy);
        }

        public bool CanEdit()
        {
            return (this.DataGridSelectedItems.Count == 1 && !this.IsBusy && !this.ParentVM.IsBusy);
        }

        /// <summary>
        /// Removes the selected rows from VaRecords only; nothing is deleted on the server until
        /// Save.
        /// </summary>
        public ICommand RemoveCommand
        {
            get
            {
                return new RCommand
                (
                    () =>
                    {
                        try
                        {
                            if (this.DataGridSelectedItems.Count == 0)
                            {
                                return;
                            }
                            // The ids are gathered first, so the rows are removed by id lookup
                            // afterwards rather than while the selection list is being enumerated.
                            var selected = new List<Guid>();
                            bool showConfirmation = false;
                            foreach (VaRecordRecordWrapper selItem in this.DataGridSelectedItems)
                            {
                                var id = selItem.AttributeId;
                                selected.Add(id);
                                // Confirmation is asked only if at least one selected row came
                                // from the server. A selection made only of rows added in this
                                // session is dropped without asking.
                                if(!selItem.JustAdded)
                                {
                                    showConfirmation = true;
                                }
                            }

                            if (showConfirmation && FlatMessageBoxViewModel.ShowQuestion(
                                this.ParentVM.Hwnd,
                                Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDelete) != MessageBoxResult.Yes)
                            {
                                return;
                            }

                            foreach (var del in selected)
                            {
                                // Each lookup searches a copy of VaRecords, then removes the found
                                // wrapper from the real list.
                                var item = this.VaRecords.ToList<VaRecordRecordWrapper>().Find(z => { return z.AttributeId == del; });
                                if (item != null)
                                {
                                    this.VaRecords.Remove(item);
                                }
                            }

                            if (this._vaCollectionView != null)
                            {
                                this._vaCollectionView.Refresh();
                            }
                            // Raises a change notification with an empty property name after the
                            // removal, alongside the view refresh.
                            Notify("");
                        }
                        catch (Exception ex)
                        {
                            FlatMessageBoxViewModel.Show(
                            this.ParentVM.Hwnd,
                            MessageBoxType.Error,
                            Properties.Resources.MessageBoxCaption, ex.Message);
                        }
                    },
                    this.CanDelete
                );
            }
        }

        /// <summary>
        /// Setting the selection raises two notifications, one for this property and one with an
        /// empty name.
        /// </summary>
        public IList DataGridSelectedItems
        {
            get
            {
                return this._selectedItems;
            }
            set
            {
                this._selectedItems = value;
                Notify(nameof(this.DataGridSelectedItems));
                Notify("");
            }
        }

        /// <summary>
        /// Save is offered exactly when Cancel is, that is, whenever VaRecords differs from the
        /// snapshot.
        /// </summary>
        public bool CanShowSaveCommand()
        {
            return CanShowCancelCommand();
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RCommand
                (
                    () =>
                    {
                        // The diff runs on a background task, and the busy flag is set from that
                        // task.
                        Task.Factory.StartNew(() =>
                        {
                            this.ParentVM.IsBusy = true;
                            var toDelete = new List<Guid>();

                            var vaCollection = this.VaRecords.ToList();

                            // First pass over the snapshot. An id no longer present is queued for
                            // deletion. An id present with a changed name or description, compared
                            // ordinally so case matters, is sent as an update carrying only id,
                            // name and description.
                            foreach (var va in this._initVaList)
                            {
                                var vaExisting = vaCollection.Find(t => { return t.AttributeId == va.AttributeId; });
                                if(vaExisting == null)
                                {
                                    toDelete.Add(va.AttributeId);
                                    continue;
                                }

                                if (String.Compare(vaExisting.Name, va.Name, StringComparison.Ordinal) != 0 ||
                                    String.Compare(vaExisting.Description, va.Description, StringComparison.Ordinal) != 0)
                                {
                                    RootNode.GetRootNode().CommunicationManager.UpdateVirtualAttribute(
                                        new VirtualAttribute
                                        {
                                            AttributeId = vaExisting.AttributeId,
                                            Name = vaExisting.Name,
                                            Description = vaExisting.Description,
                                        }
                                        );
                                }
                            }

                            // Second pass: any row whose id is not in the snapshot is sent as an
                            // add with its type and system. For example, snapshot {A, B} and rows
                            // {A renamed, C} give one update for A, one add for C and one delete
                            // for B.
                            foreach(var va in vaCollection)
                            {
                                if(null ==
                                    this._initVaList.Find(t => { return t.AttributeId == va.AttributeId; }))
                                {
                                    RootNode.GetRootNode().CommunicationManager.AddVirtualAttribute(
                                        new VirtualAttribute
                                        {
                                            AttributeId = va.AttributeId,
                                            Name = va.Name,
                                            Description = va.Description,
                                            System = va.VaSystem,
                                            Type = va.VaType
                                        }
                                        );
                                }
                            }

                            // Deletions go out last, in one call, and only if there are any.
                            if (toDelete.Count > 0)
                            {
                                RootNode.GetRootNode().CommunicationManager.DeleteVirtualAttributes(toDelete);
                            }

                        }).ContinueWith(x =>
                        {
                            // The continuation is scheduled on the synchronization context
                            // captured when the command executed. It reloads from the server
                            // whether or not the task failed, so after a failure partway through,
                            // the grid shows whatever the server now holds. It then clears the
                            // busy flag and shows the innermost exception message.
                            FillItems();
                            this.ParentVM.IsBusy = false;
                            if (x.IsFaulted && x.Exception != null)
                            {
                                PM.GetLog().Trace(x.Exception, "SaveCommand");
                                FlatMessageBoxViewModel.Show(
                                    this.ParentVM.Hwnd,
                                    MessageBoxType.Error,
                                    Properties.Resources.MessageBoxCaption,
                                    x.Exception.GetBaseException().Message);
                            }
                        },
                                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                    },
                    () =>
                    {
                        return CanShowSaveCommand();
                    }
                );
            }
        }

        /// <summary>
        /// Returns true when there are unsaved changes. Either list being null counts as no
        /// changes, and a different count is a change straight away.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            if (this._initVaList == null ||
                this.VaRecords == null)
            {
                return false;
            }

            if (this._initVaList.Count !=
                this.VaRecords.Count)
            {
                return true;
            }

            var vaCollection = this.VaRecords.ToList();

            // With equal counts, each snapshot id must still be present with the same name and
            // description. For example, removing one row and adding another keeps the count at 3,
            // but the removed id is not found, so this returns true.
            foreach (var va in this._initVaList)
            {
                var vaExisting = vaCollection.Find(t => { return t.AttributeId == va.AttributeId; });
                if(vaExisting == null)
                {
                    return true;
                }
                // Type and system are not compared, because Edit changes them only on rows added
                // in this session, and those rows already differ from the snapshot by id.
                if(vaExisting.Name != va.Name ||
                    vaExisting.Description != va.Description)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Discards all local changes by reloading the snapshot and rows from the server, and is
        /// enabled only while there are changes.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand
                (
                    () =>
                    {
                        this.FillItems();
                    },
                    () =>
                    {
                        return this.CanShowCancelCommand();
                    }
                );
            }
        }

    }
}
