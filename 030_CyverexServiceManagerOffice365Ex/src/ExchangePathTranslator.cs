namespace Cyverex.ServiceManager.Office365.Exchange;

using System.Linq;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

/// <summary>
/// An Exchange path translator.
/// </summary>
public class ExchangePathTranslator : IExchangePathTranslator
{
    private readonly IEdmModel nativeModel;
    private readonly IQueryFactory queryFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExchangePathTranslator"/> class.
    /// </summary>
    /// <param name="queryFactory">The query factory.</param>
    /// <param name="schema">The element schema.</param>
    public ExchangePathTranslator(IQueryFactory queryFactory, IExchangeSchema schema)
    {
        this.nativeModel = schema.NativeModel;
        this.queryFactory = queryFactory;
    }

    /// <summary>
    /// Translates the specified path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// The translated path.
    /// </returns>
    public IRequestPath? Translate(IRequestPath path)
    {
        // A null path gives null rather than an empty native path.
        if (path is null)
        {
            return null;
        }

        // Only segments after the fourth are native, so the first four are dropped; a path of four
        // or fewer segments yields an empty native path.
        var first = path.GetSegments().Skip(4);
        var odataPath = new ODataPath(first);
        var url = new ODataUri { Path = odataPath };
        var builtUri = url.BuildUri(ODataUrlKeyDelimiter.Slash).OriginalString;

        // The native service names operations without the vendor namespace, so the prefix is
        // stripped only when the path ends in an operation.
        if (odataPath.LastSegment is OperationSegment)
        {
            builtUri = builtUri.Replace("microsoft.exo.", string.Empty);
        }

        return this.queryFactory.CreatePath(builtUri, this.nativeModel);
    }

    /// <summary>
    /// Converts to string.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// The path as a string.
    /// </returns>
    public string ToString(IRequestPath path)
        => this.Translate(path)!.ToString(false);

    /// <summary>
    /// Builds the delete reference URI for the specified entity and link paths.
    /// </summary>
    /// <param name="entityPath">The entity path.</param>
    /// <param name="linkPath">The link path.</param>
    /// <returns>
    /// The delete reference URI.
    /// </returns>
    public string BuildDeleteRefPath(IRequestPath entityPath, IRequestPath linkPath)
    {
        var ePath = this.Translate(entityPath)!;
        var lPath = this.Translate(linkPath);

        // A delete reference needs a link key, which exists only when the link path translates and
        // the entity path can target many entities.
        if (lPath is not null && ePath.IsMultiTarget)
        {
            var lastIdentifier = ePath.LastSegment.Identifier;
            // The result reads as the parent path, then the collection name, then the link key,
            // then "$ref", joined with slashes.
            var builder = string.Join("/", ePath.RemoveLastSegment(), lastIdentifier, lPath.LastKey, "$ref");
            var tPath = this.queryFactory.CreatePath(builder, this.nativeModel);
            return tPath.ToString(false);
        }

        // Otherwise the translated entity path is returned as it stands.
        return ePath.ToString(true);
    }
}
