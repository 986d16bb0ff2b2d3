using System;
using System.Collections.Generic;
using System.Windows;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManagerUI.FamilyGroups;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The per-attribute values of a family-groups level that the group-by dialog edits beside
    /// the attribute: whether objects with no value get a group of their own, the values to leave
    /// out and the value transformations.
    /// </summary>
    public partial class FamilyGroupsGroupByViewModel
    {
        /// <summary>
        /// Edits storedAttr when given (its values are shown); a new level starts from the rule's
        /// own setting for empty values.
        /// </summary>
        public FamilyGroupsGroupByViewModel(Window hwnd, string sourceExt, FamilyAttr storedAttr, PSFamilyGroupPolicyRule rule)
            : this(hwnd, sourceExt)
        {
            if (storedAttr != null)
            {
                CreateGroupForNullValue = storedAttr.CreateGroupForNullValue;
                ValuesToExclude = storedAttr.ValuesToExclude;
                ValuesTransformation = storedAttr.ValuesTransformation;
            }
            else if (rule?.FamilySettings != null)
            {
                CreateGroupForNullValue = rule.FamilySettings.CreateGroupForNullValue;
            }
        }

        public YesOrNoEnum CreateGroupForNullValue { get; set; } = YesOrNoEnum.No;

        public IEnumerable<YesOrNoEnum> CreateGroupForNullValueItems => (YesOrNoEnum[])Enum.GetValues(typeof(YesOrNoEnum));

        public string ValuesToExclude { get; set; }

        public string ValuesTransformation { get; set; }
    }
}
