/*
 * Exposes a settable filter and read-only group names, count alias and compute expressions, plus a
 * check of whether a given name is computed.
 */
using System.Collections.Generic;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public interface IQueryApply
    {
        IQueryFilter Filter { get; set; }
        IEnumerable<string> GroupNames { get; }
        string CountAlias { get; }
        bool IsComputed(string name);
        ComputeExpression[] ComputeExpressions { get; }
    }
}
