/*
 * Converts shell result objects into Exchange graph objects by copying each property, optionally
 * camel-casing its name, and recursing into nested objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Exchange.Extensions
{
    public static class ShellExtension
    {
        #region Public and internal methods

        /// <summary>
        /// Nested objects, and the items of sequences of shell objects, become plain ExchangeObject
        /// instances rather than T, and take the same camelize flag. The sequence check runs before
        /// the IList check, so a list of shell objects is converted rather than copied. Other lists
        /// and scalar values are stored unchanged.
        /// </summary>
        public static T ToGraph<T>(this IShellObject shellObject, bool camelize = true)
            where T : ExchangeObject, new()
        {
            var graphObject = new T();
            var propNames = shellObject.GetPropNames();
            foreach (var propName in propNames)
            {
                var value = shellObject.GetValue(propName);
                var name = camelize ? propName.Camelize() : propName;

                if (value is IShellObject)
                {
                    graphObject.Set(name, ToGraph<ExchangeObject>(value as IShellObject, camelize), false);
                }
                else if (value is IEnumerable<IShellObject>)
                {
                    graphObject.Set(
                        name,
                        (value as IEnumerable<IShellObject>)
                            .Select(item => ToGraph<ExchangeObject>(item, camelize))
                            .ToArray(),
                        false);
                }
                else if (value is IList)
                {
                    graphObject.Set(name, value, false);
                }
                else
                {
                    graphObject.Set(name, value, false);
                }
            }
            return graphObject;
        }
        #endregion
    }
}
