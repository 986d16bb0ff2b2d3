namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// One object touched by an activity; an event can list several of these.
    /// </summary>
    public class TargetResource
    {
        /// <summary>
        /// Identifier within the source directory; unique only together with Type.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// The type is one of the fixed types defined for the service. For example, User, Device, Directory, Group, App.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Enhancement to support other logs, copied from target
        /// </summary>
        public string UserPrincipalName { get; set; }
        /// <summary>
        /// Properties changed as a part of the activity
        /// </summary>
        public ModifiedProperty[] ModifiedProperties { get; set; }        
    }


}
