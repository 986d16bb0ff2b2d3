namespace Cyverex.Agent.ForestRecovery.Options
{
	public class WorkerConfig
	{
		public int WorkerPollingTimeout { get; set; } = 3000;
		public int CommandPollingTimeout { get; set; } = 3000;
		
		public int ResetPasswordAttempts { get; set; } = 10;
		/// <summary>
		/// Passed to Thread.Sleep, so this is in milliseconds. 5000 is five seconds between
		/// password reset attempts.
		/// </summary>
		public int ResetPasswordRetryTimeout { get; set; } = 5000;
		public int ServiceControlTimeout { get; set; } = 60000;
		public int ServiceControlAttempts { get; set; } = 3;
	}
}
