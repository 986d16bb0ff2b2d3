/*
 * Holds one request's query options and turns them back into a list of query string options
 * through Build. They are built either from ASP.NET OData request options or from a parsed OData
 * URI plus extra options. The request constructor reads $delta and $advancedSearch from the raw
 * query string into custom options. The URI constructor takes custom options as given and only
 * interprets $delta. Applying the options to data is delegated to the injected binder, which
 * receives this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnsureThat;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class QueryOptions : IQueryOptions
    {
        private readonly IQueryBinder binder;
        private readonly IEnumerable<QueryOption> customOptions;

        public QueryOptions(ODataQueryOptions odataOptions,
            IQueryBinder binder)
        {
            EnsureArg.IsNotNull(odataOptions);

            this.binder = binder;

            // Paging
            Skip = odataOptions.Skip != null ? odataOptions.Skip.Value : 0;
            // A missing $skip or $top becomes 0, which Build and the binder both treat as not set.
            Top = odataOptions.Top != null ? odataOptions.Top.Value : 0;
            // The tokens are read from the raw option text, and a null RawValues leaves both null.
            SkipToken = odataOptions.RawValues?.SkipToken;
            DeltaToken = odataOptions.RawValues?.DeltaToken;

            if (odataOptions.OrderBy?.OrderByClause != null)
            {
                Order = new QueryOrder(odataOptions.OrderBy?.OrderByClause);
            }

            if (odataOptions?.Apply?.ApplyClause != null)
            {
                Apply = new QueryApply(odataOptions.Apply.ApplyClause);
            }

            // Requested path
            Path = new RequestPath(odataOptions.Context.Path.Path);

            // Search filters
            if (odataOptions.Filter != null)
            {
                // The raw request text is kept as Value, so Build sends the filter back as it was
                // written rather than in a regenerated form.
                Filter = new QueryFilter(odataOptions.Filter.FilterClause, odataOptions.Filter.RawValue);
            }

            // Attributes
            Attributes = new QueryAttributes(odataOptions.SelectExpand?.SelectExpandClause, Path?.EntityType);

            // Additional query options
            var queryParams = odataOptions.Request?.Query;
            if (queryParams != null)
            {
                // Delta option
                if (queryParams.TryGetValue("$delta", out var val) && val.Any() && bool.TryParse(val, out var isDelta))
                {
                    // Only a value that bool.TryParse accepts, such as true or False, sets the
                    // flag. This assignment replaces customOptions, so $delta is handled before
                    // $advancedSearch, which appends.
                    this.IsDelta = isDelta;
                    customOptions = new QueryOption[] { new DeltaOption(isDelta) };
                }

                // Advanced search option
                if (queryParams.TryGetValue("$advancedSearch", out val) && val.Any() && bool.TryParse(val, out var isAdvancedSearch))
                {
                    // Appends to whatever $delta produced, or starts from empty when $delta was
                    // absent or unparsable. For example, $delta=true&$advancedSearch=false yields
                    // a DeltaOption followed by an AdvSearchOption.
                    customOptions = (customOptions ?? Enumerable.Empty<QueryOption>()).Append(new AdvSearchOption(isAdvancedSearch)).ToArray();
                }
            }
        }

        public QueryOptions(ODataUri odataUri, IEnumerable<QueryOption> customOptions, IQueryBinder binder)
        {
            EnsureArg.IsNotNull(odataUri);

            this.binder = binder;

            // Paging
            Skip = (int)(odataUri.Skip ?? 0);
            // The parser's long values are narrowed to int here, and missing values become 0.
            Top = (int)(odataUri.Top ?? 0);
            SkipToken = odataUri.SkipToken;
            DeltaToken = odataUri.DeltaToken;

            if (odataUri.OrderBy != null)
            {
                Order = new QueryOrder(odataUri.OrderBy);
            }

            // Requested path
            this.Path = new RequestPath(odataUri.Path);

            // Search filters
            if (odataUri.Filter != null)
            {
                // Passing null makes QueryFilter rebuild the text from the clause.
                Filter = new QueryFilter(odataUri.Filter, null);
            }

            if (odataUri.Apply != null)
            {
                Apply = new QueryApply(odataUri.Apply);
            }

            // Attributes
            Attributes = new QueryAttributes(odataUri.SelectAndExpand, Path?.EntityType);
            // Kept as given and re-emitted by Build. Only $delta is interpreted, so any other
            // entry passes through untouched.
            this.customOptions = customOptions;

            // Additional query options
            if (customOptions != null)
            {
                // Delta option
                var opt = customOptions.FirstOrDefault(item => item.Name == "$delta")?.Value;
                // A missing or non-boolean $delta value leaves IsDelta false.
                if (opt != null && bool.TryParse(opt, out var isDelta))
                {
                    this.IsDelta = isDelta;
                }
            }
        }

        /// <summary>
        /// Null when no path is set.
        /// </summary>
        public IEdmEntityType EntityType => Path?.EntityType;

        public int Skip { get; set; }

        public int Top { get; set; }

        public IQueryOrder Order { get; set; }

        public IQueryApply Apply { get; set; }

        public IQueryFilter Filter { get; set; }

        public IRequestPath Path { get; set; }

        public IQueryAttributes Attributes { get; set; }

        public string SkipToken { get; set; }

        public string DeltaToken { get; set; }

        public bool IsDelta { get; private set; }

        /// <summary>
        /// Produce query options from search attributes
        /// </summary>
        public IEnumerable<QueryOption> Build()
        {
            // The order of the adds fixes the output order: select, expand, filter, skip, apply,
            // top, skipToken, deltaToken, orderBy, then the custom options.
            var options = new List<QueryOption>();

            // Attributes
            if (Attributes != null)
            {
                // No $select is emitted when all attributes are selected or when none are listed.
                if (!Attributes.IsAllSelected && Attributes.Selected.Any())
                {
                    options.Add(new SelectOption(Attributes.Selected));
                }

                if (Attributes.Expanded.Any())
                {
                    // Each expanded attribute carries its own nested selection from
                    // GetExpandSelection.
                    var expanded = Attributes.Expanded.Select(a => new ExpandOptionItem(a, Attributes.GetExpandSelection(a).ToArray()));
                    options.Add(new ExpandSelectedOption(expanded.ToArray()));
                }
            }

            // search
            if (!string.IsNullOrWhiteSpace(Filter?.Value))
            {
                // The filter text is percent-encoded so it can sit in a query string, so Name eq 5
                // becomes Name%20eq%205.
                options.Add(new FilterOption(Uri.EscapeDataString(Filter.Value)));
            }

            // skip
            if (Skip > 0)
            {
                // Zero or negative values are left out, matching the not-set convention.
                options.Add(new SkipOption(Skip));
            }

            // apply
            if (Apply != null)
            {
                options.Add(new ApplyOption($"{Apply}"));
            }

            // top
            if (Top > 0)
            {
                options.Add(new TopOption(Top));
            }

            // skipToken
            if (!string.IsNullOrWhiteSpace(SkipToken))
            {
                options.Add(new SkipTokenOption(SkipToken));
            }

            // deltaToken
            if (!string.IsNullOrWhiteSpace(DeltaToken))
            {
                options.Add(new DeltaTokenOption(DeltaToken));
            }

            // orderBy
            if (!string.IsNullOrWhiteSpace(Order?.Value))
            {
                options.Add(new OrderOption(Order.Value));
            }

            // canned
            if (customOptions != null)
            {
                // Custom options go last. With the request constructor they are the $delta and
                // $advancedSearch entries read from the query string.
                options.AddRange(customOptions.ToArray());
            }

            return options;
        }

        public IEnumerable<GraphObject> ApplyToGraph(IEnumerable<GraphObject> entities)
        {
            // Passes this instance, so the binder reads Filter, Order, Skip and Top from it.
            return binder.ApplyToGraph(entities, this);
        }

        public IEnumerable<T> ApplyTo<T>(IEnumerable<T> entities) where T : class
        {
            // Delegates the same way for other class types, where the binder uses Path and
            // Filter.Value to build its $apply filter.
            return binder.ApplyTo(entities, this);
        }
    }
}
