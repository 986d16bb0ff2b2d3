/*
 * Holds the result of an event search for one matcher: the selected events, the chosen primary
 * event and the filter used. Matched is true exactly when a primary event is set. ToString renders
 * a multi-line summary.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class EventSearchResult
    {
        public EventSearchResult() { }

        /// <summary>
        /// Instance with every member unset, so Matched is false.
        /// </summary>
        public static EventSearchResult Empty = new();

        public string Matcher { get; set; }
        public string Filter { get; set; }

        public IEnumerable<GraphObject> SelectedEvents { get; set; }
        public GraphObject PrimaryEvent { get; set; }

        public bool Matched { get { return PrimaryEvent != null; } }

        public override string ToString()
        {
            string output = $"Matched: {Matched} Matcher: {Matcher} Filter: {Filter}";

            if (PrimaryEvent != null)
            {
                output += $"\r\nPrimary: {PrimaryEvent.ToDerivedType<auditLogEvent>()}";
            }
            // Other events are listed only when more than one was selected, and the primary is
            // left out of that list.
            if (SelectedEvents?.Count() > 1)
            {
                output += $"\r\nMore events:\r\n";
                output += string.Join("\r\n", SelectedEvents.Where(a => a != PrimaryEvent)
                    .Select(a => a.ToDerivedType<auditLogEvent>()?.ToString()));
            }
            return output;
        }
    }
}
