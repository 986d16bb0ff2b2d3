namespace Cyverex.ServiceManager.Resources {
    
    
    /// <summary>
    ///   The categories the event registry files system events under. Its resource table is not among
    ///   the sources, so each category reads as its own name.
    /// </summary>
    public class EventCategories {
        
        internal EventCategories() {
        }
        
        public static string ServiceCore => nameof(ServiceCore);
        
        public static string JobManager => nameof(JobManager);
        
        public static string AlertingRules => nameof(AlertingRules);
        
        public static string Action => nameof(Action);
        
        public static string ChangeAudit => nameof(ChangeAudit);
    }
}
