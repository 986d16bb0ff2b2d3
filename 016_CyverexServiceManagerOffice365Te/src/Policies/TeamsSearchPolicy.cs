/*
 * Intercepts pipeline stages for Microsoft Graph teams and channels under Office paths. A team
 * search becomes a search over groups filtered to those provisioned as a Team, and each group's
 * team is then read in batches. Channel gets, creates and searches get their objectName prefixed
 * with the parent team's display name. Team names are shared through the cache under
 * "TeamsSearchPolicy_{id}" with a five-minute absolute expiry: team searches and lookups fill it,
 * and team updates clear it. Pre-search hands results to post stages through policy data, and
 * paging passes the groups next link around as a Smaz-compressed hex skip token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using log4net;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;

namespace Cyverex.ServiceManager.Office365.Teams.Policies
{
    internal sealed class TeamsSearchPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Sets how many group paths go into one batch reader, and is the top that replaces an
        /// internal request's top during a team search.
        /// </summary>
        private const int batchSize = 20;

        private readonly IEdmEntityType teamType;
        private readonly IEdmEntityType channelType;
        private readonly IEdmEntityType groupType;
        private readonly IRequestService requestService;
        private readonly IReaderFactory readerFactory;
        private readonly IQueryFactory queryFactory;
        private readonly ICacheService cacheService;
        private readonly IAzureAuthChecker authService;

        public TeamsSearchPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService,
            IReaderFactory readerFactory,
            IQueryFactory queryFactory,
            IAzureAuthChecker authService,
            ICacheService cacheService)
            : base(logger, PolicyType.Pipeline, BuiltinPolicyId.TeamsSearch)
        {
            // Resolved once from the schema; the handlers compare request.EntityType against these
            // instances with ==.
            teamType = schema.GetEntityType("microsoft.graph.team");
            channelType = schema.GetEntityType("microsoft.graph.channel");
            groupType = schema.GetEntityType("microsoft.graph.group");

            this.requestService = requestService;
            this.readerFactory = readerFactory;
            this.queryFactory = queryFactory;
            this.cacheService = cacheService;
            this.authService = authService;
        }

        /// <summary>
        /// Channel searches under an Office path are checked first; team searches must also pass
        /// the path shape test in IsTeamsSearch.
        /// </summary>
        public override Task PreSearchAsync(SearchRequest request)
        {
            // Skip?
            if (request.EntityType == channelType && request.Path.IsOfficePath())
            {
                return HandleChannelPreSearchAsync(request);
            }
            else if (IsTeamsSearch(request))
            {
                return HandleTeamsPreSearchAsync(request);
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        public override async Task PreGetAsync(GetObjectRequest request)
        {
            // Only single-target navigation requests on Office paths are answered here; other gets
            // pass through untouched.
            if (request is GetNavigationRequest navigationRequest && !request.IsMultiTarget && request.Path.IsOfficePath())
            {
                var navProp = navigationRequest.Property;

                // Team?
                if (request.EntityType == teamType && navProp.Name == "team" && navProp.DeclaringType == channelType)
                {
                    // Takes the sub path of SegmentCount minus 3 segments as the parent team's
                    // path for a channel's "team" navigation.
                    var parentTeamPath = request.Path.GetSubPath(request.Path.SegmentCount - 3);
                    // A null attribute list is passed when everything is selected, so the full
                    // object is requested.
                    var cachedTeam = await requestService.GetAsync(parentTeamPath.ToString(true), (request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.All), request.QueryOptions.Build(), request.Flow);
                    request.SetResult(cachedTeam);
                    request.SetHandlerId(Id);
                }

                // Group?
                if (request.EntityType == groupType && navProp.Name == "group" && navProp.DeclaringType == teamType)
                {
                    // A team's "group" navigation is served from groups/{key}, reusing the team's
                    // key as the group id.
                    var tenantPath = request.Path.GetTenantPath();
                    var groupPath = GraphPath.Build(tenantPath.ToString(), "groups", request.Path.LastKey);
                    var team = await requestService.GetAsync(groupPath, (request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.All), request.QueryOptions.Build(), request.Flow);
                    request.SetResult(team);
                    request.SetHandlerId(Id);
                }
            }
        }

        public override Task PostModifyAsync(ModifyRequest request)
        {
            if (request.EntityType == teamType && request is UpdateEntityRequest && request.Path.IsOfficePath())
            {
                // Drops the cached team name so the next channel lookup reads the updated
                // displayName.
                cacheService.Remove($"{nameof(TeamsSearchPolicy)}_{request.Path.LastKey}");
            }

            return Task.CompletedTask;
        }

        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType == channelType && request.Path.IsOfficePath())
            {
                var channel = request.GetResponse().Item;
                // The key before the channel segment is the team id, which GetTeamNameAsync reads
                // as a group id.
                var groupId = request.Path.RemoveLastSegment().LastKey;
                var teamName = await GetTeamNameAsync(request.Path.GetTenantPath(), groupId);
                UpdateChannelObjectName(channel, teamName);
            }
        }

        public override Task PostSearchAsync(SearchRequest request)
        {
            // Skip?
            if (IsTeamsSearch(request))
            {
                return HandleTeamsPostSearchAsync(request);
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.EntityType == channelType && request.Path.IsOfficePath())
            {
                return HandleChannelsPostGetAsync(request);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Post-stage failures count as critical only for gets of team entities.
        /// </summary>
        public override bool IsCriticalPostFailure(Request request, Exception ex)
        {
            return request.Type == RequestType.Get && request.EntityType == teamType;
        }

        #region Teams

        private static TimeSpan cacheTimeout = TimeSpan.FromMinutes(5);

        private async Task HandleTeamsPreSearchAsync(SearchRequest request)
        {
            List<QueryOption> options = null;

            // Use skiptoken?
            if (!string.IsNullOrEmpty(request.QueryOptions?.SkipToken))
            {
                var decodedNextLink = DecodeSkipToken(request.QueryOptions?.SkipToken);
                options = queryFactory.CreateOptions(request.Path.ToString(true) + "?" + decodedNextLink, (IEnumerable<QueryOption>)null).Build().ToList<QueryOption>();
            }
            else
            {
                // Filter, order and select are dropped because the group search selects only id
                // and builds its own filter below.
                options = request.QueryOptions.Build()
                    .Where((item) => !(item is FilterOption) && !(item is OrderOption) && !(item is SelectOption))
                    .ToList<QueryOption>();

                // Do not use top for external request as we want the next link to contain original top if it's higher than batch size
                var topOption = options.OfType<TopOption>().FirstOrDefault();
                // For example, an internal request with top 50 is sent with top 20, while an
                // external request keeps top 50 so the next link carries it.
                if (topOption != null && !request.IsExternal)
                {
                    options.Remove(topOption);
                    options.Add(new TopOption(batchSize));
                }

                // Always filter by standard team
                var filterOption = "resourceProvisioningOptions/Any(d:d eq 'Team')";

                if (request.QueryOptions.Filter != null)
                {
                    // For example, filter "displayName eq 'X'" becomes
                    // "(resourceProvisioningOptions/Any(d:d eq 'Team')) and (displayName eq 'X')".
                    filterOption = $"({filterOption}) and ({request.QueryOptions.Filter.ValueEscaped})";
                }

                options.Add(new FilterOption(filterOption));
            }

            // The response is stored unread in policy data; HandleTeamsPostSearchAsync reads it.
            var results = await requestService.SearchAsync(
                new[] { request.Path.GetTenantPath().ToString(), "groups" },
                new[] { "id" },
                options,
                ExecutionFlow.Sequential
            );

            request.SetPolicyData(Id, results);
            request.SetHandlerId(Id);
        }

        private async Task HandleTeamsPostSearchAsync(SearchRequest request)
        {
            // Only one page of groups is read here; further pages are reached through the next
            // link turned into a skip token below.
            var reader = (request.GetPolicyData(Id) as SearchResponse).GetOnePageReader();
            var groups = await reader.ToListAsync();

            var tenantPath = request.Path.GetTenantPath();
            var groupsPath = GraphPath.Build(tenantPath.ToString(), "groups");

            var teams = new List<GraphObject>();

            var skip = 0;

            while (true)
            {
                // For 45 groups the loop reads batches of 20, 20 and 5, then stops when Skip
                // returns nothing.
                var batch = groups.Skip(skip).Take(batchSize).ToArray();
                if (!batch.Any())
                {
                    break;
                }

                // Each path is groups/{id}/team, kept in the same order as batch so index
                // idxEntity matches both.
                var groupPaths = batch.Select((item) => GraphPath.Build(groupsPath, item.GetId(), "team")).ToArray();
                var batchReader = readerFactory.CreateBatchReader(groupPaths, null, flow: ExecutionFlow.Parallel);

                await batchReader.InitAsync();

                for (var idxEntity = 0; idxEntity < batch.Length; idxEntity++)
                {
                    try
                    {
                        // Each read team is cached by id before being added, so later channel
                        // lookups can skip a request.
                        var batchTeams = await batchReader.ReadAllAsync(idxEntity);
                        CacheTeamNames(batchTeams);
                        teams.AddRange(batchTeams);
                    }
                    catch (StatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // Ignore 404, it's probably a mail-enabled group
                        logger.Info($"Ignored team batch failure. Object: {batch[idxEntity]} Error: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        // Any other failure aborts the whole search after logging which group
                        // failed.
                        logger.Warn($"Failed to retrieve team. Object: {batch[idxEntity]}", ex);
                        throw;
                    }
                }

                // Process next batch
                skip += batch.Count();
            }

            // Pass page token onwards
            var token = reader.GetNextLink();
            if (token != null)
            {
                // The token is handed back as a query string holding a single skip token option.
                token = $"?{(new SkipTokenOption(EncodeSkipToken(token)))}";
            }

            request.SetResult(new CollectionSearchResultsEnumerator(
                teams,
                token
            ));
        }

        #endregion Teams

        #region Channels

        private async Task HandleChannelsPostGetAsync(GetObjectRequest request)
        {
            // Do we need objectName?
            if (!request.Attributes.IsOriginallySelectedOrDefault("objectName"))
            {
                return;
            }

            var result = request.GetResponse().Item;

            // Check if already got from search
            string cachedTeamName =
                (request.GetPolicyData(Id) as string) ??
                (request.ParentRequest?.GetPolicyData(Id) as string);

            // We need to get parent entity if it was not cached before
            if (cachedTeamName == null)
            {
                var teamId = request.Path.RemoveLastSegment().LastKey;
                cachedTeamName = await GetTeamNameAsync(request.Path.GetTenantPath(), teamId);
            }

            UpdateChannelObjectName(result, cachedTeamName);
        }

        /// <summary>
        /// The name is rewritten only when neither the channel name nor the team name is empty; a
        /// failed lookup passes a null team name.
        /// </summary>
        private void UpdateChannelObjectName(GraphObject channel, string? teamName)
        {
            // It's possible that the above fail or the channel itself failed
            string channelName = channel.GetObjectName();

            if (!channelName.IsEmpty() && !teamName.IsEmpty())
            {
                // "TeamName : ChannelName"
                channel.Set("objectName", $"{teamName} : {channelName}", false);
            }
        }

        private bool IsTeamsSearch(SearchRequest request)
        {
            // Matches paths of exactly four segments whose last literal is "teams", compared
            // case-insensitively.
            return request.EntityType == teamType &&
                            request.Path.IsOfficePath() &&
                            request.Path.SegmentCount == 4 &&
                            request.Path.LastLiteral.Equals("teams", StringComparison.OrdinalIgnoreCase);
        }

        private async Task HandleChannelPreSearchAsync(SearchRequest request)
        {
            // Reset the query options so we don't get just one item
            request.QueryOptions.Top = 0;
            request.QueryOptions.Order = null;
            request.Attributes.ClearSelection();

            // Load team name (if selected)
            if (request.Attributes.IsOriginallySelectedOrDefault("objectName"))
            {
                // For a channel search the path's last key is the team id, so the name is looked
                // up once and shared through policy data.
                var teamId = request.Path.LastKey;
                var teamName = await GetTeamNameAsync(request.Path.GetTenantPath(), teamId);
                request.SetPolicyData(Id, teamName);
            }
        }

        #endregion Channels

        private async Task<string?> GetTeamNameAsync(string tenantPath, string teamId)
        {
            try
            {
                // On a cache miss ReadTeamNameAsync fills the entry for cacheTimeout; any
                // exception from the cache or the read yields null, which UpdateChannelObjectName
                // treats as having no team name.
                return await cacheService.GetOrAddAbsoluteAsync($"{nameof(TeamsSearchPolicy)}_{teamId}", () => ReadTeamNameAsync(tenantPath, teamId), cacheTimeout);
            }
            catch
            {
                return null;
            }
        }

        private void CacheTeamNames(IEnumerable<GraphObject> teams)
        {
            foreach (var team in teams)
            {
                var teamId = team.GetId();
                var displayName = team.Get<string>("displayName");
                // Overwrites any existing entry and restarts its five-minute expiry.
                cacheService.SetAbsolute($"{nameof(TeamsSearchPolicy)}_{teamId}", displayName, cacheTimeout);
            }
        }

        private async Task<string?> ReadTeamNameAsync(string tenantPath, string teamId)
        {
            // Reads only displayName from groups/{teamId}.
            var team = await requestService.GetAsync(new[] { tenantPath, "groups", teamId }, new[] { "displayName" });
            return team.Get<string>("displayName");
        }

        private static string EncodeSkipToken(string nextLink)
        {
            // Smaz-compresses the link and writes the bytes as hex with BitConverter's dashes
            // removed, so bytes {0x1A, 0x2B} become "1A2B".
            return BitConverter.ToString(SmazSharp.Smaz.Compress(nextLink)).Replace("-", string.Empty);
        }

        private static string DecodeSkipToken(string? skipToken)
        {
            // Reverses EncodeSkipToken by reading two hex characters per byte and decompressing;
            // with an odd length the last character is dropped by the integer division.
            return SmazSharp.Smaz.Decompress(Enumerable.Range(0, skipToken.Length / 2).Select(item => skipToken.Substring(item * 2, 2)).Select(item => Convert.ToByte(item, 16)).ToArray());
        }
    }
}
