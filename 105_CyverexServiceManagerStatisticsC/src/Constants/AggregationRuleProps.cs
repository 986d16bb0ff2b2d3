/*
 * String constants naming the properties of an aggregation rule: its path, what it aggregates by,
 * display names, counter name, number of top elements, mandatory elements, and the name and
 * display name of the other value.
 */
namespace Cyverex.ServiceManager.Statistics.Contracts.Constants
{
    public static class AggregationRuleProps
    {
        public const string Path = "path";
        public const string OtherValueDisplayName = "otherValueDisplayName";
        public const string OtherValueName = "otherValueName";
        public const string AggregateBy = "aggregateBy";
        public const string AggregationDisplayNames = "aggregationDisplayNames";
        public const string CounterName = "counterName";
        public const string NumberOfTopElements = "numberOfTopElements";
        public const string MandatoryElements = "mandatoryElements";
    }
}
