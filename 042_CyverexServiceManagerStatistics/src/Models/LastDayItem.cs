/*
 * Pairs a string identifier with one timeline stats record; the constructor sets both and both
 * stay writable afterwards.
 */
namespace Cyverex.ServiceManager.Statistics.Models {
    using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

    public class LastDayItem<T> where T : timeLineStatsItem {
        public LastDayItem(string id, T stats) {
            this.Id = id;
            this.Stats = stats;
        }
        public string Id { get; set; }
        public T Stats { get; set; }
    }
}
