/*
 * Outcome of a web action: an error flag and message, a status, and the contained results of each
 * command.
 */
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class webActionResult
    {
        public bool IsError { get; set;}
        public string ErrorMessage { get; set; }
        public string Status { get; set; }
        [Contained]
        public commandExecutionResult[] CommandExecutionResultSet { get; set; }
    }
}
