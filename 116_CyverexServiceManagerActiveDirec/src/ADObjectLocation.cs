/*
 * Holds two settable strings, ParentPath and ParentName, with no validation or defaults.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    public class ADObjectLocation
    {
        public string ParentPath { get; set; }
        public string ParentName { get; set; }
    }
}
