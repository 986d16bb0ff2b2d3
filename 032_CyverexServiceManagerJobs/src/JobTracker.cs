/*
 * Holds allocation, start and stop times plus a set of native job ids for one Id, with no logic of
 * its own.
 */
namespace Cyverex.ServiceManager.Jobs
{
    internal class JobTracker
    {
        internal DateTime Allocated { get; set; }

        internal HashSet<string> NativeIds { get; set; } = new HashSet<string>();

        internal DateTime LastStart { get; set; }

        internal DateTime? LastStop { get; set; }

        internal DateTime? Deallocated { get; set; }

        internal string Id { get; set; }
    }
}
