/*
 * Graph filters that decide from a boolean carried in a key/value parameter whether a graph object
 * passes. Each filter lets the object through when the parameter is not a KeyValuePair with a bool
 * value. The async form runs the synchronous predicate with an empty key.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Schema
{
    public class NegativeBoolFilter : IGraphFilter
    {
        /// <summary>
        /// The empty key is what the predicate then passes to input.Get.
        /// </summary>
        public Task<bool> PredicateAsync(Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject input, object parameter) => Task.FromResult(Predicate(input, parameter, string.Empty));

        public bool Predicate(Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject input, object parameter, string key)
        {
            // Passes exactly when the flag is false; for example, a flag of true rejects the
            // object.
            if (parameter is KeyValuePair<string, object> kvp && kvp.Value is bool value)
            {
                return !value;
            }

            return true;
        }
    }

    public class HideWhenEmptyFilter : IGraphFilter
    {
        public Task<bool> PredicateAsync(Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject input, object parameter) => Task.FromResult(Predicate(input, parameter, string.Empty));

        public bool Predicate(Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject input, object parameter, string key)
        {
            // A false flag turns the filter off; a true flag keeps the object only when the keyed
            // value is present and, if it is a string, non-empty.
            if (parameter is KeyValuePair<string, object> kvp && kvp.Value is bool value)
            {
                var attr = input.Get(key);

                if (!value)
                {
                    return true;
                }
                else if (attr != null)
                {
                    // For example, with the flag true, "" is rejected while 0 or "x" passes, since
                    // only strings are checked for emptiness.
                    return attr is not string strValue || !string.IsNullOrEmpty(strValue);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
    }
}
