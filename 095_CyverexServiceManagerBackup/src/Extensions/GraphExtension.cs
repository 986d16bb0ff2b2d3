/*
 * Adds two predicates on GraphObject: IsDeleted checks the "deletedDateTime" property with
 * IsNotNullValue, and IsDeltaRemoved checks whether the "@removed" property is set with
 * IsValueSet.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;

using log4net;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup.Extensions
{
    static class GraphExtension
    {
        internal static bool IsDeleted(this GraphObject item)
        {
            return item.IsNotNullValue("deletedDateTime");
        }

        internal static bool IsDeltaRemoved(this GraphObject item)
        {
            return item.IsValueSet("@removed");
        }

    }
}
