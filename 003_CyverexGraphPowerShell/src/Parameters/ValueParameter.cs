/*
 * Converts a PowerShell parameter value, given as a Hashtable or a PSObject, into a string-keyed
 * dictionary that ignores key case. The constructors store the source in _target. The static
 * converters handle each source kind.
 */
using Cyverex.Graph.Common;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Parameters
{
    public abstract class ValueParameter
    {
        /// <summary>
        /// Set only by the argument constructors; stays null with the parameterless one.
        /// </summary>
        protected object _target;

        protected ValueParameter()
        {
        }

        protected ValueParameter(Hashtable hashtable)
        {
            ExceptionHelper.CheckArgumentNotNull(hashtable, nameof(hashtable));
            _target = hashtable;
        }

        protected ValueParameter(PSObject psObject)
        {
            ExceptionHelper.CheckArgumentNotNull(psObject, nameof(psObject));
            // A PSObject wrapping a Hashtable is stored as the bare Hashtable.
            _target = psObject.ImmediateBaseObject is Hashtable ? (object)(Hashtable)psObject.ImmediateBaseObject : psObject;
        }

        public abstract IDictionary<string, object> ToDictionary();

        protected static IDictionary<string, object> ToDictionary(Hashtable hashtable)
        {
            var result = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

            foreach (DictionaryEntry p in hashtable)
            {
                // Non-string keys are skipped. Keys differing only in case overwrite each other.
                if (p.Key is string key)
                {
                    // Nested hashtables are converted recursively; other values are kept as they
                    // are.
                    result[key] = p.Value is Hashtable ? ToDictionary((Hashtable)p.Value) : p.Value;
                }
            }

            return result;
        }

        protected static IDictionary<string, object> ToDictionary(PSObject psObject)
        {
            var result = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

            // Only gettable note properties are copied, and their values are not converted.
            foreach (var p in psObject.Properties.Where(o => o.MemberType == PSMemberTypes.NoteProperty && o.IsGettable))
            {
                result[p.Name] = p.Value;
            }

            return result;
        }
    }
}
