/*
 * Holds four color-coded lists of alert banner items (red, orange, blue, green) that a view binds
 * to, plus Visibility properties that are Collapsed while a list is empty. Callers add items
 * through the Add methods, and each Add method raises change notifications for the list and its
 * Visibility property. Update-related alerts carry a shared tag, so adding a new one first removes
 * the earlier tagged item from the same list, and ClearUpdateAlerts sweeps all four lists. Each
 * item keeps a reference to its owning list so its close command can remove it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.Controls.AlertBanner
{
	public sealed class AlertBannerViewModel : VMBase
	{
		public MTObservableCollection<AlertBannerItemViewModel> RedItems { get; } = new MTObservableCollection<AlertBannerItemViewModel>();
		public MTObservableCollection<AlertBannerItemViewModel> OrangeItems { get; } = new MTObservableCollection<AlertBannerItemViewModel>();
		public MTObservableCollection<AlertBannerItemViewModel> BlueItems { get; } = new MTObservableCollection<AlertBannerItemViewModel>();
		public MTObservableCollection<AlertBannerItemViewModel> GreenItems { get; } = new MTObservableCollection<AlertBannerItemViewModel>();

		/// <summary>
		/// A link shown on a banner item; the command and the visibility both treat a null, empty
		/// or whitespace Link as no link.
		/// </summary>
		public class AlertBannerHyperLinkViewModel : VMBase
		{
			public string Link { get; set; }
			public string LinkText { get; set; }
			public ICommand GoLinkCommand => new RCommand(() =>
			{
				// Runs only when the can-execute check below passes, so Link is never blank here.
				System.Diagnostics.Process.Start(Link);
			}, () => !string.IsNullOrWhiteSpace(Link));
			public Visibility LinkVisibility => string.IsNullOrWhiteSpace(Link) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// A button on a banner item; a null ButtonAction hides the button and disables its
		/// command.
		/// </summary>
		public class AlertBannerButtonViewModel : VMBase
		{
			public Action ButtonAction { get; set; }
			public string ButtonText { get; set; }
			public Visibility ButtonVisibility => ButtonAction == null ? Visibility.Collapsed : Visibility.Visible;
			public ICommand ButtonCommand => new RCommand(() => ButtonAction?.Invoke(), () => ButtonAction != null);
		}

		/// <summary>
		/// One banner entry. Tag groups entries for bulk removal: the update methods set it to
		/// UpdateTag, and AddError leaves it null.
		/// </summary>
		public class AlertBannerItemViewModel : VMBase
		{
			bool _canClose;
			public string Tag { get; set; }

			public MTObservableCollection<AlertBannerHyperLinkViewModel> HyperLinks { get; } = new MTObservableCollection<AlertBannerHyperLinkViewModel>();
			public MTObservableCollection<AlertBannerButtonViewModel> Buttons { get; } = new MTObservableCollection<AlertBannerButtonViewModel>();
			/// <summary>
			/// The list this item lives in, set by the Add methods so CloseCommand can remove the
			/// item from it.
			/// </summary>
			public MTObservableCollection<AlertBannerItemViewModel> Collection { get; set; }
			public string Text { get; set; }
			/// <summary>
			/// Optional veto for closing: returning false keeps the item on screen.
			/// </summary>
			public Func<bool> CloseAction { get; set; }
			public bool CanClose
			{
				get => _canClose;
				// Raises a notification for CloseButtonVisibility as well, because that property
				// is computed from CanClose and has no notification of its own.
				set
				{
					_canClose = value;
					Notify("CanClose");
					Notify("CloseButtonVisibility");
				}
			}
			public Visibility CloseButtonVisibility => CanClose ? Visibility.Visible : Visibility.Collapsed;
			/// <summary>
			/// With no CloseAction the item is removed at once. Otherwise it is removed only if
			/// CloseAction returns true.
			/// </summary>
			public ICommand CloseCommand => new RCommand(() =>
			{
				var closeAction = CloseAction;
				if (closeAction != null)
				{
					if (closeAction())
						Collection?.Remove(this);
				}
				else
					Collection?.Remove(this);
			}, () => true);

			public Visibility HyperLinksVisibility => HyperLinks.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
			public Visibility ButtonsVisibility => Buttons.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// These are computed from the list counts, so the Add and Clear methods raise a
		/// notification for each one by name after they change a list.
		/// </summary>
		public Visibility RedItemsVisibility => RedItems.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility OrangeItemsVisibility => OrangeItems.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility BlueItemsVisibility => BlueItems.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility GreenItemsVisibility => GreenItems.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// The item is untagged (Tag null), so ClearUpdateAlerts leaves it in place.
		/// </summary>
		public void AddError(string message, bool canClose = false, List<AlertBannerHyperLinkViewModel> links = null)
		{
			var item = new AlertBannerItemViewModel
			{
				Tag = null,
				Collection = RedItems,
				CanClose = canClose,
				Text = message,
			};
			// A null or empty list of links adds nothing, and HyperLinksVisibility stays
			// Collapsed.
			if (links != null && links.Count > 0)
			{
				foreach (var link in links)
					item.HyperLinks.Add(link);
			}
			RedItems.Add(item);
			Notify("RedItems");
			Notify("RedItemsVisibility");
		}

		public void AddUpdateAvailable(string message, string whatsNew, Action updateNowAction, Action scheduleUpdateAction, Func<bool> closeAction)
		{
			// CanClose is false, so no close button is shown and the stored closeAction cannot be
			// triggered from the banner.
			var item = new AlertBannerItemViewModel
			{
				Tag = UpdateTag,
				Collection = OrangeItems,
				CanClose = false,
				Text = message,
				CloseAction = closeAction,
			};
			item.HyperLinks.Add(new AlertBannerHyperLinkViewModel
			{
				Link = whatsNew,
				LinkText = "Release Notes",
			});
			item.Buttons.Add(new AlertBannerButtonViewModel
			{
				ButtonAction = updateNowAction,
				ButtonText = "Update Now",
			});
			item.Buttons.Add(new AlertBannerButtonViewModel
			{
				ButtonAction = scheduleUpdateAction,
				ButtonText = "Schedule Update",
			});
			// Removes only the earlier update item in OrangeItems. Update items in other colors
			// stay until ClearUpdateAlerts is called.
			ClearByTagFromCollection(UpdateTag, OrangeItems);
			OrangeItems.Add(item);
			Notify("OrangeItems");
			Notify("OrangeItemsVisibility");
		}

		public void AddUpdateScheduled(string message, string whatsNew, Action configureUpdateAction, Func<bool> closeAction)
		{
			var item = new AlertBannerItemViewModel
			{
				Tag = UpdateTag,
				Collection = BlueItems,
				CanClose = true,
				Text = message,
				CloseAction = closeAction,
			};
			item.HyperLinks.Add(new AlertBannerHyperLinkViewModel
			{
				Link = whatsNew,
				LinkText = "Release Notes",
			});
			item.Buttons.Add(new AlertBannerButtonViewModel
			{
				ButtonAction = configureUpdateAction,
				ButtonText = "Configure Update",
			});
			// Replaces only an earlier update item in BlueItems; an orange update-available item
			// added before remains.
			ClearByTagFromCollection(UpdateTag, BlueItems);
			BlueItems.Add(item);
			Notify("BlueItems");
			Notify("BlueItemsVisibility");
		}

		public void AddUpdateSucceeded(string message, string whatsNew, Action goActionsRequiredAction, Func<bool> closeAction)
		{
			var item = new AlertBannerItemViewModel
			{
				Tag = UpdateTag,
				Collection = GreenItems,
				CanClose = true,
				Text = message,
				CloseAction = closeAction,
			};
			item.HyperLinks.Add(new AlertBannerHyperLinkViewModel
			{
				Link = whatsNew,
				LinkText = "Release Notes",
			});
			item.Buttons.Add(new AlertBannerButtonViewModel
			{
				ButtonAction = goActionsRequiredAction,
				ButtonText = "Follow-up Actions",
			});
			// Replaces only an earlier update item in GreenItems.
			ClearByTagFromCollection(UpdateTag, GreenItems);
			GreenItems.Add(item);
			Notify("GreenItems");
			Notify("GreenItemsVisibility");
		}

		public void AddUpdateError(string message, Action updateHistoryAction, Func<bool> closeAction)
		{
			var item = new AlertBannerItemViewModel
			{
				Tag = UpdateTag,
				Collection = RedItems,
				CanClose = true,
				Text = message,
				CloseAction = closeAction,
			};
			item.Buttons.Add(new AlertBannerButtonViewModel
			{
				ButtonAction = updateHistoryAction,
				ButtonText = "Update History",
			});
			// Removes the earlier update item in RedItems, but untagged errors from AddError stay
			// because their Tag is null.
			ClearByTagFromCollection(UpdateTag, RedItems);
			RedItems.Add(item);
			Notify("RedItems");
			Notify("RedItemsVisibility");
		}

		internal void ClearUpdateAlerts()
		{
			ClearByTag(UpdateTag);
		}

		/// <summary>
		/// Removes matching items from all four lists, then notifies every list and Visibility
		/// property, whether or not anything was removed.
		/// </summary>
		internal void ClearByTag(string tag)
		{
			ClearByTagFromCollection(tag, RedItems);
			ClearByTagFromCollection(tag, OrangeItems);
			ClearByTagFromCollection(tag, BlueItems);
			ClearByTagFromCollection(tag, GreenItems);
			Notify("RedItems");
			Notify("RedItemsVisibility");
			Notify("OrangeItems");
			Notify("OrangeItemsVisibility");
			Notify("BlueItems");
			Notify("BlueItemsVisibility");
			Notify("GreenItems");
			Notify("GreenItemsVisibility");
		}

		internal void ClearAll()
		{
			RedItems.Clear();
			OrangeItems.Clear();
			BlueItems.Clear();
			GreenItems.Clear();
			Notify("RedItems");
			Notify("RedItemsVisibility");
			Notify("OrangeItems");
			Notify("OrangeItemsVisibility");
			Notify("BlueItems");
			Notify("BlueItemsVisibility");
			Notify("GreenItems");
			Notify("GreenItemsVisibility");
		}

		const string UpdateTag = "update";

		/// <summary>
		/// The comparison ignores case, and string.Equals treats two nulls as equal, so a null tag
		/// matches the untagged items added by AddError. ToList copies the matches before any
		/// removal, so the list is not changed while it is being enumerated.
		/// </summary>
		static private void ClearByTagFromCollection(string tag, MTObservableCollection<AlertBannerItemViewModel> collection)
		{
			foreach (var item in collection.Where(a => string.Equals(tag, a.Tag, StringComparison.OrdinalIgnoreCase)).ToList())
				collection.Remove(item);
		}
	}
}
