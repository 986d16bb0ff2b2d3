/*
 * Reads objects from a service-manager endpoint through IRequestService, either as one entity or
 * as a paged collection. The collection constructor builds default query options once: the page
 * size, plus the select and expand lists merged with the requested attributes. Each ReadNextAsync
 * call then sends one search. The first uses $skip and the filter; later ones replay the
 * continuation link's query string, with the defaults taking precedence. The fields skip, nextLink
 * and Finished carry state between calls, and when no continuation link remains the delta token is
 * kept in DeltaLink. The single-entity constructor turns reading into a one-shot GET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Provider.Reader;

public class GraphReader : IGraphReader, IPageReader
{
    /// <summary>
    /// Page size used when the extra options carry no TopOption.
    /// </summary>
    private const int defaulPageSize = 500;
    private readonly IDictionary<string, StringValues> customHeaders;

    private readonly ExecutionFlow flow;
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly bool singleEntity;
    private readonly ITimeWatcher timeWatcher = TimeWatcher.Create();
    /// <summary>
    /// Running count of returned items; it is sent as $skip only on a request built while nextLink
    /// is null.
    /// </summary>
    private int skip;

    private string nextLink;
    private readonly string filter;

    /// <summary>
    /// Collection reader: all extra options are kept, and $top is added as 500 if absent, kept if
    /// non-zero, or removed when its value is 0 so no page size is sent.
    /// </summary>
    public GraphReader(IRequestService requestService, IQueryFactory queryFactory, ILog logger,
        string startingPath, string filter, IEnumerable<string> attributes,
        QueryOption[] extraOptions,
        IDictionary<string, StringValues> customHeaders,
        ExecutionFlow flow)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.filter = filter;
        this.customHeaders = customHeaders;
        this.flow = flow;

        StartingPath = startingPath;
        var options = new List<QueryOption>();

        if (extraOptions != null)
            options.AddRange(extraOptions);

        // Add page size if not in options.
        if (options.FirstOrDefault(item => item is TopOption) is not TopOption topOption)
            options.Add(new TopOption(defaulPageSize));
        else if (topOption.IntValue == 0) options.Remove(topOption);

        if (attributes != null)
        {
            var attrs =
                queryFactory.CreateOptions(startingPath, attributes)
                    .Attributes;

            ProcessSelection(attrs, options);
        }


        DefaultOptions = options;
    }

    /// <summary>
    /// Single-entity reader: only SelectOption entries survive from the extra options, and no $top
    /// is added, since the entity is fetched with GetAsync rather than searched.
    /// </summary>
    public GraphReader(IRequestService requestService, IQueryFactory queryFactory, ILog logger, string startingPath, IEnumerable<string> attributes,
        QueryOption[] extraOptions,
        IDictionary<string, StringValues> customHeaders,
        ExecutionFlow flow)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.customHeaders = customHeaders;
        this.flow = flow;

        singleEntity = true;
        StartingPath = startingPath;
        var options = new List<QueryOption>();

        if (extraOptions != null)
            options.AddRange(extraOptions.OfType<SelectOption>());

        if (attributes != null)
        {
            var attrs =
                queryFactory.CreateOptions(startingPath, attributes)
                    .Attributes;

            ProcessSelection(attrs, options);
        }

        DefaultOptions = options;
    }

    public IEnumerable<QueryOption> DefaultOptions { get; set; }

    public string StartingPath { get; private set; }
    public string DeltaLink { get; private set; }
    public bool Finished { get; private set; }

    public async Task<IList<GraphObject>> ReadNextAsync()
    {
        // Returning null here is what stops ReadAllAsync once paging or the single read has
        // completed.
        if (Finished) return null;

        if (singleEntity)
        {
            return await SingleReadNextAsync();
        }

        SearchResponse resp = null;
        List<GraphObject> result;
        if (nextLink == null)
        {
            // Copied so that adding $skip and $filter does not change DefaultOptions for later
            // calls.
            var opts = new List<QueryOption>(DefaultOptions);

            opts.Add(new SkipOption(skip));

            if (!string.IsNullOrEmpty(filter))
            {
                opts.Add(new FilterOption(filter));
            }

            logger.Debug("Reading " + StartingPath);
            resp = await requestService.SearchAsync(StartingPath, null, opts, flow, customHeaders);
        }
        else
        {
            logger.Debug("Reading " + StartingPath + nextLink);
            // Each key in the continuation link's query string becomes an option, so the server's
            // paging parameters such as $skiptoken are sent back as received.
            var parsedOpts = System.Web.HttpUtility.ParseQueryString(nextLink);
            var opts = parsedOpts.AllKeys
                .Select(item => CreateQueryOption(item, parsedOpts.Get(item))).ToList();

            // With override on, a default of the same name replaces the link's value; for example,
            // a link carrying $top=100 with a default $top of 500 sends 500. A name absent from
            // the defaults keeps the link's value.
            CopyDefaultOption("$delta", opts, true);
            CopyDefaultOption("$select", opts, true);
            CopyDefaultOption("$expand", opts, true);
            CopyDefaultOption("$top", opts, true);
            CopyDefaultOption("$advancedSearch", opts, true);

            resp = await requestService.SearchAsync(StartingPath, null, opts, flow, customHeaders);
        }

        var reader = resp.GetOnePageReader();
        result = await reader.ToListAsync();
        nextLink = reader.GetNextLink();

        // Finished is set only when the server gives no further link; DeltaLink then takes the
        // $deltatoken parameter of the delta link, and stays as it was if no delta link came back.
        if (nextLink == null)
        {
            Finished = true;
            var deltaLink = reader.GetDeltaLink();

            if (deltaLink != null) DeltaLink = System.Web.HttpUtility.ParseQueryString(deltaLink).Get("$deltatoken");
        }

        skip += result.Count;
        return result;
    }

    /// <summary>
    /// Only $skiptoken gets its own option type; every other name becomes a plain name/value
    /// option.
    /// </summary>
    private static QueryOption CreateQueryOption(string name, string value)
    {
        QueryOption option;

        switch (name)
        {
            case "$skiptoken":
                option = new SkipTokenOption(value);
                break;
            default:
                option = new QueryOption(name, value);
                break;
        }

        return option;
    }


    public async Task<IList<GraphObject>> ReadAllAsync()
    {
        List<GraphObject> result = new();
        // An empty page does not stop the read; paging goes on while a continuation link remains.
        while (!Finished)
        {
            var cur = await ReadNextAsync();

            // A null page means the single-entity read found nothing or the reader was already
            // finished.
            if (cur == null) break;

            result.AddRange(cur);
        }

        return result;
    }

    /// <summary>
    /// Finished is set before the request, so the reader counts as done even if the call throws. A
    /// 404 is logged and yields null; other errors propagate. The request is timed by timeWatcher.
    /// </summary>
    private async Task<IList<GraphObject>> SingleReadNextAsync()
    {
        Finished = true;
        using (timeWatcher.Start())
        {
            try
            {
                logger.Debug("Reading " + StartingPath);
                var result = await requestService.GetAsync(StartingPath, null, DefaultOptions, flow, customHeaders);
                return new List<GraphObject> { result };
            }
            catch (StatusCodeException sce) when (sce.StatusCode == HttpStatusCode.NotFound)
            {
                logger.Info("Single-valued link was not found: " + StartingPath);
            }
        }

        return null;
    }

    /// <summary>
    /// Puts the default option named name into targetOpts, first removing any existing entry of
    /// that name when the default exists and either no entry is present or override is true.
    /// </summary>
    private void CopyDefaultOption(string name, List<QueryOption> targetOpts, bool overrideOption)
    {
        var opt = targetOpts.FirstOrDefault(o => o.Name == name);

        if (opt == null || overrideOption)
        {
            var defaultOpt = DefaultOptions.FirstOrDefault(o => o.Name == name);
            if (defaultOpt != null)
            {
                if (opt != null)
                    targetOpts.Remove(opt);

                targetOpts.Add(defaultOpt);
            }
        }
    }

    /// <summary>
    /// Merges the requested attributes into any existing select and expand options without
    /// duplicates. For example, an existing select of a,b plus selected b,c becomes one
    /// SelectOption of a,b,c, appended at the end of the list.
    /// </summary>
    private void ProcessSelection(IQueryAttributes attrs, List<QueryOption> targetOpts)
    {
        if (attrs.Selected.Any())
            if (targetOpts.FirstOrDefault(item => item is SelectOption) is not SelectOption selectOption)
            {
                targetOpts.Add(new SelectOption(attrs.Selected));
            }
            else
            {
                targetOpts.Remove(selectOption);
                targetOpts.Add(new SelectOption(selectOption.Values.Concat(attrs.Selected).Distinct()));
            }

        if (attrs.Expanded.Any())
            if (targetOpts.FirstOrDefault(item => item is ExpandOption) is not ExpandOption expandOption)
            {
                targetOpts.Add(new ExpandOption(attrs.Expanded));
            }
            else
            {
                targetOpts.Remove(expandOption);
                targetOpts.Add(new ExpandOption(expandOption.Values.Concat(attrs.Expanded).Distinct()));
            }
    }
}
