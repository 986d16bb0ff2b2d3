/*
 * Builds a per-command behavior record from the command's behavior parameters. GetBehavior starts
 * from defaults, with false flags and null strings, then walks cmd.BehaviorParameters and matches
 * each parameter name, ignoring case, against eight known names. The four flags are converted to
 * bool and the four strings are stored as given. Blank values and unknown names are skipped, and a
 * later parameter with the same name overwrites an earlier one. Any exception is logged and the
 * partly filled record is still returned, so callers always get a non-null object.
 */
using System;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager;
namespace Cyverex.PolicyManager
{
    public class BehaviorManager
    {
        public bool DontClearTargetSystemValue { get; set; }
        public bool IgnoreResult { get; set; }
        public bool ContinueOnError { get; set; }
        /// <summary>
        /// Filled from the parameter named "DisabledRule", not from a parameter with this
        /// property's name.
        /// </summary>
        public bool IsDisabled { get; set; }
        public string ExecuteIf { get; set; }
        public string ToResult { get; set; }
        public string ToError { get; set; }
        public string ExecuteIfSuccess { get; set; }

        /// <summary>
        /// Resets every member to the same values a new instance already has, and logs a trace line
        /// when it runs.
        /// </summary>
        private void InitDefault()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitDefault");
            DontClearTargetSystemValue = false;
            IgnoreResult               = false;
            ContinueOnError            = false;
            IsDisabled                 = false;
            ExecuteIf                  = null;
            ToResult                   = null;
            ToError                    = null;
            ExecuteIfSuccess           = null;
        }



      
        public static BehaviorManager GetBehavior(CmdLetCommand cmd)
        {
            PolicyManagerWindowsService.GetLog().Trace($"GetBehavior>>");
            BehaviorManager retValue = new BehaviorManager();
            retValue.InitDefault();
            try
            {
                // A null command, a null list or an empty list all give a record with only default
                // values.
                if (cmd != null && cmd.BehaviorParameters != null && cmd.BehaviorParameters.Count>0)
                {
                    foreach(CmdLetParamsInfo param in cmd.BehaviorParameters)
                    {
                        // A null, empty or whitespace value leaves that member at its current
                        // value, so it cannot clear an earlier setting.
                        if (!String.IsNullOrWhiteSpace(param.Value))
                        {
                            if (String.Compare("DontClearTargetSystemValue", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Convert.ToBoolean accepts only "true" or "false", ignoring case
                                // and surrounding whitespace; a value such as "yes" or "1" throws,
                                // which ends the loop, so every parameter after it keeps its
                                // default.
                                retValue.DontClearTargetSystemValue = Convert.ToBoolean(param.Value);
                            }
                            if (String.Compare("IgnoreResult", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.IgnoreResult = Convert.ToBoolean(param.Value);
                            }
                            if (String.Compare("ContinueOnError", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.ContinueOnError = Convert.ToBoolean(param.Value);
                            }
                            if (String.Compare("DisabledRule", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.IsDisabled = Convert.ToBoolean(param.Value);
                            }
                            if (String.Compare("ExecuteIf", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.ExecuteIf = param.Value;
                            }
                            if (String.Compare("ExecuteIfSuccess", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.ExecuteIfSuccess = param.Value;
                            }
                            if (String.Compare("ToResult", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.ToResult = param.Value;
                            }
                            if (String.Compare("ToError", param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                retValue.ToError = param.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                PolicyManagerWindowsService.GetLog().Error(exp, "GetBehavior|");
            }
            // Null strings are logged as empty text, so a missing value and an empty one look the
            // same in the trace.
            PolicyManagerWindowsService.GetLog().Trace($"GetBehavior<<, DontClearTargetSystemValue={retValue.DontClearTargetSystemValue}, IgnoreResult={retValue.IgnoreResult}, ContinueOnError={retValue.ContinueOnError}, ExecuteIf={retValue.ExecuteIf??string.Empty}, ToResult={retValue.ToResult??string.Empty}, ToError={retValue.ToError??string.Empty}, ExecuteIfSuccess={retValue.ExecuteIfSuccess??string.Empty}, IsDisabled={retValue.IsDisabled}");
            return retValue;
        }
  
    }
}
