namespace Cyverex.ServiceManager.Scripting.Contracts
{
    /// <summary>
    /// Represents optional configuration for scripting session.
    /// </summary>
    public class ScriptingOptions
    {
        /// <summary>
        /// The maximum number of powershell sessions in the pool.
        /// </summary>
        public int MaxCapacity { get; set; } = 5;

        /// <summary>
        /// The time after which a session is recycled regardless of session scripting history.
        /// </summary>
        public TimeSpan RecyclePeriod { get; set; } = TimeSpan.FromDays(1);
    }
}
