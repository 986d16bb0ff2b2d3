/*
 * Not-found error for a schema that cannot be resolved, built from either a raw request path
 * string or a parsed path.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;


namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions;

public class SchemaNotFoundException : NotFoundException
{
    public SchemaNotFoundException(string requestPath)
        : base(string.Format(Errors.Storage_SchemaNotFound, requestPath))
    {
    }


    /// <summary>
    /// The entity type name fills the message format. A null EntityType becomes a null argument,
    /// which string.Format renders as empty text.
    /// </summary>
    public SchemaNotFoundException(IRequestPath path)
        : base(string.Format(Errors.Storage_SchemaNotFoundType, path.EntityType?.Name))
    {
    }
}
