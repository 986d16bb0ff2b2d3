/*
 * Builds IQueryOptions from ODataQueryOptions, or from a string path with optional attributes and
 * options. Builds a SelectExpandClause from a path and attributes. Builds IRequestPath values from
 * a string, with or without an IEdmModel, from segments or from an ODataPath, and TryCreatePath is
 * the non-throwing-style counterpart for strings.
 */
using System.Collections.Generic;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public interface IQueryFactory
    {
        IQueryOptions CreateOptions(ODataQueryOptions odataOptions);
        IQueryOptions CreateOptions(string fullPath, IEnumerable<QueryOption> options = null);
        IQueryOptions CreateOptions(string path, IEnumerable<string> attributes = null, IEnumerable<QueryOption> options = null);

        SelectExpandClause CreateSelectClause(string path, IEnumerable<string> attributes = null);

        IRequestPath CreatePath(string fullPath);
        IRequestPath TryCreatePath(string fullPath);
        IRequestPath CreatePath(string fullPath, IEdmModel model);
        IRequestPath CreatePath(IEnumerable<string> pathSegments);
        IRequestPath CreatePath(ODataPath odataPath);
    }
}
