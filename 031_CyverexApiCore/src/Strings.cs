namespace Cyverex.Api.Core
{
    /// <summary>
    /// The API core's messages (their resource file is not in the sources; the texts are written from the callers).
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// The comment a web action run through the API carries when its caller gave none.
        /// </summary>
        internal static string ApiApprovalComment => "Requested through the public API.";

        internal static string ReportNoDataError => "The report has no data.";

        internal static string UserIdResolutionError => "The user's id could not be resolved.";

        /// <summary>
        /// {0}: the property.
        /// </summary>
        internal static string DuplicateEmptyConditionError => "The property '{0}' is set more than once without a condition.";

        /// <summary>
        /// {0}: the property; {1}: the condition.
        /// </summary>
        internal static string DuplicateConditionError => "The property '{0}' is set more than once under the condition '{1}'.";
    }
}
