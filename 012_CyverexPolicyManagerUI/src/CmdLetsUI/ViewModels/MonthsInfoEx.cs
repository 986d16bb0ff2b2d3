/*
 * One selectable month item holding its PmMonthEnum value and display name. When Selected actually
 * changes, it calls the owner back with the update type given at construction.
 */
using System.Linq.Expressions;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class MonthsInfoEx : VMBase
    {
        private INotifyRootOnSelectionChange _rootNotify;
        private RootUpdateType _updatetype;
        private bool _selected;

        public MonthsInfoEx(INotifyRootOnSelectionChange rootNotify, RootUpdateType updatetype)
        {
            _rootNotify = rootNotify;
            _updatetype = updatetype;
        }

        public PmMonthEnum Value { get; set; }
        public string Name { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                // Worked out before the store, so setting the same value again still notifies
                // bindings but never calls the owner.
                bool blockchange =
                    value == _selected;
                _selected = value;
                Notify(() => Selected);
                if (!blockchange)
                {
                    if (_rootNotify != null)
                    {
                        _rootNotify.OnSelectionChange(_updatetype);
                    }
                }
            }
        }
    }
}
