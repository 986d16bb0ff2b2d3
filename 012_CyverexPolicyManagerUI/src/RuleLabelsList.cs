using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A rule's labels (the folders it shows under in the tree), each as an item of LabelsLists.
    /// </summary>
    public class RuleLabelsList
    {
        public RuleLabelsList(IEnumerable<string> labels)
        {
            LabelsLists = (labels ?? Enumerable.Empty<string>()).Select(l => new RuleLabelItem { Value = l }).ToList();
        }

        public List<RuleLabelItem> LabelsLists { get; private set; }
    }

    /// <summary>One label of a rule.</summary>
    public class RuleLabelItem
    {
        public string Value { get; set; }
    }
}
