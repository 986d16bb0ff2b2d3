/*
 * Holds success, failure, warning and cancellation counts of executions, with a subclass that adds
 * a date to one set of counts.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    public class executionResultStats : GraphObject
    {
        public int successCount { get => GetMember<int>("successCount"); set => SetMember(value, "successCount"); }
        public int failureCount { get => GetMember<int>("failureCount"); set => SetMember(value, "failureCount"); }
        public int warningCount { get => GetMember<int>("warningCount"); set => SetMember(value, "warningCount"); }
        public int cancellationCount { get => GetMember<int>("cancellationCount"); set => SetMember(value, "cancellationCount"); }

        public executionResultStats() : base()
        { }
    }

    public class executionResultStatsElement : executionResultStats
    {
        /// <summary>
        /// date is the only member the subclass adds; the four counts come from
        /// executionResultStats unchanged.
        /// </summary>
        public DateTime date { get => GetMember<DateTime>("date"); set => SetMember(value, "date"); }

        public executionResultStatsElement() : base()
        { }
    }
}
