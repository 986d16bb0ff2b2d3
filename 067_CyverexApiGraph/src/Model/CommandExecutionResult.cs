/*
 * Result of one command: rule name, operation, status and error text, plus open-ended extra
 * entries in DynamicProperties.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Api.Graph.Model
{
    public class CommandExecutionResult
    {
        public String RuleName { get; set; }
        public String Operation { get; set; }
        public String Status { get; set; }
        public String ErrorMessage { get; set; }


        public IDictionary<String, Object> DynamicProperties { get; set; }
    }
}
