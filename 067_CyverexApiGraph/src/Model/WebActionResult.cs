/*
 * Overall outcome of a web action: an error flag, a message and a status, plus per-command results
 * as a CommandExecutionResult array.
 */
using System;

namespace Cyverex.Api.Graph.Model
{
    public class WebActionResult
    {
        public Boolean IsError { get; set; }
        public String ErrorMessage { get; set; }
        public String Status { get; set; }

        public CommandExecutionResult[] CommandExecutionResultSet { get; set; }
    }
}
