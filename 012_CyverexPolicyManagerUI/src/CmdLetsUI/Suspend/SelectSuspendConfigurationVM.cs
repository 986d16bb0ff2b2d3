/*
 * View model for a dialog that picks one suspend configuration from a list narrowed by a text
 * filter. The list from the constructor is wrapped lazily in its default collection view with a
 * filter predicate. Setting FilterString refreshes that view, and setting SelectedObject
 * re-notifies OKCommand so its enable check updates. OK closes Hwnd with a true dialog result, so
 * Hwnd must be set first.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Suspend;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;


namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
	public class ConfigSelectItem
	{
		public System.Guid Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }

	}
	public class SelectSuspendConfigurationVM:VMBase
	{
		List<SuspendConfigItemJson> _lstConfig = null;
		public System.Windows.Window Hwnd { get; set; }

		public SelectSuspendConfigurationVM(SuspendConfigItemsJson items)
		{
		  _lstConfig = items.ConfigItems;
		}

		private ICollectionView _itemsView;

		public ICollectionView ItemsView
		{
			get
			{
				// The view is built on first read, and a null list becomes an empty one so the
				// view always has a source.
				if (_itemsView == null)
				{
					if (_lstConfig == null)
					{
						_lstConfig = new List<SuspendConfigItemJson>();
					}
					_itemsView = CollectionViewSource.GetDefaultView(_lstConfig);
					_itemsView.Filter = Filter;
				}
				return _itemsView;
			}
		}

		/// <summary>
		/// An item is kept when the filter is blank or when its Name or Description contains the
		/// filter, ignoring case; filter "night" keeps Name "Nightly backup".
		/// </summary>
		bool Filter(object item)
		{
			if (string.IsNullOrWhiteSpace(_filterString))
			{
				return true;
			}
			SuspendConfigItemJson CfgItem = (SuspendConfigItemJson)item;
			if (CfgItem == null)
			{
				return false;
			}
			if (((CfgItem.Description != null) && (CfgItem.Description.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)) ||
				((CfgItem.Name != null) && (CfgItem.Name.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)))
			{
				return true;
			}
			return false;

		}

		SuspendConfigItemJson _selectedObject = null;
		public SuspendConfigItemJson SelectedObject
		{
			get
			{
				return _selectedObject;
			}
			set
			{
				if (_selectedObject != value)
				{
					_selectedObject = value;
					Notify(() => SelectedObject);
					// Bindings then fetch a new command, whose enable check re-reads
					// SelectedObject.
					Notify(() => OKCommand);

				}
			}
		}



		public string DialogTitle
		{
			get
			{
				return "Select Suspend Configuration";
			}
		}
		string _filterString;

		public string FilterString
		{
			get
			{
				return _filterString;
			}
			set
			{
				_filterString = value;
				Notify("FilterString");
				// If ItemsView has not been read yet, there is no view to refresh, and the filter
				// takes effect once the view is built.
				if (_itemsView != null)
				{
					_itemsView.Refresh();
				}
			}
		}


		public System.Windows.Input.ICommand OKCommand
		{
			get
			{
				return new RCommand(
					() =>
					{
						//This closes the window with dialog result true.
						Hwnd.DialogResult = true;
						Hwnd.Close();
					},
					() =>
					{
					   return SelectedObject != null;
					});
			}
		}
	}


}
