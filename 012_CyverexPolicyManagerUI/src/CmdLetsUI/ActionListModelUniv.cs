using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// A list of commands that a view model other than a rule's node edits (the new rule wizard's rules to run
    /// after it): add, edit, remove and reorder, each change made to the caller's list and to the shown copy
    /// alike. The commands offered are those the work mode names, of the extensions the user may use.
    /// </summary>
    public class ActionListModelUniv : VMBase
    {
        private readonly List<CmdLetCommand> _list;
        private readonly VMBase _parent;
        private CmdLetCommand _selectedItem;

        public ActionListModelUniv(ref List<CmdLetCommand> list, VMBase parent, WorkModeEnum workMode)
        {
            _list = list;
            _parent = parent;
            WorkMode = workMode;
            foreach (CmdLetCommand cmd in list)
            {
                CmdLetLists.Add(cmd);
            }
        }

        public ActionListDblClick ListDblClick { get; set; }

        public WorkModeEnum WorkMode { get; private set; }

        public ConfigWindowViewModel ParentVM { get; set; }

        public Window Hwnd { get; set; }

        public MTObservableCollection<CmdLetCommand> CmdLetLists { get; } = new MTObservableCollection<CmdLetCommand>();

        public CmdLetCommand SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                Notify(nameof(SelectedItem));
            }
        }

        private void UpdateOrder()
        {
            int order = 0;
            foreach (CmdLetCommand item in CmdLetLists)
            {
                item.Order = order++;
            }
            _list.Clear();
            _list.AddRange(CmdLetLists);
        }

        private void Changed()
        {
            UpdateOrder();
            Notify(nameof(CmdLetLists));
            OnChanged();
        }

        /// <summary>Tells the owner that the list changed.</summary>
        protected virtual void OnChanged()
        {
            _parent?.Notify("");
        }

        /// <summary>The extensions whose commands the editor offers: those the user may use.</summary>
        protected virtual List<PmExtension> FilterExtensions(List<PmExtension> extensions)
        {
            if (!ParentVM.IsAdminstratorsRole())
            {
                return extensions.Where(ext => ParentVM.ResourcesAccessList.AllowedExtensions.Contains(ext.Id, StringComparer.InvariantCultureIgnoreCase)).ToList();
            }
            return extensions;
        }

        /// <summary>Opens the command editor on the command (a new one when null); done receives the command when accepted.</summary>
        private void EditInDialog(CmdLetCommand storedCommand, Action<CmdLetCommand> done)
        {
            var listExtension = new List<PmExtension>();
            var listAllCmdLets = new List<ComInfo>();
            string error = string.Empty;
            Task.Factory.StartNew(() =>
            {
                ParentVM.IsBusy = true;
                listExtension = FilterExtensions(RootNode.GetModulesInformation(ParentVM.CommunicationManager));
                listAllCmdLets = CmdLetCache.GetAllCmdLets(ParentVM.CommunicationManager, false, out error);
            }).ContinueWith(x =>
            {
                ParentVM.IsBusy = false;
                if (!string.IsNullOrWhiteSpace(error))
                {
                    FlatMessageBoxViewModel.Show(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Information, Resources.MessageBoxCaption,
                        CommunicationMgr.LimitText(string.Format(Resources.Error_loadCommands, error)));
                }
                var wnd = new AddEditExtCommand();
                var dc = new AddEditExtCmdLetViewModel(storedCommand, listAllCmdLets, listExtension, WorkMode, wnd, ParentVM.DesignMode, null);
                dc.ParentVM = ParentVM;
                dc.Hwnd = wnd;
                wnd.Owner = Hwnd;
                wnd.DataContext = dc;
                if (wnd.ShowDialog() == true)
                {
                    done(dc.CmdLetCommandInfo);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() => EditInDialog(null, cmd =>
                {
                    CmdLetLists.Add(cmd);
                    Changed();
                }), () => ParentVM != null && !ParentVM.IsBusy);
            }
        }

        public void EditDblLick()
        {
            if (SelectedItem != null)
            {
                EditCommand.Execute(null);
            }
        }

        public ICommand EditCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    CmdLetCommand stored = SelectedItem;
                    EditInDialog(stored, cmd =>
                    {
                        int index = CmdLetLists.IndexOf(stored);
                        if (index != -1)
                        {
                            CmdLetLists[index] = cmd;
                        }
                        Changed();
                    });
                }, () => SelectedItem != null);
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete) != MessageBoxResult.Yes)
                        return;
                    CmdLetLists.Remove(SelectedItem);
                    Changed();
                }, () => SelectedItem != null);
            }
        }

        private void Move(int step)
        {
            int current = CmdLetLists.IndexOf(SelectedItem);
            int target = current + step;
            if (current == -1 || target < 0 || target >= CmdLetLists.Count)
                return;
            CmdLetCommand moved = SelectedItem;
            CmdLetLists[current] = CmdLetLists[target];
            CmdLetLists[target] = moved;
            SelectedItem = moved;
            Changed();
        }

        public ICommand UpCommand
        {
            get { return new RCommand(() => Move(-1), () => SelectedItem != null && CmdLetLists.IndexOf(SelectedItem) > 0); }
        }

        public ICommand DownCommand
        {
            get
            {
                return new RCommand(() => Move(1), () =>
                {
                    int index = CmdLetLists.IndexOf(SelectedItem);
                    return SelectedItem != null && index != -1 && index < CmdLetLists.Count - 1;
                });
            }
        }
    }
}
