/*
 * Holds the schema, query factory, external request service and logger that transformers share. It
 * rejects null for any of them at construction, so subclasses can use the protected properties
 * without checks.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Ensure.That;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

public class TransformerBase
{
    protected ISchema EdmScheme { get; }
    protected ILog Log { get; }
    protected IQueryFactory QueryFactory { get; }
    protected IExternalRequestService RequestService { get; }

    public TransformerBase(
        ISchema edmScheme,
        IQueryFactory queryFactory,
        IExternalRequestService requestService,
        ILog log)
    {
        // Each check throws before any property is assigned, so a partly initialized instance is
        // never produced.
        EnsureArg.IsNotNull(edmScheme);
        EnsureArg.IsNotNull(queryFactory);
        EnsureArg.IsNotNull(requestService);
        EnsureArg.IsNotNull(log);

        EdmScheme = edmScheme;
        QueryFactory = queryFactory;
        RequestService = requestService;
        Log = log;
    }
}
