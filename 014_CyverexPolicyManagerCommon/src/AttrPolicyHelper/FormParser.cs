using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.AttrPolicyHelper
{
    /// <summary>
    /// One node of a web action's form definition (the JSON array in WebFormDefinition.Form): a field,
    /// a section with its items, or a tab set with its tabs.
    /// </summary>
    public class FormParser
    {
        public string key { get; set; }

        [JsonProperty("type")]
        public string OType { get; set; }

        public string Title { get; set; }

        public bool? Readonly { get; set; }

        public bool? HideDef { get; set; }

        public List<FormParser> Items { get; set; }

        public List<FormParser> Tabs { get; set; }
    }

    /// <summary>
    /// A form field found in a web action's form: its key, label and read-only flag.
    /// </summary>
    public class FormField
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public bool Readonly { get; set; }
    }

    /// <summary>
    /// The fields of one web action's form, sorted by label.
    /// </summary>
    public class FormPropertiesInfo
    {
        public FormPropertiesInfo(List<FormField> formFields)
        {
            FormFields = formFields;
        }

        public List<FormField> FormFields { get; set; }
    }
}
