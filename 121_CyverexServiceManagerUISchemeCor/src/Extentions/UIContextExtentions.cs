/*
 * String extension helpers that pull pieces out of UI scheme and context identifiers: context ids
 * built from repeated "ctx_" markers, and slash-separated scheme paths that mix Guid segments with
 * "name::value" complex-property segments. Each method works only on its input string and the two
 * constants, with no shared mutable state. GetParentContext uses GetContextLevel to reject ids
 * that have no parent. Malformed input mostly ends in InvalidUISchemeException; GetObjectId
 * returns null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;

namespace Cyverex.ServiceManager.UIScheme.Core.Extentions;

public static class UIContextExtentions
{
    const string ContextPrefix = "ctx_";
    static string[] allSchemeSuffixes = new string[] { "/general/edit", "/edit", "/new", "/part", "/properties" };

    public static string GetParentContext(this string contextId)
    {
        if (GetContextLevel(contextId) < 2)
        {
            throw new InvalidUISchemeException($"Context '{contextId}' does not have a parent");
        }

        // The cut keeps everything before the last "ctx_" and also drops the one separator
        // character in front of it, so "ctx_a_ctx_b" gives "ctx_a".
        var index = contextId.LastIndexOf(ContextPrefix);

        return contextId.Substring(0, index - 1);
    }

    public static string GetNavPropertyName(this string schemePath)
    {
        string result = null;
        // Walks segments from the end and stops at the first Guid; each dot-free segment
        // overwrites result, so the one nearest the Guid wins: "x/{guid}/orders/list" yields
        // "orders".
        var parts = schemePath.Split("/").Reverse();
        foreach (var part in parts)
        {
            if (Guid.TryParse(part, out var _))
            {
                break;
            }

            if (!part.Contains("."))
            {
                result = part;
            }
        }
        if (string.IsNullOrWhiteSpace(result))
        {
            throw new InvalidUISchemeException($"Failed to extract nav property name");
        }

        return result;
    }

    public static string GetPrevId(this string id)
    {
        var index = id.LastIndexOf("_");
        if (index == -1)
        {
            throw new InvalidUISchemeException($"Id '{id}' is invalid");
        }
        // Drops the last "_" and everything after it, so "a_b_c" gives "a_b".
        return id.Substring(0, index);
    }

    public static string CutLastPathSegment(this string id)
    {
        var index = id.LastIndexOf("/");
        if (index == -1)
        {
            throw new InvalidUISchemeException($"Id '{id}' is invalid");
        }
        return id.Substring(0, index);
    }

    public static string CutComplexPathSegment(this string id)
    {
        EnsureThat.EnsureArg.IsNotNullOrWhiteSpace(id);

        var parts = id.Split("/");

        // Removes every complex "::" segment wherever it sits, not only trailing ones.
        return string.Join("/", parts.Where(p => !p.Contains("::")));

    }

    public static string GetObjectId(this string id)
    {
        // "/general/edit" appears before "/edit" in the list, so it matches first. Replace also
        // removes every occurrence of the suffix, not only the one at the end.
        var suffix = Array.Find(allSchemeSuffixes, s => id.EndsWith(s, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            id = id.Replace(suffix, string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        var parts = id.Split("/");

        var filtered = parts.Where(p => !p.Contains("::")).Reverse();

        // When the path ends in a complex segment, the nearest Guid before it is returned;
        // otherwise only a Guid in the final plain segment counts, and anything else yields null.
        if (parts.LastOrDefault()?.Contains("::") ?? false)
        {
            foreach (var part in filtered)
            {
                if (Guid.TryParse(part, out _))
                {
                    return part;
                }
            }
        }
        var last = filtered.FirstOrDefault();

        if (string.IsNullOrWhiteSpace(last))
        {
            return null;
        }

        return Guid.TryParse(last, out var _) ? last : null;
    }

    public static string GetLastPathSegment(this string id)
    {
        var index = id.LastIndexOf("/");
        if (index == -1)
        {
            throw new InvalidUISchemeException($"Id '{id}' is invalid");
        }
        return id.Substring(index + 1);
    }

    public static int GetContextLevel(this string id)
    {
        var level = 0;
        var index = 0;

        // Counts non-overlapping "ctx_" occurrences, so "ctx_1_ctx_2" has level 2.
        while ((index = id.IndexOf(ContextPrefix, index)) != -1)
        {
            index += ContextPrefix.Length;
            level++;
        }

        return level;
    }

    public static bool ParseSchemePath(this string schemePath, out string rootSchemePath, out List<Tuple<string, string>> complexPropertyPaths)
    {
        var parts = schemePath.Split("/");


        // Everything before the first "::" segment becomes the root path: "a/b/p::q/r::s" gives
        // root "a/b" and pairs (p,q) and (r,s). Without any "::" both outputs are null and the
        // result is false.
        var index = Array.FindIndex(parts, p => p.Contains("::"));
        if (index == -1)
        {
            complexPropertyPaths = null;
            rootSchemePath = null;
            return false;
        }

        rootSchemePath = String.Join("/", parts.Take(index));
        complexPropertyPaths = new List<Tuple<string, string>>();

        foreach (var segment in parts.Skip(index))
        {
            var split = segment.Split("::");

            // Segments after the first "::" that do not contain "::" are skipped.
            if (split.Length < 2)
            {
                continue;
            }
            // Only the first two pieces are kept, so "p::q::z" adds (p,q).
            complexPropertyPaths.Add(Tuple.Create(split[0], split[1]));
        }
        return true;
    }
}
