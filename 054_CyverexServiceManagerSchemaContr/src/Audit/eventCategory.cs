using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
#nullable enable
namespace Cyverex.ServiceManager.Schema.Contracts.Audit
{
    /// <summary>
    /// Rule deciding which object changes get audited: a target type plus a lifecycle change,
    /// optionally narrowed by a filter and explicit property values.
    /// </summary>
    public class eventCategory : directoryObject
    {
        /// <summary>
        /// The target type of the object for which audit records will be created.
        /// </summary>
        [Required, DefaultSet]
        public string targetType { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// The lifecycle change the object undergoes for which audits records will be created.
        /// </summary>
        [Required, DefaultSet]
        public objectChangeType changeType { get => GetMember<objectChangeType>(); set => SetMember(value); }
        
        /// <summary>
        /// If true represents the out of the box configuration with editable properties for tenant customization. 
        /// </summary>
        [Required, DefaultSet]
        public bool isDefault { get => GetMember<bool>(); set => SetMember(value); }
        
        /// <summary>
        /// If true, only events satisfying all conditions (filter expression and propertyValues collection) will be triggered. 
        /// </summary>
        [Required, DefaultSet]
        public bool matchAll { get => GetMember<bool>(); set => SetMember(value); }
        
        /// <summary>
        /// Filter expression to be applied to triggering event evaluation.
        /// </summary>
        [DefaultSet]
        public string? filter { get => GetMember<string>(); set => SetMember(value); }
        
        /// <summary>
        /// Allows for explicit values to be specified to trigger auditing.
        /// </summary>
        [DefaultSet]
        public keyValuePair[]? propertyValues { get => GetMember<keyValuePair[]>(); set => SetMember(value); }
        
        /// <summary>
        /// Version of the resource. Readonly. Calculation scheme is internal. Should be used for update versions control for eventCategories.
        /// </summary>
        [System]
        public int version { get => GetMember<int>(); set => SetMember(value); }
        
        /// <summary>
        /// Link to EventTemplate ID. Will be set automatically on new event category creation.
        /// </summary>
        [System]
        public string? templateId { get => GetMember<string>(); set => SetMember(value); }
    }
}

#nullable restore
