/*
 * Impersonates a Windows identity for the lifetime of the object and reverts when disposed, so it
 * belongs in a using block around work done as that identity. A null identity means no
 * impersonation, and Dispose then does nothing.
 */
namespace Cyverex.PolicyManager
{
    using SecurityResources;
    using System;
    using System.Security.Principal;

    public class ImpersonationContext : IDisposable
    {
        WindowsImpersonationContext savedContext;

        public ImpersonationContext(WindowsIdentity identity)
        {
            if (identity != null)
            {
                this.savedContext = identity.Impersonate();
            }
        }

        public void Dispose()
        {
            if (this.savedContext != null)
            {
                this.savedContext.Undo();
                this.savedContext.Dispose();
                this.savedContext = null;
            }
        }
    }
}
