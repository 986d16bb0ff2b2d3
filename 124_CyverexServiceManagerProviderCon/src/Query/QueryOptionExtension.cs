/*
 * Replaces the first option of type T in a list: the factory receives the removed option, or null
 * if there was none, and a non-null result is appended at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public static class QueryOptionExtension
    {
        public static void ReplaceOption<T>(this List<QueryOption> options, Func<T, T> newOptionFactory) where T : QueryOption
        {
            var oldOption = options.OfType<T>().FirstOrDefault();

            if (oldOption is not null)
                options.Remove(oldOption);

            var newOption = newOptionFactory.Invoke(oldOption);

            if (newOption is not null)

                options.Add(newOption);
        }
    }

}
