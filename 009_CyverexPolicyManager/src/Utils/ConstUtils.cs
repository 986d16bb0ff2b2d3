using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.Utils
{
    /// <summary>
    /// Ids of the query forms' standard parameters (the rule's QueryVarVals / ExtSetVal.Id, and the PowerShell
    /// variables of the same names); the scope, server and credential ids are the web parameters' own.
    /// </summary>
    public static class ConstUtils
    {
        public const string FormSelectProperties = "FormSelectProperties";
        public const string FormPropertiesToDisplay = "FormPropertiesToDisplay";
        public const string FormCMDFilter = "FormCMDFilter";
        public const string FormFilter = "FormFilter";
        public const string FormSort = "FormSort";
        public const string FormScope = WebParametersNames.FormScope;
        public const string FormServer = WebParametersNames.FormServer;
        public const string FormCredential = WebParametersNames.FormCredential;
    }
}
