/*
 * Keeps an ordered list of at most three grouping attributes for a family group policy rule. The
 * list is held twice: in an observable collection bound to the view, and in a List the caller
 * passes in. The add, edit, move and delete commands change both lists and renumber Order. They
 * then call UpdateFamilyAttributesList, which flattens the rows into joined strings on the rule's
 * family settings and on the parent's GroupByProperty. The add and edit dialogs open inside a
 * continuation scheduled on the current synchronization context, and the constructor needs a
 * parentVm that is not null because it reads its Hwnd at once.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.FamilyGroups
{
	/// <summary>
	/// One grouping attribute row; Order is its zero-based position, rewritten by UpdateOrder after
	/// adds, moves and deletes.
	/// </summary>
	public class FamilyAttr
	{
		public int Order { get; set; }
		public string DisplayName { get; set; }
		public string ExtModuleID { get; set; }

		/// <summary>
		/// These three values are joined per row in UpdateFamilyAttributesList, each with its own
		/// separator.
		/// </summary>
		public string ValuesTransformation { get; set; }
		public string ValuesToExclude { get; set; }
		public YesOrNoEnum CreateGroupForNullValue { get; set; }
	}

	public class FamilyAttrsListModel : VMBase
	{
		/// <summary>
		/// Holds the list object the caller passed in, so every add, remove and reorder here also
		/// changes the caller's list.
		/// </summary>
		private List<FamilyAttr> _list;
		private FamilyAttr _selectedItem;
		public System.Windows.Window Hwnd { get; set; }
		public string SourceExtension { get; set; }


		public ActionListDblClick ListDblClick { get; set; }

		public ConfigWindowViewModel ParentVM { get; set; }
		public PSFamilyGroupPolicy _parentVm { get; set; }

		/// <summary>
		/// Numbers items in enumeration order starting at 0; after deleting the middle one of three
		/// rows, the other two become 0 and 1.
		/// </summary>
		private void UpdateOrder(IEnumerable<FamilyAttr> ex)
		{
			int order = 0;
			foreach (var s in ex) s.Order = order++;
		}

		/// <summary>
		/// Null when _parentVm or its rule is null or the rule is not a PSFamilyGroupPolicyRule;
		/// callers use ?. so the settings writes are skipped in that case.
		/// </summary>
		private PSFamilyGroupPolicyRule familyGroupPolicyRule => _parentVm?.GroupPolicyRule as PSFamilyGroupPolicyRule;

		private MTObservableCollection<FamilyAttr> _listObs = new MTObservableCollection<FamilyAttr>();


		public FamilyAttrsListModel(ref List<FamilyAttr> list, PSFamilyGroupPolicy parentVm)
		{
			this.Hwnd = parentVm.Hwnd;
			_parentVm = parentVm;
			_list = list;

			// Copies the rows into the bound collection in the same order, so both lists start
			// with the same indices.
			_listObs.Clear();
			foreach (FamilyAttr f in list) _listObs.Add(f);

			// A double-click on the list goes through EditDblLick, which does nothing when no row
			// is selected.
			ListDblClick += EditDblLick;
		}

		public FamilyAttr SelectedItem
		{
			get
			{
				return _selectedItem;
			}
			set
			{
				if (_selectedItem != value)
				{
					_selectedItem = value;
					Notify("SelectedItem");
				}
			}
		}

		public string AddButtonName => Properties.Resources.ActionsList_Button_Add;
		public string EditButtonName => Properties.Resources.ActionsList_Button_Edit;
		public string DeleteButtonName => Properties.Resources.ActionsList_Button_Delete;

		public MTObservableCollection<FamilyAttr> CmdLetLists
		{
			get
			{
				return _listObs;
			}
			set
			{
				_listObs = value;
				Notify("CmdLetLists");
			}
		}

		/// <summary>
		/// A new RCommand is built each time this property is read; IsAddButtonEnabled decides
		/// whether it can run.
		/// </summary>
		public ICommand AddCommand => new RCommand(() =>
		{
			try
			{
				string error = string.Empty;


				// The empty task only serves to run the continuation on the UI context. The
				// continuation runs after this method has returned, so the catch below sees only
				// errors raised while scheduling it.
				Task.Factory.StartNew(() =>
				{
				}).ContinueWith((x) =>
				{
					if (!string.IsNullOrWhiteSpace(error))
					{
						string message = string.Format(Cyverex.PolicyManagerUI.Properties.Resources.Error_loadCommands, error);
						// The message appears unless an earlier "do not show again" choice was
						// stored with an OK result.
						if (DoNotShowStatus.Get(Cyverex.PolicyManagerUI.Properties.Resources.Error_loadCommands).MbResult != System.Windows.MessageBoxResult.OK)
						{
							//just show the message
							bool isChecked;
							var messageBoxResult = Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.ShowChecked(this.Hwnd ?? Application.Current.MainWindow, Cyverex.CommonUI.Dialogs.MessageBoxType.Question, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(message), out isChecked);

							if (isChecked) DoNotShowStatus.Set(Cyverex.PolicyManagerUI.Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = messageBoxResult });
						}
					}

					{
						var dlg = new FamilyGroupsGroupByDlg();
						string sourceExt = familyGroupPolicyRule?.SourceExtension;
						// Passing null as the edited item opens the dialog for a new entry.
						var parent = new FamilyGroupsGroupByViewModel(dlg, sourceExt, null, familyGroupPolicyRule);

						dlg.Owner = this.Hwnd;
						dlg.DataContext = parent;

						// Cancelling the dialog returns before either list is touched.
						if (dlg.ShowDialog() != true)
							return;

						var displayName = parent.SelAttribute;
						YesOrNoEnum createNullGroup = parent.CreateGroupForNullValue;

						var added = new FamilyAttr()
						{
							DisplayName = displayName,
							CreateGroupForNullValue = createNullGroup,
							ValuesToExclude = parent.ValuesToExclude,
							ValuesTransformation = parent.ValuesTransformation
						};

						_listObs.Add(added);
						_list.Add(added);

						// This reads _list, so it must come after the row has been added to _list.
						UpdateFamilyAttributesList();

						UpdateOrder(_listObs);
						UpdateOrder(_list);

						Notify("CmdLetLists");
						_parentVm.Notify("");
					}
				}, TaskScheduler.FromCurrentSynchronizationContext());
			}
			catch (Exception ex)
			{
				Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(this.Hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Question, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
			}
		}, IsAddButtonEnabled);

		/// <summary>
		/// With three rows the Add button is disabled, so the joined settings never hold more than
		/// three attributes.
		/// </summary>
		private bool IsAddButtonEnabled()
		{
			//can add only up to 3 items
			return _listObs.Count < 3;
		}

		public ICommand UpCommand => new RCommand(() =>
		{
			if(SelectedItem != null && _listObs.Count > 1)
			{

			// Swaps the selected row with the one above it. The selection is set to that
			// neighbour, so it stays at the old index: with A,B,C and B selected, the result is
			// B,A,C with A selected.
			int pos = _listObs.IndexOf(SelectedItem);
				if (pos != 0 && pos != -1)
				{ 
				int newPos = pos - 1;
				var temp = _listObs[newPos];
				SelectedItem = temp;
				_listObs[newPos] = _listObs[pos];
				_listObs[pos] = temp;
				}
				UpdateOrder(_listObs);

				// Rebuilds _list from the bound collection, so both lists hold the same instances
				// in the same order.
				_list.Clear();
				foreach(var item in _listObs)
				{
					_list.Add(item);
				}

				UpdateFamilyAttributesList();

				Notify("CmdLetLists");
			Notify("SelectedItem");
			Notify("");
			_parentVm.Notify("");
			}


		}, () => {
			// Enabled only when a row is selected, there are at least two rows, and the selected
			// row is not first.
			if (SelectedItem != null && _listObs.Count > 1)
			{

				int pos = _listObs.IndexOf(SelectedItem);
				if (pos != 0 && pos != -1)
				{
					return true;
				}
			}
			return false;
		});

		public ICommand DownCommand => new RCommand(() =>
		{
			if (SelectedItem != null && _listObs.Count > 1)
			{

				int pos = _listObs.IndexOf(SelectedItem);
				// Same swap as UpCommand but with the row below; the last row cannot move down.
				if (pos != (_listObs.Count-1) && pos != -1)
				{
					int newPos = pos + 1;
					var temp = _listObs[newPos];
					SelectedItem = temp;
					_listObs[newPos] = _listObs[pos];
					_listObs[pos] = temp;
				}
				UpdateOrder(_listObs);

				_list.Clear();
				foreach (var item in _listObs)
				{
					_list.Add(item);
				}

				UpdateFamilyAttributesList();

				Notify("CmdLetLists");
				Notify("SelectedItem");
				Notify("");
				_parentVm.Notify("");
			}
		}, () => {
			if (SelectedItem != null && _listObs.Count > 1)
			{
				// Enabled when a row is selected, there are at least two rows, and the selected
				// row is not last.
				if (_listObs.IndexOf(SelectedItem) != (_listObs.Count - 1))
				{
					return true;
				}
			}
			return false;
		});

		public ICommand EditCommand => new RCommand(() =>
		{
			
			{
				try
				{
					string error = string.Empty;
					Task.Factory.StartNew(() =>
					{
					}).ContinueWith((x) =>
					{
						if (!string.IsNullOrWhiteSpace(error))
						{
							string message = string.Format(Cyverex.PolicyManagerUI.Properties.Resources.Error_loadCommands, error);
							if (DoNotShowStatus.Get(Cyverex.PolicyManagerUI.Properties.Resources.Error_loadCommands).MbResult != System.Windows.MessageBoxResult.OK)
							{
								//just show the  message
								bool isChecked;
								var messageBoxResult = Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.ShowChecked(this.Hwnd ?? Application.Current.MainWindow, Cyverex.CommonUI.Dialogs.MessageBoxType.Question, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, CommunicationMgr.LimitText(message), out isChecked);

								if (isChecked) DoNotShowStatus.Set(Cyverex.PolicyManagerUI.Properties.Resources.Error_loadCommands, new Status() { IsChecked = isChecked, MbResult = messageBoxResult });
							}
						}

						{
							// The selection is read when the continuation runs, not when the
							// command was invoked.
							FamilyAttr storedCommand = this.SelectedItem;

							// A row without ExtModuleID is edited in the group-by dialog; rows
							// added in this class never set ExtModuleID.
							if (string.IsNullOrWhiteSpace(storedCommand.ExtModuleID))
							{
								var dlg = new FamilyGroupsGroupByDlg();
								string sourceExt = familyGroupPolicyRule?.SourceExtension;
								var editParent = new FamilyGroupsGroupByViewModel(dlg, sourceExt, storedCommand, familyGroupPolicyRule);
								editParent.SelAttribute = storedCommand.DisplayName;

								dlg.Owner = this.Hwnd;
								dlg.DataContext = editParent;

								if (dlg.ShowDialog() != true)
									return;

								var displayName = editParent.SelAttribute;

								// _list is searched by DisplayName and the first match is taken,
								// while the bound collection below is searched by reference.
								int pos = _list.FindIndex(f => storedCommand.DisplayName == f.DisplayName);

								if (pos != -1)
								{
									// A new object replaces the old one in both lists instead of
									// the existing row being changed in place.
									FamilyAttr fa = new FamilyAttr() { DisplayName = displayName, CreateGroupForNullValue = editParent.CreateGroupForNullValue, ValuesToExclude = editParent.ValuesToExclude, ValuesTransformation = editParent.ValuesTransformation };
									_list[pos] = fa;

									pos = _listObs.IndexOf(storedCommand);
									if (pos != -1)
									{
										_listObs[pos] = fa;
									}

									UpdateFamilyAttributesList();
								}
							}
							else
							{
								// In this branch the dialog result is not written back to either
								// list; only the notifications below run.
								var addCmd = new AddEditExtCommand() { };
								var vm = new FamilyGroupsGroupByViewModel(addCmd, "", storedCommand, familyGroupPolicyRule);

								addCmd.Owner = this.Hwnd;
								vm.Hwnd = addCmd;
								addCmd.DataContext = vm;

								if (addCmd.ShowDialog() != true)
									return;
							}

							Notify("CmdLetLists");
							_parentVm.Notify("");
						}
					}, TaskScheduler.FromCurrentSynchronizationContext());
				}
				catch (Exception ex)
				{
					Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(this.Hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Question, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
				}
			}
		}, () => { return this.SelectedItem != null; });

		public void EditDblLick()
		{
			if (this.SelectedItem == null)
				return;

			this.EditCommand.Execute(null);
		}

		public ICommand DeleteCommand => new RCommand(() =>
		{
			
			{
				try
				{
					// The item is captured before the confirmation, so the row that gets removed
					// is the one selected when the command started.
					var delItem = this.SelectedItem;

					if (Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestion(this.Hwnd, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, Cyverex.PolicyManagerUI.Properties.Resources.ConfirmDelete) != System.Windows.MessageBoxResult.Yes)
						return;

					// Removal is by reference from both lists, followed by renumbering so the
					// orders stay 0-based and contiguous.
					_list.Remove(delItem);
					_listObs.Remove(delItem);

					UpdateFamilyAttributesList();

					UpdateOrder(_listObs);
					UpdateOrder(_list);

					Notify("CmdLetLists");
					_parentVm.Notify("");
				}
				catch (Exception ex)
				{
					Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(this.Hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Question, Cyverex.PolicyManagerUI.Properties.Resources.MessageBoxCaption, ex.Message);
				}
			}
		}, () => { return this.SelectedItem != null; });

		/// <summary>
		/// Builds four arrays indexed by row and joins them. For rows "A" and "B" the attribute
		/// string is "A;B". An empty list gives empty strings and CreateGroupForNullValue No.
		/// </summary>
		private void UpdateFamilyAttributesList()
		{
			string[] attrs = new string[_list.Count];
			string[] createGroupForNull = new string[_list.Count];
			string[] valuesToExclude = new string[_list.Count];
			string[] valuesTransformation = new string[_list.Count];

			var fs = familyGroupPolicyRule?.FamilySettings;

			for (int i = 0; i < _list.Count; i++)
			{
				FamilyAttr fa = _list[i];
				string attr = fa.DisplayName;
				attrs[i] = attr;

				string createGp = fa.CreateGroupForNullValue.ToString();

				createGroupForNull[i] = createGp;

				string val = fa.ValuesToExclude;

				valuesToExclude[i] = val;

				val = fa.ValuesTransformation;

				valuesTransformation[i] = val;
			}
			string joinedAttrs = string.Join(";", attrs);

			var template = fs?.FamilyGroupTemplate;
			if (template != null)
				template.AttributeName = joinedAttrs;
			// GroupByProperty is set even when the family settings are missing.
			_parentVm.GroupByProperty = joinedAttrs;

			string joinedCreateGp = string.Join(";", createGroupForNull);
			if(fs != null)
				fs.CreateGroupForNullValue = createGroupForNull.Contains(YesOrNoEnum.Yes.ToString()) ? YesOrNoEnum.Yes : YesOrNoEnum.No;

			// Excluded values use "~" between rows; for rows "x" and "" the result is "x~".
			joinedCreateGp = string.Join("~", valuesToExclude);
			if (fs != null)
				fs.ValuesToExclude = joinedCreateGp;

			// Transformations use "~~" between rows, a different separator from the excluded
			// values.
			joinedCreateGp = string.Join("~~", valuesTransformation);
			if (fs != null)
				fs.ValuesTransformation = joinedCreateGp;

		}
	}
}
