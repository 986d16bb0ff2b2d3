/*
 * Records one changed property with both a string form and a raw form of the old and new values;
 * ToString prints only the string forms, as DisplayName: old > new.
 */
using Newtonsoft.Json.Linq;
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public class ModifiedProperty
    {
        public string DisplayName { get; set; }
        public string OldValueString { get; set; }
        public object OldValue { get; set; }
        public string NewValueString { get; set; }
        public object NewValue { get; set; }

        public override string ToString()
        {
            return $"{DisplayName}: {OldValueString} > {NewValueString}";
        }
    }
}
