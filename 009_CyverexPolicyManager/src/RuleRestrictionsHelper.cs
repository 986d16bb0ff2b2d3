using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Reads the property restrictions a legacy web role stored in a scope item's tag: the serialized
    /// RulesRestrcitions (JSON, or XML). The lists are never null; a tag that cannot be read gives no restriction.
    /// </summary>
    internal static class RuleRestrictionsHelper
    {
        internal static RulesRestrcitions GetRulesRestrcitionsFromTag(string tag)
        {
            RulesRestrcitions result = null;
            try
            {
                var text = tag?.Trim() ?? string.Empty;
                if (text.StartsWith("{", StringComparison.Ordinal))
                {
                    result = JsonConvert.DeserializeObject<RulesRestrcitions>(text);
                }
                else if (text.StartsWith("<", StringComparison.Ordinal))
                {
                    using (var reader = new StringReader(text))
                    {
                        result = (RulesRestrcitions)new XmlSerializer(typeof(RulesRestrcitions)).Deserialize(reader);
                    }
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetRulesRestrcitionsFromTag: '{0}'", tag);
            }

            result = result ?? new RulesRestrcitions();
            result.IsReadOnly = result.IsReadOnly ?? new List<string>();
            result.IsHidden = result.IsHidden ?? new List<string>();
            result.IsRequired = result.IsRequired ?? new List<string>();
            return result;
        }
    }
}
