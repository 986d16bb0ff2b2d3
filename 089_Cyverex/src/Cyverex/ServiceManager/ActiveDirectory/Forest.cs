/*
 * Plain pair of a forest's name and id, both settable.
 */
namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class Forest
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}
