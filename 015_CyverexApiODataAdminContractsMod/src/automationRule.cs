/*
 * Defines the rule kinds and the automation rule contract, which adds a kind, three groups of
 * setting values, five command lists and a web form definition to the shared fields of
 * baseRuleType.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public enum automationRuleType
    {
        /// <summary>
        /// unknown is the zero value, so a rule whose Type is never assigned reads as unknown.
        /// </summary>
        unknown = 0,
        template = 1,
        user = 2,
        sysAutomation = 3,
        adminAutomation = 4,
        permissionsAddOn = 5,
        advanced = 6,
        extended = 7,
    }

    public class automationRule : baseRuleType
    {
        public automationRuleType Type { get; set; }

        public IEnumerable<settingValue> QuerySettings { get; set; }
        public IEnumerable<settingValue> ActionSettings { get; set; }
        public IEnumerable<settingValue> OutputSettings { get; set; }

        public IEnumerable<command> PreCommands { get; set; }
        public IEnumerable<command> QueryCommands { get; set; }
        public IEnumerable<command> ActionCommands { get; set; }
        public IEnumerable<command> PostCommands { get; set; }
        public IEnumerable<command> RelatedRulesToRun { get; set; }
        public webFormDefinition WebFormDefinition { get; set; }
    }
}
