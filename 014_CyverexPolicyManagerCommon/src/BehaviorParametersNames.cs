/*
 * Key names of behaviour parameters, kept as constants so all callers share one spelling. Const
 * strings are compiled into the calling code, so changing a value means rebuilding the callers.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class BehaviorParametersNames
    {

        public const string ParamDontClearTargetSystemValue = "DontClearTargetSystemValue";
        public const string ParamIgnoreResult = "IgnoreResult";
        public const string ParamContinueOnError = "ContinueOnError";
        public const string ParamDisabledRule = "DisabledRule";
        public const string ParamExecutionCondition = "ExecuteIf";
        public const string ParamExecuteIfSuccess = "ExecuteIfSuccess";

        public const string ParamToResult = "ToResult";
        public const string ParamToError = "ToError";

    }
}
