/*
 * Base for identities the web layer can impersonate; Dispose does nothing unless overridden.
 */
using System;

namespace AAWebUI.Infrastructure.Security
{
  internal abstract class WebIdentity : IDisposable
  {
    public abstract bool IsAuthenticated { get; }
    public abstract WebImpersonationContext Impersonate();
    public virtual void Dispose()
    {
    }
  }
}
