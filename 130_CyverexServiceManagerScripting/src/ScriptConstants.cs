/*
 * Names shared between this service and its PowerShell sessions: the dispatcher command and its
 * parameter names, the script functions it calls, and the context and variable keys.
 */
namespace Cyverex.ServiceManager.Scripting
{
    class ScriptConstants
    {
        public const string InvokeScriptName = "Script";
        public const string InvokeFunctionName = "Function";
        public const string InvokeParamName = "ParamName";

        /// <summary>
        /// Every pipeline runs this one command and picks the script and function through its
        /// parameters.
        /// </summary>
        public const string InvokeScriptFunction = "InvokeScriptFunction";

        public const string Input = "Input";
        public const string Context = "Context";

        public const string GetData = "Get-Data";
        public const string ProcessDataItem = "Process-DataItem";
        public const string RunAction = "Run-Action";

        public const string Parameters = "Parameters";
        public const string RunActionParamName = "ActionContext";
        public const string ShellCreatedDateTimeVariable = "ShellInstanceCreatedAt";
    }
}
