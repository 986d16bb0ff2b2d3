/*
 * Value type holding one time-savings record: saved time, rules run, category tag and collection
 * time.
 */
namespace Cyverex.PolicyManager
{
    using System;
        
    public struct TimeSavingsData
	{
		public int Id { get; set; }
		public double TimeSavings { get; set; }
		public int RulesRun { get; set; }
		public string CategoryTag { get; set; }
		public DateTime CollectedAt { get; set; }
	}
}
