/*
 * Base contract for the GPO restore services: it checks whether a set of GraphObjects can be
 * restored and lists the Types handled.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface IGpoSupportedTypesService
    {
        bool IsSupportedRestore(IEnumerable<GraphObject> gpoPolicySetting);

        IEnumerable<Type> GetSupportedTypes();
    }
}
