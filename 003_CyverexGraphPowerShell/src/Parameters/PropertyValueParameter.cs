/*
 * Wraps a value given as a hashtable, a PowerShell object or a plain string, and turns it into a
 * property dictionary; a string becomes a single entry keyed by PropertyName.
 */
using Cyverex.Graph.Common;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Parameters
{
    /// <summary>
    /// Class PropertyValueParameter
    /// </summary>
    public sealed class PropertyValueParameter : ValueParameter
    {
        /// <summary>
        /// Used as the key only when the target is a string; the internal copy constructor replaces
        /// it.
        /// </summary>
        internal string PropertyName { get; set; } = "@odata.id";

        public PropertyValueParameter(Hashtable hashtable) : base(hashtable)
        {
        }

        public PropertyValueParameter(PSObject psObject) : base(psObject)
        {
        }

        public PropertyValueParameter(string strObject)
        {
            ExceptionHelper.CheckArgumentNotNull(strObject, nameof(strObject));

            _target = strObject;
        }

        /// <summary>
        /// Shares the other parameter's target but keys it under a new name, e.g. target "x" with
        /// name "id" gives { id: x }; a Hashtable or PSObject target ignores the name.
        /// </summary>
        internal PropertyValueParameter(string propertyName, PropertyValueParameter other)
        {
            ExceptionHelper.CheckArgumentNotNull(propertyName, nameof(propertyName));
            ExceptionHelper.CheckArgumentNotNull(other, nameof(other));

            _target = other._target;
            PropertyName = propertyName;
        }

        public override IDictionary<string, object> ToDictionary()
        {
            if (_target is Hashtable)
            {
                return ToDictionary((Hashtable)_target);
            }
            else if (_target is PSObject)
            {
                return ToDictionary((PSObject)_target);
            }
            
            // Unlike the base overloads, this dictionary uses the default case-sensitive key
            // comparer.
            return new Dictionary<string, object>
            {
                { PropertyName, _target }
            };
        }
    }
}
