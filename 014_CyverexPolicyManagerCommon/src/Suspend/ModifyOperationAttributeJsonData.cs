/*
 * One attribute change record: the action, the attribute name and type, old and new values as
 * untyped objects, and optional old-value display text, reference value and tag.
 */
using System;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ModifyOperationAttributeJsonData : ValueJsonData<ModifyOperationAttributeJsonData>
    {
        public ChangeAttributeActionEnum Action { get; set; }
        public string Attribute { get; set; }
        public string AttrType { get; set; }
        public string OldValueDisplay { get; set; }
        public object OldValue { get; set; }
        public object RefIdValue { get; set; }
        public object NewValue { get; set; }
        public string Tag { get; set; }
    }
}
