/*
 * Holds one versioned snapshot of items of a reference type, plus the items removed.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class TemplateContent<T> where T : class
    {
        public int Version { get; set; }
        public T[] Items { get; set; }
        public T[] RemovedItems{ get; set; }
    }
}
