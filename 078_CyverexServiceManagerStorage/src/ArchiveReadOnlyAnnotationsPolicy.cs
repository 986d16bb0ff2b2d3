/*
 * Makes requests whose path starts with the literal "archive" read-only through the base
 * annotations policy. The createReport and queryReportJob operations are exempt: their actions are
 * kept while the others are removed.
 */
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using log4net;

namespace Cyverex.ServiceManager.Storage;

sealed class ArchiveReadOnlyAnnotationsPolicy : ReadOnlyAnnotationsPolicyBase
{
    private readonly Operation _reportOperation;
    private readonly Operation _queryReportJobOperation;

    public ArchiveReadOnlyAnnotationsPolicy(ILog logger, ISchema schema)
        : base(logger, schema, BuiltinPolicyId.ArchiveReadOnlyEffectiveAnnotations)
    {
        // Each lookup keeps the first operation the schema returns for that name, and RemoveAction
        // compares against its signature.
        _reportOperation = schema.FindOperations("createReport").FirstOrDefault();
        _queryReportJobOperation = schema.FindOperations("queryReportJob").FirstOrDefault();
    }

    protected override Task<bool> MustBeReadOnlyAsync(ActionRequest request)
    {
        // archive only gateway
        return Task.FromResult(request.Path.FirstLiteral == "archive");
    }

    protected override void RemoveAction(Operation operation, Cyverex.ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation annotation)
    {
        // Matching is by signature, so an operation with either exempt signature keeps its action
        // and any other goes to the base removal.
        if (operation.Signature != _reportOperation.Signature
            && operation.Signature != _queryReportJobOperation.Signature)
        {
            base.RemoveAction(operation, annotation);
        }
    }
}
