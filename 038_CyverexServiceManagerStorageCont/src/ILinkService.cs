/*
 * Contract for relations between entities. It creates and deletes links singly or in bulk,
 * resolves references by left type, relation and right type, and registers link definitions.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface ILinkService
{
    Task<IEnumerable<string>> CreateLinksAsync(LinkRequest request);
    Task CreateBulkLinksAsync(BulkLinkRequest request);
    IEnumerable<Reference> GetReferences(string leftType, string relation);
    IEnumerable<Reference> GetReferences(string leftType);
    IEnumerable<Reference> GetBackReferences(string rightType);
    Reference GetReference(string leftType, string relation, string rightType);
    Task<bool> HasLinksAsync(string type, string id);
    Task<long> DeleteAllLinksAsync(string type, IEnumerable<Guid> ids, ITransactionScope scope);
    /// <summary>
    /// Runs a caller-supplied operation over the links of the given ids inside the given scope. The
    /// operation receives command conditions, a string and that scope, and returns a count, which
    /// this method returns as a long.
    /// </summary>
    Task<long> PerformLinksOperationAsync(string type, IEnumerable<Guid> ids, ITransactionScope scope,
        Func<IEnumerable<CommandCondition>, string, ITransactionScope, Task<long>> operation);
    Task<IEnumerable<string>> DeleteLinkAsync(LinkRequest request);
    Task RegisterDefinitionsAsync();
    Task<long> CreateDefinitionAsync(LinkDefinition defintion);
    /// <summary>
    /// The return type is nullable, so callers must handle a type triple that has no definition
    /// type.
    /// </summary>
    long? GetDefinitionType(string leftType, string relation, string rightType);
    Task<ReferenceValue[]> QueryLinksAsync(IEnumerable<Reference> references, IEnumerable<string> leftIds);
    /// <summary>
    /// Mirrors QueryLinksAsync, but starts from right-side ids instead of left-side ids.
    /// </summary>
    Task<ReferenceValue[]> QueryRightLinksAsync(IEnumerable<Reference> references, IEnumerable<string> rightIds);
}
