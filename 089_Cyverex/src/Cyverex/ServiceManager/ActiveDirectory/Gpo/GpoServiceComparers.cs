/*
 * Equality comparers for GPO policy settings that both hash by key, so set-based LINQ only
 * compares items whose keys collide. KeyComparer matches on key alone. DiffComparer reports a
 * match only when the keys agree and the graph comparator finds differences, which turns Intersect
 * into a changed-items query. DiffComparer also acts as the comparator's filter and ignores the
 * objectType property.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;
internal class KeyComparer : IEqualityComparer<gpoPolicySetting>
{
    public bool Equals(gpoPolicySetting x, gpoPolicySetting y)
    {
        return x.key.Equals(y.key);
    }

    public int GetHashCode([DisallowNull] gpoPolicySetting obj)
    {
        return obj.key.GetHashCode();
    }
}

internal class DiffComparer : IEqualityComparer<gpoPolicySetting>, IComparatorFilter
{
    private readonly IGraphComparator _graphComparator;

    public DiffComparer(IGraphComparator graphComparator)
    {
        _graphComparator = graphComparator;
    }

    /// <summary>
    /// The sense is inverted compared with usual equality: it returns true for same-key items that
    /// differ and false for identical ones.
    /// </summary>
    public bool Equals(gpoPolicySetting x, gpoPolicySetting y)
    {
        if (x.key.Equals(y.key))
        {
            var diff = _graphComparator.CompareObjects(x, y, false,
                objectType: x.GetObjectType() ?? y.GetObjectType(),
                filter: this);

            return diff.AnyChanges;
        }
        
        return false;

    }

    public int GetHashCode([DisallowNull] gpoPolicySetting obj)
    {
        return obj.key.GetHashCode();
    }

    /// <summary>
    /// Every change is accepted, so only IsIgnoredProperty narrows the comparison.
    /// </summary>
    public ChangeFilterResult CheckChange(IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem)
    {
        return ChangeFilterResult.Accepted;
    }

    public bool IsIgnoredProperty(IEdmStructuredType objectType, string propertyName)
    {
        return propertyName == "objectType";
    }
}
