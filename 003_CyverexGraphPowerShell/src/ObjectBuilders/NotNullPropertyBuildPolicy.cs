using System;
using System.Collections.Generic;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    /// <summary>
    /// Property build policy for not null property values.
    /// </summary>
    internal sealed class NotNullPropertyBuildPolicy : IPropertyBuildPolicy
    {
        #region IPropertyBuildPolicy Members
        /// <summary>
        /// Checks whether the given CLR type is supported as the source property.
        /// </summary>
        /// <param name="type">Type to be checked.</param>
        /// <returns>True is the type is supported, false otherwise.</returns>
        bool IPropertyBuildPolicy.IsSupportedSourceType(Type type)
        {
            // Only strings, nullable booleans, nullable dates and string sequences count as
            // supported source types; nullable value types are matched exactly, so a plain bool or
            // DateTimeOffset is not supported.
            if (typeof(string) == type ||
                typeof(Nullable<bool>) == type ||
                typeof(Nullable<DateTimeOffset>) == type ||
                typeof(IEnumerable<string>).IsAssignableFrom(type))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Flag specifying whether it is valid to use null-values for property building.
        /// </summary>
        bool IPropertyBuildPolicy.AllowNullValues
        {
            // Always false, so the object builder skips null-valued properties completely.
            get { return false; }
        }
        #endregion IPropertyBuildPolicy Members
    }
}
