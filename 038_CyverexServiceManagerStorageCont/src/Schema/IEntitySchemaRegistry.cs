/*
 * Registers entity schemas and looks them up by table name, by EDM entity type and namespace, or
 * by request path.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.Contracts.Schema
{
    /// <summary>
    /// Schema registry for entity schemas.
    /// </summary>
    public interface IEntitySchemaRegistry
    {
        T[] GetEntities<T>() where T : IEntitySchema;

        IEntitySchema RegisterEntity<T>(string tableName, string description = null);

        /// <summary>
        /// Names the type by string and namespace, while RegisterEntity&lt;T&gt; takes it as a type
        /// argument.
        /// </summary>
        Task<IEntitySchema> RegisterEntityAsync(string tableName,
            string typeName,
            string @namespace, string description = null);


        IEntitySchema GetSchema(string tableName);

        IEntitySchema GetSchema(IEdmEntityType type, string @namespace);

        IEntitySchema GetSchema(IRequestPath path);

        /// <summary>
        /// Takes only the entity type, with no namespace as GetSchema has.
        /// </summary>
        IEntitySchema GetRuntimeSchema(IEdmEntityType type);

        IEntitySchemaRegistry Copy(bool defaultNameSpaceOnly);
    }
}
