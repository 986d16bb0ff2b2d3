/*
 * Turns a schedule, typed or as a GraphObject, into a local or plain cron expression. It finds a
 * cron expression's next occurrence, from an optional UTC start, with a nullable result.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IScheduleConverter
    {
        string ToLocalCronExpression(schedule schedule);

        string ToCronExpression(schedule schedule);

        string ConvertGraphToLocalCronExpression(GraphObject schedule);

        DateTime? GetNextOccurrence(string cron, DateTime? fromUtc = null);
    }
}
