/*
 * Runs a search against a path and streams up to ResultSize matching graph objects to the
 * pipeline, following result pages as needed. SearchAsync adds paging and advanced-search options
 * to the options built by the base class. It then reads items through ReadNextAsync, which applies
 * the optional PostFilter script block. ReadNextGraphAsync handles moving within a page and on to
 * the next page.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Management.Automation;
using System.Threading.Tasks;

[Cmdlet(VerbsCommon.Search, "Entity")]
public class SearchEntityCmdlet : QueryEntityCmdletBase
{

    [Parameter(Mandatory = false)]
    public int ResultSize { get; set; } = 1000;

    [Parameter(Mandatory = false)]
    public int PageSize { get; set; }

    [Parameter(Mandatory = false)]
    public ScriptBlock PostFilter { get; set; }

    [Parameter(Mandatory = false)]
    public SwitchParameter AdvancedSearch { get; set; }

    protected override async Task SearchAsync(QueryOption[] options)
    {
        // A PageSize of zero adds no top option.
        if (this.PageSize != 0)
            AddToOptions(new TopOption(this.PageSize), ref options);

        if (this.AdvancedSearch.IsPresent)
            AddToOptions(new AdvSearchOption(), ref options);
        
        var response = await this._requestService.SearchAsync(this.Path, this.Property, options);

        var idx = 0;
        // idx counts only written objects, so items rejected by PostFilter do not use up
        // ResultSize.
        while (idx < this.ResultSize)
        {
            var obj = await ReadNextAsync(response.Items);
            if (obj is null)
                break;

            try
            {
                WriteObject(obj);
            }
            catch (Exception ex)
            {
                if (this._logger.IsWarnEnabled)
                    this._logger.Warn($"PS WriteObject failed for {obj}", ex);

                throw;
            }
            idx++;
        }
    }

    private async Task<GraphObject> ReadNextAsync(IGraphEnumerator enumerator)
    {
        while (true)
        {
            var item = await this.ReadNextGraphAsync(enumerator);
            // Loops until an item passes the filter or the results run out. With no PostFilter,
            // every item is returned as read.
            if (item is null || this.PostFilter is null)
                return item;

            if (this.GraphPostFilter(item))
                return item;
        }
    }

    private async Task<GraphObject> ReadNextGraphAsync(IGraphEnumerator enumerator)
    {
        if (await enumerator.MoveNextAsync())
            return enumerator.Current;

        // When the current page is used up, one next page is fetched if a next link exists. If
        // that page yields no item, null is returned and the search ends.
        if (enumerator.GetNextLink() != null)
        {
            await enumerator.NextPageAsync();

            if (await enumerator.MoveNextAsync())
                return enumerator.Current;
        }

        return null;
    }

    private bool GraphPostFilter(GraphObject item)
    {
        if (item is null)
            return false;

        try
        {
            // The script text is wrapped so that $_ refers to the item. For example, the filter
            // $_.Name -eq 'x' runs as param ($prm) & { $_ = $prm; $_.Name -eq 'x' }, with the
            // wrapped item passed in as $prm.
            var scriptResult = this.InvokeCommand.InvokeScript(String.Format("param ($prm) & {{ $_ = $prm; {0} }}", PostFilter), new[] { new PSGraphObject(item) });
            // Only the first output counts. No output rejects the item, a bool decides it, and any
            // other value accepts the item with a debug log entry.
            var psbool = scriptResult.FirstOrDefault();
            if (psbool is null)
                return false;

            if (psbool.BaseObject is bool b)
                return b;

            this._logger.Debug("PS: Search postfilter returned non-bool value " + psbool.Format(true));

            return true;
        }
        catch (Exception ex)
        {
            this._logger.Warn($"PS: Search postfilter failed for {item}", ex);
            throw;
        }
    }

    /// <summary>
    /// Builds a new array with the option appended, so a null array becomes a one-element array.
    /// </summary>
    private static void AddToOptions(QueryOption opt, ref QueryOption[] options)
    {
        var list = options == null ? new List<QueryOption>() : options.ToList();
        list.Add(opt);
        options = list.ToArray();
    }
}
