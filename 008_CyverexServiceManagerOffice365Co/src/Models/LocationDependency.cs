namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// A change of LocationProperty on an object of LocationObjectType moves the linked objects of the dependant
    /// types to another location.
    /// </summary>
    public class LocationDependency
    {
        public string LocationObjectType { get; set; }

        public string LocationProperty { get; set; }

        public string[] DependantTypes { get; set; }
    }
}
