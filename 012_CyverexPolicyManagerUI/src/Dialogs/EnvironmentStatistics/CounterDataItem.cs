/*
 * Plain settable holder for three strings: Name, System and Counter.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.EnvironmentStatistics
{
    public class CounterDataItem
    {
        public string Name { get; set; }
        public string System { get; set; }
        public string Counter { get; set; }
    }
}
