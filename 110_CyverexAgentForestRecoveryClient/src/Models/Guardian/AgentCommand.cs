/*
 * Base of the command types, holding the common fields plus auxData; Newtonsoft.Json puts JSON
 * properties that no declared member matches into auxData and writes them back when serializing,
 * and its keys compare case-insensitively.
 */
using Cyverex.Agent.ForestRecovery.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class AgentCommand
    {
        public AgentCommand()
        {
            this.auxData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
        public string objectType { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public MessageSeverity messageLogLevel { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> auxData { get; set; }
    }
}
