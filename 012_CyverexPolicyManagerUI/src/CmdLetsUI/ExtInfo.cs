using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// An extension as the command pickers list it: its id, name, description (as tool tip) and version, and the
    /// commands of it that the picker offers.
    /// </summary>
    public class ExtInfo
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string ToolTip { get; set; }

        public string Version { get; set; }

        public List<CommandExtViewModel> Commands { get; set; } = new List<CommandExtViewModel>();
    }
}
