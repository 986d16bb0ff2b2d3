/*
 * Builds the reader variants over shared request, query and logging services. CreateReader picks
 * the GraphReader mode from the parsed path, and CreateParallelReader wraps that result. The batch
 * methods pass urls, page size, properties, filter and expand to a BatchReader, and
 * StartBatchReadAsync also initializes it before returning.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Provider.Reader;

public class ReaderFactory : IReaderFactory
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IQueryFactory queryFactory;
    private readonly IRequestFactory requestFactory;
    private readonly IFactory<IRequestDispatcher> requestDispatcher;

    public ReaderFactory(IRequestService requestService, IQueryFactory queryFactory, IRequestFactory requestFactory, IFactory<IRequestDispatcher> requestDispatcher, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.queryFactory = queryFactory;
        this.requestFactory = requestFactory;
        this.requestDispatcher = requestDispatcher;
    }

    /// <summary>
    /// A path that is not multi-target gets the single-entity reader, so filter is ignored there.
    /// The original path string, not the parsed one, is what the reader receives.
    /// </summary>
    public IGraphReader CreateReader(string path, string filter, IEnumerable<string> attributes, QueryOption[] extraOptions = null, IDictionary<string, StringValues> headers = null, ExecutionFlow flow = ExecutionFlow.Long)
    {
        var startingPath = queryFactory.CreatePath(path);
        if (!startingPath.IsMultiTarget)
            return new GraphReader(requestService, queryFactory, logger, path, attributes, extraOptions, headers, flow);
        return new GraphReader(requestService, queryFactory, logger, path, filter, attributes, extraOptions, headers, flow);
    }

    public IPageReader CreateParallelReader(string path, string filter, IEnumerable<string> attributes, QueryOption[] extraOptions = null, IDictionary<string, StringValues> headers = null, ExecutionFlow flow = ExecutionFlow.Long)
    {
        // The filter, attributes, options, headers and flow pass unchanged through CreateReader,
        // so the same mode choice applies.
        return new ParallelGraphReader(CreateReader(path, filter, attributes, extraOptions, headers, flow));
    }

    /// <summary>
    /// Each call takes a fresh dispatcher from the dispatcher factory.
    /// </summary>
    public IBatchReader CreateBatchReader(string[] urls, string filter, int pageSize = 500, string[] props = null,
        ExecutionFlow flow = ExecutionFlow.Long, string[] expand = null)
    {
        return new BatchReader(requestFactory, requestDispatcher.GetInstance(), queryFactory, logger, urls, props, filter, pageSize, flow, expand);
    }

    /// <summary>
    /// Returns only after InitAsync completes, so callers get a reader that is already initialized.
    /// </summary>
    public async Task<IBatchReader> StartBatchReadAsync(string[] urls, string filter, int pageSize = 500, string[] props = null,
        ExecutionFlow flow = ExecutionFlow.Long, string[] expand = null)
    {
        var reader = CreateBatchReader(urls, filter, pageSize, props, flow, expand);
        await reader.InitAsync();
        return reader;
    }
}
