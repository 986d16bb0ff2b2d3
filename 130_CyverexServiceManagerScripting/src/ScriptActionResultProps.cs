/*
 * Property names read from the object a script action returns.
 */
namespace Cyverex.ServiceManager.Scripting
{
    class ScriptActionResultProps
    {
        public const string ExecutionResult = "executionResult";
        public const string StopWorkflow = "ruleExecutionAborted";
    }
}
