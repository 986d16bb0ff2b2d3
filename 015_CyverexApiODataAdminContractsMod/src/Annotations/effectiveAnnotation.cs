using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model.Annotations
{
    /// <summary>
    /// The annotations in effect for a target; each term is a dynamic property.
    /// </summary>
    public class effectiveAnnotation
    {
        public IDictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The annotations in effect for one property (the target).
    /// </summary>
    public class propertyEffectiveAnnotation : effectiveAnnotation
    {
        public string target { get; set; }
    }

    /// <summary>
    /// An open object: its values are dynamic properties (a condition with its terms, a member entry).
    /// </summary>
    public class dynamicObject
    {
        public IDictionary<string, object> DynamicProperties { get; set; } = new Dictionary<string, object>();
    }
}
