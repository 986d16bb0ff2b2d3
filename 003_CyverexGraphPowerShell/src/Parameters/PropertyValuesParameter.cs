/*
 * Converts a hashtable or PowerShell object into a property dictionary; unlike
 * PropertyValueParameter, it has no plain-string form.
 */
using System.Collections;
using System.Collections.Generic;

namespace Cyverex.Graph.PowerShell.Parameters
{
    /// <summary>
    /// Class PropertyValuesParameter
    /// </summary>
    public sealed class PropertyValuesParameter : ValueParameter
    {
        public PropertyValuesParameter(Hashtable hashtable) : base(hashtable)
        {
        }

        public PropertyValuesParameter(System.Management.Automation.PSObject psObject) : base(psObject)
        {
        }

        public override IDictionary<string, object> ToDictionary()
        {
            if (_target is Hashtable)
            {
                return ToDictionary((Hashtable)_target);
            }
            else if (_target is System.Management.Automation.PSObject)
            {
                return ToDictionary((System.Management.Automation.PSObject)_target);
            }

            // Reached for any target that is neither a Hashtable nor a PSObject, because no string
            // conversion exists here.
            throw new System.NotSupportedException();
        }
    }
}
