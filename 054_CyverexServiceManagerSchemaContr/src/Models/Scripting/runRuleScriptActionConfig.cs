using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Scripting
{
    /// <summary>
    /// Represents a run script action configuration
    /// </summary>
    [DisplayName("Run Script")]
    public class runRuleScriptActionConfig : alertRuleActionConfig
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="runRuleScriptActionConfig"/> class.
        /// </summary>
        public runRuleScriptActionConfig()
        {
            // The display name attribute shows this action as Run Script.
            objectType = "cyverex.graph.runRuleScriptActionConfig";
        }

        /// <summary>
        /// Gets or sets the script.
        /// </summary>
        /// <value>
        /// The script.
        /// </value>
        public softLink script
        {
            // The script is referenced through a soft link rather than embedded.
            get { return GetMember<softLink>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Holds the parameters supplied for the script execution
        /// </summary>
        /// <value>
        /// The script parameters.
        /// </value>
        public keyValuePair[] parameters
        {
            // Parameters are key-value pairs passed for the script run; nothing here checks
            // duplicate keys.
            get { return GetMember<keyValuePair[]>(); }
            set { SetMember(value); }
        }
    }
}
