/*
 * Outcome of one executed command: rule name, operation, status and error text, with an open
 * DynamicProperties bag for extra returned values.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class commandExecutionResult
    {
        public string RuleName { get; set; }
        public string Operation { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }

        public IDictionary<string, object> DynamicProperties { get; set; }
    }
}
