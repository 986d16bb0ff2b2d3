/*
 * Models one domain's relocation target in a suspend operation. It keeps the domain DN, the value
 * DNPathHelpers.GetCanonicalNameForDnS returns for that DN, and an ObjectStoreDataJson entry whose
 * Source also yields a path when its Type is "ou". The constructor or SetData fill these fields.
 * ChangeCommand opens an OU browser for the entry's Source and the domain DN and replaces the
 * entry with the OU picked there. ClearCommand asks for confirmation and then resets the entry to
 * an empty "ou" entry. Both commands call RootVM.Update(false) after changing the entry so the
 * owning ScheduledOperationVM can react.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Suspend;
using Cyverex.PolicyManagerUI.Dialogs.OUBrowserDialog;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public class MoveObjectsPerDomainsNode: INotifyPropertyChanged
    {
        private ObjectStoreDataJson _data;
        private string _domainDn;
        private string _domain;
        public string _displayName;
        /// <summary>
        /// Set only for "ou" entries, after a pick or after a clear; while null, DisplayName shows
        /// an empty string in its place.
        /// </summary>
        public string _path;

        public ObjectStoreDataJson Data => _data;

        /// <summary>
        /// Reuses an existing node without touching RootVM; a null data throws on the Type check,
        /// and a non-"ou" data keeps whatever _path held before.
        /// </summary>
        public void SetData(string domainDn, ObjectStoreDataJson data)
        {
            // The comparison ignores case, so "OU", "Ou" and "ou" all count as OU entries.
            if (string.Compare(data.Type, "ou", true) == 0)
            {
                _path = DNPathHelpers.GetCanonicalNameForDnS(data.Source, out string domainFqdnTMP, out string partialPath);
            }

            _domainDn = domainDn;
            // Only the return value is kept; both out values are discarded.
            _domain = DNPathHelpers.GetCanonicalNameForDnS(domainDn, out string domainFqdn, out string domainNetbios);

            _data = data;
        }

        public ScheduledOperationVM RootVM { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public MoveObjectsPerDomainsNode(ScheduledOperationVM rootVM, string domain, ObjectStoreDataJson data)
        {
            _domainDn = domain;
            _domain = DNPathHelpers.GetCanonicalNameForDnS(domain, out string domainFqdn, out string domainNetbios);
            RootVM = rootVM;
            _data = data;

            if (string.Compare(data.Type, "ou", true) == 0)
            {
                _path = DNPathHelpers.GetCanonicalNameForDnS(data.Source, out string domainFqdnTMP, out string partialPath);
            }
        }

        public string DomainDn => _domainDn;
        public string Domain => _domain;
        /// <summary>
        /// A blank Id means no relocation target, for example after ClearCommand sets Id to null,
        /// and shows "Do not relocate"; otherwise the OU path is shown.
        /// </summary>
        public string DisplayName => !String.IsNullOrWhiteSpace(_data.Id) ? _path ?? "" : "Do not relocate";
        public string Path => _path;

        public ICommand ChangeCommand
        {
            get
            {
                // Each read of the property builds a new RCommand whose CanExecute always returns
                // true.
                return new RCommand(
                    () =>
                    {
                        var browseMode = OUBroserModeEnum.Tree | OUBroserModeEnum.OU;
                        string sourceDomain = Data.Source ?? string.Empty;
                        OUBrowserDialog ouBrowserDialog = new OUBrowserDialog();
                        OUBrowserDialogViewModel viewModel = new OUBrowserDialogViewModel(browseMode, sourceDomain, _domainDn);

                        // With nothing to browse, the dialog is never shown and the current entry
                        // stays as it is.
                        if (viewModel.Items == null || viewModel.Items.Count == 0)
                        {
                            FlatMessageBoxViewModel.Show(
                                RootVM.Hwnd,
                                MessageBoxType.Warning,
                                Properties.Resources.MessageBoxCaption,
                                Properties.Resources
                                    .AllmanageddomainsareexcludedIncludeatleastonedomainError);
                            return;
                        }

                        viewModel.InitialPath = string.Empty;

                        viewModel.Hwnd = ouBrowserDialog;
                        ouBrowserDialog.DataContext = viewModel;
                        ouBrowserDialog.Owner = RootNode.GetRootNode().Hwnd;

                        // ShowDialog returns a nullable bool, so both false and null (cancelled or
                        // closed) leave the entry unchanged.
                        if (ouBrowserDialog.ShowDialog() != true)
                            return;

                        if (string.IsNullOrWhiteSpace(viewModel.SelectedResult.Dn))
                            return;

                        // Id and Source both take the picked DN, so DisplayName treats the node as
                        // having a target and the path is derived from that DN.
                        _data = new ObjectStoreDataJson()
                        {
                            Id = viewModel.SelectedResult.Dn,
                            Source = viewModel.SelectedResult.Dn,
                            DisplayName = viewModel.SelectedResult.DisplayName,
                            Type = "ou",
                            Tag = String.Empty
                        };

                        _path = DNPathHelpers.GetCanonicalNameForDnS(_data.Source, out string domainFqdnTMP, out string partialPath);
                        RootVM.Update(false);
                    },
                    () =>
                    {
                        return true;
                    });
            }
        }

        public ICommand ClearCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd,
                            Properties.Resources.MessageBoxCaption,
                            Properties.Resources.ConfirmDelete) != MessageBoxResult.Yes) return;
                        // Type stays "ou" but Id is null, so DisplayName reads "Do not relocate"
                        // and this command's CanExecute turns false.
                        _data = new ObjectStoreDataJson() { Type = "ou" };
                        _path = string.Empty;

                        RootVM.Update(false);
                        // Raising a change for "ClearCommand" makes bindings re-read the property
                        // and get a fresh command whose CanExecute now reflects the cleared Id.
                        OnNotifyPropertyChanged("ClearCommand");
                    },
                    () =>
                    {
                        return !string.IsNullOrWhiteSpace(_data.Id);
                    });
            }
        }
    }
}
