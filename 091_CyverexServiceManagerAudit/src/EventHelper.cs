/*
 * Builds filter strings that match linked target ids, and sorts audit log events by who started
 * them and by how well their modified property names overlap a given set. BuildLinkTargetFilter
 * reads one named string property from each link object, drops nulls and duplicates, and passes
 * the ids to BuildStringValueFilter. Every principal check goes through GetPrincipalName, which
 * returns a name only when the event's initiatorType marks a service principal.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit
{
	internal static class EventHelper
	{
		internal static string BuildLinkTargetFilter(IEnumerable<GraphObject> links, string idProperty)
		{
			var ids = links.Select(item => item.Get<string?>(idProperty, null))
				.Where(a => a is not null)
				.Distinct();

			var filter = BuildLinkFilter(ids.ToArray()!);

			return filter;
		}

		internal static string BuildLinkFilter(params string[] ids)
			=> BuildStringValueFilter("linkedTargetId", ids!);

		internal static string BuildLinkFilter(IEnumerable<string>? ids)
			=> BuildStringValueFilter("linkedTargetId", ids!);

		internal static string BuildStringValueFilter(string property, IEnumerable<string> ids)
		{
			// Empty input gives a filter for a missing target rather than an empty group.
			// Otherwise ids are deduplicated, cut to the first 300 and have single quotes doubled,
			// so [a, o'b] becomes (linkedTargetId eq 'a' or linkedTargetId eq 'o''b').
			if (!ids.Any())
				return $"{property} eq null";

			return $"({string.Join(" or ", ids.Distinct().Take(300).Select(id => $"{property} eq '{id?.Replace("'", "''")}'"))})";
		}

		internal static string EmptyLinkFilter => "linkedTargetId eq null";

		internal static string NonEmptyLinkFilter => "linkedTargetId ne null";

		internal static bool IsPrincipalEvent(GraphObject? logEvent, string name)
		{
			if (logEvent is null)
				return false;

			// GetPrincipalName returns empty for non-principal events, so such an event matches
			// only an empty name.
			return GetPrincipalName(logEvent).Equals(name, StringComparison.OrdinalIgnoreCase);
		}

		internal static bool IsPrincipalEvent(GraphObject? logEvent)
		{
			if (logEvent is null)
				return false;

			return (logEvent.Get("initiatorType", string.Empty) == "microsoft.graph.servicePrincipal");
		}

		internal static string GetPrincipalName(GraphObject logEvent)
		{
			if (IsPrincipalEvent(logEvent))
				return logEvent.Get("initiatorName", string.Empty)!;

			return string.Empty;
		}

		internal static (int maxCount, IEnumerable<GraphObject>) SelectMaxPropMatches(
			IEnumerable<GraphObject> logs,
			IEnumerable<string> modifiedProps,
			bool strongMatch = false)
		{
			// logs must not be empty, because Max throws on an empty sequence. For modifiedProps
			// {status}, a log that changed {status, owner} scores 1 and one that changed {owner}
			// scores 0, so only the first is returned.
			var matches = logs.Select(log => (CountPropMatches(log, modifiedProps, strongMatch), log));

			var maxCount = matches.Max(item => item.Item1);

			return (maxCount, matches.Where(item => item.Item1 == maxCount)
				.Select(a => a.Item2));
		}

		internal static int CountPropMatches(GraphObject log, IEnumerable<string> modifiedProps, bool strongMatch)
		{
			var lprops = log.GetModifiedProps();

			if (lprops is null)
				return 0;

			if (strongMatch)
				return lprops.Count(lp => modifiedProps.Any(rp => string.Equals(rp, lp, StringComparison.OrdinalIgnoreCase)));

			// A loose match counts a log property when either name contains the other, ignoring
			// case, so "state" and "stateReason" match.
			return lprops.Count(lp => modifiedProps.Any(rp => rp.Contains(lp, StringComparison.OrdinalIgnoreCase) || lp.Contains(rp, StringComparison.OrdinalIgnoreCase)));
		}

		internal static IEnumerable<GraphObject> RemovePrincipalEvents(IEnumerable<GraphObject> events)
		{
			return events
				.Where(e => string.IsNullOrEmpty(GetPrincipalName(e)))
				.ToArray();
		}

		internal static IEnumerable<GraphObject> RemovePrincipalEvents(IEnumerable<GraphObject> events, string principalName)
		{
			return events
				.Where(e => !string.Equals(GetPrincipalName(e), principalName))
				.ToArray();
		}
	}
}
