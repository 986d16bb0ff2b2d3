using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// Flag values combine bitwise, so new settings must take the next unused single bit; 0 means
    /// no special setting applies.
    /// </summary>
    [Flags]
    public enum specialSettingType
    {
        /// <summary>
        /// none
        /// </summary>
        none = 0
        ,
        /// <summary>
        /// hide modifyRules in the Rule/TriggerRule, when using specialSetting "HideFromModifyRule". 
        /// ModifyRule is used to avoid to 
        /// - transfer more variables within a ruleImplementation
        /// - fire a rule if a trigger rule has fired a rule (recursion)
        /// </summary>
        hideFromModifyRules = 0b_0000_0001
    }
}
