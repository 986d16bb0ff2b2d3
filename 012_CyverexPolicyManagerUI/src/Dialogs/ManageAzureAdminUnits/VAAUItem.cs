/*
 * One selectable row with an id, a name and a description. Changing IsSelected notifies the row
 * itself and, when a parent view model was given, the parent's TopInfo property, so a selection
 * summary there can be recomputed.
 */
using System.ComponentModel;
using System.Windows;

using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Properties;
using System;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    public class VAAUItem : VMBase
    {
        public VAAUItem(VMBase parent)
        {
            _parent = parent;
        }

        private VMBase _parent = null;
        private bool _isSelected = false;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                Notify(() => IsSelected);
                if (_parent != null)
                {
                    _parent.Notify("TopInfo");
                }
            }
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
