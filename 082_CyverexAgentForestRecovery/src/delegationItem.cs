namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// Delegation item to pair "Child Zone" to "Parent Zone" and NS record to IPv4 record
    /// </summary>
    public class delegationItem
    {
        /// <summary>
        /// Fully the name of the Parent Zone
        /// </summary>
        public string parentZone;
        /// <summary>
        /// Fully the name of the Child Zone
        /// </summary>
        public string childZone;
        /// <summary>
        /// Fully the name of the Name Server
        /// </summary>
        public string nameServer;
        /// <summary>
        /// IPv4 Address of the Name Server
        /// </summary>
        public string iPAddress;
    }
}
