/*
 * Holds what a script run returns: a payload string, error and warning messages, and a custom
 * report section. Create sets only the payload and leaves the rest null.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    public class SuspendScriptExecutionResult
    {
        public string Payload { get; set; }

        public string ErrorMessage { get; set; }
        public string WarningMessage { get; set; }
        public IconReportSection CustomReport { get; set; }


        public static SuspendScriptExecutionResult Create(string payload = null)
        {
            return new SuspendScriptExecutionResult { Payload = payload };
        }
    }
}
