using System;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    [Serializable]
    public enum LinkType
    {
        And = 0,
        Or = 1,
    }
}
