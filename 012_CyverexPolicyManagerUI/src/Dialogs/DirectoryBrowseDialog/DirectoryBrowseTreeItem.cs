/*
 * Supplies the tree nodes of the folder picker and an attached property that points an Image at a
 * resource by key. Each node lists its child folders from the server the first time it is
 * expanded. The listing runs on a worker task, and the children are added on the UI
 * synchronization context. Selecting a node records it as the parent view model's SelectedItem.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.DirectoryBrowseDialog
{
	/// <summary>
	/// IconExtensions
	/// </summary>
	public class IconExtensions
	{
		/// <summary>
		/// SourcePropertyAdaptorProperty
		/// </summary>
		public static readonly DependencyProperty SourcePropertyAdaptorProperty =
		   DependencyProperty.RegisterAttached("SourcePropertyAdaptor", typeof(object), typeof(IconExtensions), new PropertyMetadata(null, SourcePropertyAdaptorChanged));

		/// <summary>
		/// Turns the attached value into a dynamic resource reference. A value such as the key
		/// returned by ObjectIcon makes the element's Image.Source follow the resource with that
		/// key. The target is cast to FrameworkElement, so attaching the property to any other kind
		/// of object throws.
		/// </summary>
		private static void SourcePropertyAdaptorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			var image = (FrameworkElement)obj;
			image.SetResourceReference(Image.SourceProperty, args.NewValue);
		}

		/// <summary>
		/// SetSourcePropertyAdaptor
		/// </summary>
		/// <param name="element"></param>
		/// <param name="value"></param>
		public static void SetSourcePropertyAdaptor(Image element, object value)
		{
			element.SetValue(SourcePropertyAdaptorProperty, value);
		}

		/// <summary>
		/// GetSourcePropertyAdaptor
		/// </summary>
		/// <param name="element"></param>
		/// <returns></returns>
		public static object GetSourcePropertyAdaptor(Image element)
		{
			return element.GetValue(SourcePropertyAdaptorProperty);
		}
	}

	/// <summary>
	/// DirectoryBrowseTreeItem
	/// </summary>
	public class DirectoryBrowseTreeItem : VMBase
	{
		private bool _itemExpanded;
		private bool _isSelected;

		/// <summary>
		/// Parent View model
		/// </summary>
		public DirectoryBrowseDialogViewModel ParentVM { get; set; }

		/// <summary>
		/// Items loaded
		/// </summary>
		public bool ItemsLoaded { get; set; }

		/// <summary>
		/// Display Name
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// NoChilds
		/// </summary>
		public bool NoChilds
		{
			get
			{
				// This is false before the first load even when no children exist, so an
				// unexpanded node still looks expandable. It becomes true only after a load that
				// found nothing.
				return ItemsLoaded && (Children == null || Children.Count == 0);
			}
		}

		/// <summary>
		/// IsExpanded
		/// </summary>
		public bool IsExpanded
		{
			get
			{
				return _itemExpanded;
			}
			set
			{
				_itemExpanded = value;

				if (_itemExpanded)
				{
					if (!ItemsLoaded)
					{
						// This is set before the fetch starts, so later expansions never request
						// the list again. That holds for an expansion while a fetch is still
						// running and for one after a failed fetch.
						ItemsLoaded = true;

						// If children were added some other way beforehand, the fetch is skipped.
						if (Children.Count == 0)
						{
							List<FileApiDirectoryItemInfo> items = null;
							Exception error = null;

							Task.Factory.StartNew(() =>
							{
								try
								{
									items = ParentVM.CommunicationMgr.ListDirectories(Path);
								}
								catch (Exception ex)
								{
									error = ex;
								}
							}).ContinueWith(x =>
							{
								if (error != null)
								{
									FlatMessageBoxViewModel.Show(ParentVM?.Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, error.Message);
									return;
								}

								foreach (var item in items)
								{
									Children.Add(new DirectoryBrowseTreeItem
									{
										ParentVM = ParentVM,
										DisplayName = item.Name,
										Path = item.Path,
										IsDrive = item.IsDrive
									});
								}

								// The setter raises no change notification of its own, so
								// IsExpanded is announced only here, after the children arrive.
								Notify(() => Children);
								Notify(() => NoChilds);
								Notify(() => IsExpanded);

							}, TaskScheduler.FromCurrentSynchronizationContext());
						}
					}
				}
			}
		}

		/// <summary>
		/// IsSelected
		/// </summary>
		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				_isSelected = value;

				// Deselecting a node does not clear ParentVM.SelectedItem, which changes only when
				// another node becomes selected.
				if (_isSelected)
				{
					if (ParentVM != null)
					{
						ParentVM.SelectedItem = this;
					}
				}

				Notify("IsSelected");
			}
		}

		/// <summary>
		/// Is Drive
		/// </summary>
		public bool IsDrive { get; set; }

		/// <summary>
		/// ObjectIcon
		/// </summary>
		public string ObjectIcon
		{
			get
			{
				// Picks one of two resource keys for the icon adaptor, chosen by IsDrive.
				return !IsDrive ? "browserOU" : "browserContainer";
			}
		}

		/// <summary>
		/// File sytstem Path
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Children files and directories 
		/// </summary>
		public ObservableCollection<DirectoryBrowseTreeItem> Children { get; } = new ObservableCollection<DirectoryBrowseTreeItem>();
	}
}
