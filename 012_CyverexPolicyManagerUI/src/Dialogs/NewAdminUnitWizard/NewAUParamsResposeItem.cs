/*
 * Holds a success flag, an error message, and a list of ExtSetVal parameters to replace.
 */
using Cyverex.PolicyManager.Common;
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard
{
    public class NewAUParamsResposeItem
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public List<ExtSetVal> ParamsToReplace { get; set; }
    }
}
