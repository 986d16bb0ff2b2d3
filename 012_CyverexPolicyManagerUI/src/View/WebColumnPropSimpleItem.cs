/*
 * Represents one column row in a web column picker: its id, its display name, and a width that is
 * offered for editing only when the width type is not Default. IsHideByDefault keeps a third,
 * unset state next to true and false.
 */
using Cyverex.CommonUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cyverex.PolicyManagerUI.View
{
    public class WebColumnPropSimpleItem : VMBase
    {
        private WebColumnPickerViewModel _parentVM;
        /// <summary>
        /// Keeps the picker view model that owns this item.
        /// </summary>
        public WebColumnPropSimpleItem(WebColumnPickerViewModel parentVM)
        {
            _parentVM = parentVM;
        }

        /// <summary>
        /// Collapsed for Default, so no width value is edited when the column uses its default
        /// width.
        /// </summary>
        public System.Windows.Visibility WidthVisibility
        {
            get {
                if (WidthType == WebColumnWidthType.Default)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// Builds a new three-entry list on each read, pairing each width type with the label the
        /// view shows.
        /// </summary>
        public ObservableCollection<KeyValuePair<WebColumnWidthType, string>> WidthTypeList
        {
            get
            {
                return new ObservableCollection<KeyValuePair<WebColumnWidthType, string>>()
                {
                    new KeyValuePair<WebColumnWidthType, string>(WebColumnWidthType.Default, "Default"),
                    new KeyValuePair<WebColumnWidthType, string>(WebColumnWidthType.Pixels, "px"),
                    new KeyValuePair<WebColumnWidthType, string>(WebColumnWidthType.Percent, "%"),
                };
            }
        }
        public WebColumnWidthType _widthType;
        public WebColumnWidthType WidthType
        {
            get { return this._widthType; }
            set
            {
                this._widthType = value;
                // WidthVisibility is derived from WidthType and has no setter, so its change
                // notification is raised here.
                Notify(() => WidthType);
                Notify(() => WidthVisibility);
            }
        }

        /// <summary>
        /// nullable, because we have three states: true, false and not set at all
        /// </summary>
        private bool? _isHideByDefault;
        public bool? IsHideByDefault
        {
            get { return this._isHideByDefault; }
            set
            {
                this._isHideByDefault = value;
                Notify(() => IsHideByDefault);
            }
        }
    }
}
