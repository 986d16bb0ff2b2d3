/*
 * Extension methods that lazily narrow a sequence of LinkDefinition values by the type names on
 * their left and right ends, compared case-insensitively. Filter requires each given side to
 * match, while FilterAny accepts a match on either side.
 */
namespace Cyverex.ServiceManager.Storage;

using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

public static class Ext
{

    /// <summary>
    /// A null leftType or rightType accepts every definition on that side, while a given one skips
    /// definitions whose type on that side is null. For example, leftType "user" with rightType
    /// null yields each definition whose LeftType is "User" or "USER", whatever its RightType.
    /// </summary>
    public static IEnumerable<LinkDefinition> Filter(this IEnumerable<LinkDefinition> defs, string leftType = null, string rightType = null)
    {
        // Nothing runs until the result is enumerated, and each enumeration walks defs again.
        foreach (var def in defs)
        {
            if ((leftType == null || (def.LeftType != null && def.LeftType.Equals(leftType, StringComparison.OrdinalIgnoreCase))) &&
                (rightType == null || (def.RightType != null && def.RightType.Equals(rightType, StringComparison.OrdinalIgnoreCase))))
            {
                yield return def;
            }
            else if ((leftType == null || (def.LeftType != null && def.LeftType.Equals(leftType, StringComparison.OrdinalIgnoreCase))) &&
                     (rightType == null || (def.RightType != null && def.RightType.Equals(rightType, StringComparison.OrdinalIgnoreCase))))
            {
                var _def = def.Clone();
                if (leftType != null)
                {
                    _def.LeftType = leftType;
                }
                if (rightType != null)
                {
                    _def.RightType = rightType;
                }

                yield return _def;
            }
        }
    }

    /// <summary>
    /// Yields a definition when either its RightType or its LeftType equals type, ignoring case.
    /// For example, "group" matches a definition with LeftType "Group" as well as one with
    /// RightType "GROUP".
    /// </summary>
    public static IEnumerable<LinkDefinition> FilterAny(this IEnumerable<LinkDefinition> defs, string type)
    {
        foreach (var def in defs)
        {
            if (def.RightType.Equals(type, StringComparison.OrdinalIgnoreCase) || def.LeftType.Equals(type, StringComparison.OrdinalIgnoreCase))
            {
                yield return def;
            }
            else
            {
                var leftMatch = def.LeftType.Equals(type, StringComparison.OrdinalIgnoreCase);
                var rightMatch = def.RightType.Equals(type, StringComparison.OrdinalIgnoreCase);
                if (leftMatch || rightMatch)
                {
                    var _def = def.Clone();
                    if (leftMatch)
                    {
                        _def.LeftType = type;
                    }
                    if (rightMatch)
                    {
                        _def.RightType = type;
                    }

                    yield return _def;
                }
            }
        }
    }
}
