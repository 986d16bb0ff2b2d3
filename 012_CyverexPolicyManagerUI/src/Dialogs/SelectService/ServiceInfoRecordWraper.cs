namespace Cyverex.PolicyManagerUI.Dialogs.SelectService
{
    /// <summary>
    /// A service instance's record as the service lists show it.
    /// </summary>
    public class ServiceInfoRecordWraper
    {
        /// <summary>
        /// How many hours an instance's last synchronization may lie back before it is shown as a warning.
        /// </summary>
        public const int WarnHours = 2;
    }
}
