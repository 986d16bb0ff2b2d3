/*
 * States what an output rule exposes: settable lists of post commands and output variable values,
 * a form id, and a read-only applicability string.
 */
using Cyverex.PolicyManager.Common;
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.View
{
    public interface IOutputTypeRule
    {
        List<CmdLetCommand> PostCommands { get; set; }
        string FormId { get; set; }
        List<ExtSetVal> OutputVarVals { get; set; }
        string Applicability { get; }
    }
}
