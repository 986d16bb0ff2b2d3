/*
 * Declares data-annotation validation with two calls: each returns a success flag, fills a
 * caller-supplied result collection and takes optional context items, and the second is generic.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    public interface IDataAnnotationsValidator
    {
        bool TryValidateObject(object obj, ICollection<ValidationResult> results, IDictionary<object, object> validationContextItems = null);

        bool TryValidateObjectRecursive<T>(T obj, List<ValidationResult> results, IDictionary<object, object> validationContextItems = null);
    }
}
