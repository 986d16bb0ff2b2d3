/*
 * View model for a dialog that creates a virtual attribute record or edits an existing one. The
 * constructor fixes the mode from whether a record is passed, builds a blank record when none is,
 * and fills the type and system choice lists. Name, Description, VaType and VaSystem read and
 * write straight through to StoreItem and raise change notifications, while Caption,
 * ShowAttributeId and CanModifyTypeSystem follow the mode. The OK command closes the window held
 * in Hwnd, which must be set first. It closes with false for predefined attributes; otherwise it
 * strips the name and closes with true only if some of the name remains.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.TreeItems;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.WorkItems
{
    class VirtualAttributedVM : VMBase
    {
        bool _isPredefined;
        bool _isEditMode;

        /// <summary>
        /// Passing null means a new attribute; any non-null record switches to edit mode and
        /// becomes StoreItem itself.
        /// </summary>
        public VirtualAttributedVM(VaRecordRecordWrapper editedVal, bool isPredefined = false)
        {
            _isEditMode = editedVal != null;
            _isPredefined = isPredefined;

            if (editedVal != null)
            {
                this.StoreItem = editedVal;
            }
            else
            {
                // A new record gets a fresh Guid, empty texts, the String type, the AD system and
                // JustAdded set, so its type and system stay changeable.
                this.StoreItem = new VaRecordRecordWrapper()
                {
                    AttributeId = Guid.NewGuid(),
                    Name = string.Empty,
                    Description = string.Empty,
                    VaType = VaTypeEnum.String,
                    VaSystem = VaSystemEnum.AD,
                    JustAdded = true
                };
            }

            // Each pair holds display text and the enum value it selects; the lists are filled
            // once, here.
            VaTypesList.Add(new KeyValuePair<string, VaTypeEnum>("String", VaTypeEnum.String));
            VaTypesList.Add(new KeyValuePair<string, VaTypeEnum>("Integer", VaTypeEnum.Integer));
            VaTypesList.Add(new KeyValuePair<string, VaTypeEnum>("Boolean", VaTypeEnum.Boolean));

            VaSystemList.Add(new KeyValuePair<string, VaSystemEnum>("Active Directory", VaSystemEnum.AD));
            VaSystemList.Add(new KeyValuePair<string, VaSystemEnum>("Microsoft 365", VaSystemEnum.Office));
            VaSystemList.Add(new KeyValuePair<string, VaSystemEnum>("Active Directory, Microsoft 365", VaSystemEnum.ADAndOffice));
        }

        /// <summary>
        /// Internal caption
        /// </summary>
        public string Caption
        {
            get
            {
                if (!_isEditMode)
                {
                    return Resources.VirtualAttribute_DIalog_Caption_New;
                }
                else
                {
                    return Resources.VirtualAttribute_DIalog_Caption_Edit;
                }
            }
        }

        /// <summary>
        /// visibility of the system ID
        /// </summary>
        public Visibility ShowAttributeId
        {
            get
            {
                if (!_isEditMode)
                {
                    // A new record keeps the Id hidden; it becomes visible only in edit mode.
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Wrapped item
        /// </summary>
        public VaRecordRecordWrapper StoreItem
        {
            get; set;
        }

        /// <summary>
        /// Attribute Id, get only
        /// </summary>
        public string AttributeId
        {
            get
            {
                // Uses the default Guid formatting, which gives 32 hex digits in hyphen-separated
                // groups.
                return this.StoreItem.AttributeId.ToString();
            }
        }

        /// <summary>
        /// true for predefined attributes
        /// </summary>
        public bool CanEdit
        {
            get
            {
                // Returns the predefined flag passed to the constructor unchanged.
                return _isPredefined;
            }
        }

        /// <summary>
        /// whether type and system can be modified
        /// </summary>
        public bool CanModifyTypeSystem
        {
            get
            {
                // True for a new record, or when editing a record still marked JustAdded; for
                // example, editing a record with JustAdded false gives false.
                return (!_isEditMode || (StoreItem != null && StoreItem.JustAdded == true));
            }
        }

        /// <summary>
        /// Name, getter/setter over item
        /// </summary>
        public string Name
        {
            get
            {
                return this.StoreItem.Name;
            }

            set
            {
                this.StoreItem.Name = value;
                Notify(() => this.Name);
            }
        }

        /// <summary>
        /// Description, getter/setter over item
        /// </summary>
        public string Description
        {
            get
            {
                return this.StoreItem.Description;
            }

            set
            {
                this.StoreItem.Description = value;
                Notify(() => this.Description);
            }
        }

        /// <summary>
        /// Value type, getter/setter over item
        /// </summary>
        public VaTypeEnum VaType
        {
            get
            {
                return this.StoreItem.VaType;
            }

            set
            {
                this.StoreItem.VaType = value;
                Notify(() => this.VaType);
            }
        }

        /// <summary>
        /// Target system, getter/setter over item
        /// </summary>
        public VaSystemEnum VaSystem
        {
            get
            {
                return this.StoreItem.VaSystem;
            }

            set
            {
                this.StoreItem.VaSystem = value;
                Notify(() => this.VaSystem);
            }
        }

        /// <summary>
        /// choice
        /// </summary>
        private ObservableCollection<KeyValuePair<string, VaTypeEnum>> _vaTypesList = new ObservableCollection<KeyValuePair<string, VaTypeEnum>>();
        public ObservableCollection<KeyValuePair<string, VaTypeEnum>> VaTypesList
        {
            get
            {
                return _vaTypesList;
            }
        }


        /// <summary>
        /// choice
        /// </summary>
        private ObservableCollection<KeyValuePair<string, VaSystemEnum>> _vaSystemList = new ObservableCollection<KeyValuePair<string, VaSystemEnum>>();
        public ObservableCollection<KeyValuePair<string, VaSystemEnum>> VaSystemList
        {
            get
            {
                return _vaSystemList;
            }
        }

        /// <summary>
        /// Window for dialog result setter
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Command OK
        /// </summary>
        public System.Windows.Input.ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // Predefined attributes close with DialogResult false before the name is
                        // cleaned.
                        if (_isPredefined == true)
                        {
                            this.Hwnd.DialogResult = false;
                            this.Hwnd.Close();
                            return;
                        }
                        // Removes every character that is not an ASCII letter, digit, underscore
                        // or hyphen, so "My Attr!" becomes "MyAttr". The result is written to
                        // StoreItem directly, not through the Name setter.
                        string pattern = @"[^a-zA-Z0-9_-]";
                        Regex rgx = new Regex(pattern);
                        StoreItem.Name = rgx.Replace(StoreItem.Name, "");
                        // If nothing survives, as with "!!", the command returns and the dialog
                        // stays open with the now empty name.
                        if (string.IsNullOrWhiteSpace(StoreItem.Name))
                        {
                            return;
                        }

                        this.Hwnd.DialogResult = true;
                        this.Hwnd.Close();
                    },
                    this.IsOkEnabled
                    );
            }
        }

        public bool IsOkEnabled()
        {
            // Only empty or whitespace names disable OK. Names made solely of characters that get
            // stripped still enable it and are caught inside the OK command.
            return !string.IsNullOrWhiteSpace(this.StoreItem.Name);
        }
    }
}
