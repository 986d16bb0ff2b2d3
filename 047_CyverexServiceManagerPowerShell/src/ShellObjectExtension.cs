/*
 * Turns PowerShell output into text, and PowerShell values into GraphObject instances. Formatting
 * returns plain text for strings, or when text is requested, and indented JSON of the converted
 * graph otherwise. Conversion is recursive for hashtables, so nested tables become nested
 * GraphObject values.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Newtonsoft.Json;
using System.Collections;
using System.Management.Automation;

namespace Cyverex.ServiceManager.PowerShell;

public static class ShellObjectExtension
{
    public static string Format(this PSObject psObj, bool asString)
    {
        // A null object formats as an empty string, not as "null".
        if (psObj == null)
        {
            return string.Empty;
        }

        if (psObj.BaseObject is string)
        {
            return psObj.ToString();
        }

        if (asString)
        {
            return psObj.ToString();
        }

        var shellObj = ShellObject.FromObject(psObj);
        var graph = shellObj.ToGraph();

        return JsonConvert.SerializeObject(graph, Formatting.Indented);
    }

    public static GraphObject FromShelToGraph(this object obj)
        => ConvertShellValue(obj) as GraphObject;

    private static object ConvertShellValue(this object obj)
    {
        if (obj == null)
        {
            return null;
        }

        if (obj is GraphObject graph)
        {
            return graph;
        }

        if (obj is PSObject psObj)
        {
            // Someone doing a Export-CliXml
            if (psObj.BaseObject is GraphObject baseObjGraph)
            {
                return baseObjGraph;
            }

            return new ShellObject(psObj).ToGraph();
        }

        if (obj is Hashtable hashTable)
        {
            var hashTableGraph = new GraphObject();
            // Keys become strings and values convert recursively, so @{a=@{b=1}} gives an object
            // whose "a" holds another object with "b" set to 1.
            foreach (var key in hashTable.Keys)
            {
                var value = ConvertShellValue(hashTable[key]);
                hashTableGraph.Set(key.ToString(), value, true);
            }

            return hashTableGraph;
        }

        // Any other value is returned unchanged.
        return obj;
    }
}
