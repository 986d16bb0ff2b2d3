/*
 * Carries mutable context for converting one Group Policy setting. It holds the scope, GPO id,
 * path and names, the owning domain id and SID, the extension and parent as untyped objects, and
 * an assembly for resources.
 */
using System.Reflection;
using System.Security.Principal;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    public interface IGpoSettingContext
    {
        GPOScope GPOScope { get; set; }

        string GpoId { get; set; }

        string Path { get; set; }

        string Name { get; set; }

        string PropertyName { get; set; }

        string DomainId { get; set; }
        SecurityIdentifier DomainSid { get; set; }

        object GPOExtension { get; set; }

        object ParentObject { get; set; }

        Assembly ResourseAssembly { get; set; }
    }
}
