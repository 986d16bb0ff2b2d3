/*
 * String constants naming a simple counter's properties: data set, aggregation rule id and
 * aggregation keys.
 */
namespace Cyverex.ServiceManager.Statistics.Contracts.Constants
{
    public static class SimpleCounterProps
    {
        public const string DataSet = "dataSet";
        public const string AggregationRuleId = "aggregationRuleId";
        public const string AggregationKeys = "aggregationKeys";
    }
}
