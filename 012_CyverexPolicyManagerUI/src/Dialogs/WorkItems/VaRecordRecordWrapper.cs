using System;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.Dialogs.WorkItems
{
    /// <summary>
    /// A row of the custom (virtual) attribute grid: one VirtualAttribute as the console edits it, and whether it
    /// was added in this session (not saved yet, so its type and system may still change).
    /// </summary>
    public class VaRecordRecordWrapper : VMBase
    {
        private string _name;
        private string _description;
        private VaTypeEnum _vaType;
        private VaSystemEnum _vaSystem;

        public Guid AttributeId { get; set; }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                Notify(nameof(Name));
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                Notify(nameof(Description));
            }
        }

        public VaTypeEnum VaType
        {
            get { return _vaType; }
            set
            {
                _vaType = value;
                Notify(nameof(VaType));
            }
        }

        public VaSystemEnum VaSystem
        {
            get { return _vaSystem; }
            set
            {
                _vaSystem = value;
                Notify(nameof(VaSystem));
            }
        }

        public string VaTag { get; set; }

        public bool JustAdded { get; set; }
    }
}
