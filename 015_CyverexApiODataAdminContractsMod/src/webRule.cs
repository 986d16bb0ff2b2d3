/*
 * Abstract base for web rules: an admin unit id, form setting overrides and a web form definition.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public abstract class webRule : baseRuleType
    {
        public string AdminUnitId { get; set; }
        public IEnumerable<formSettingOverride> FormSettingOverride { get; set; }
        public webFormDefinition WebFormDefinition { get; set; }
    }
}
