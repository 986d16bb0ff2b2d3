/*
 * Row model for a checkable picker grid: plain text fields plus an IsChecked flag that raises a
 * change notification every time it is set.
 */
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.Dialogs.CommonPicker
{
    public class PropGridItem : VMBase
    {
        private bool _isChecked = false;

        public string Id { get; set; }
        public string Name { get; set; }
        public string WebAction { get; set; }
        public string Description { get; set; }
        public string SourceExt { get; set; }
        
        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                // Notifies even when the value is unchanged, so bound check boxes re-read it.
                Notify(() => IsChecked);
            }
        }
    }
}
