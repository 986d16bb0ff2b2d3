/*
 * Base for undoable impersonation; disposing only calls InternalDispose, which subclasses override
 * to undo.
 */
using System;
using System.Web;

namespace AAWebUI.Infrastructure.Security
{
  internal abstract class WebImpersonationContext : IDisposable
  {
    void IDisposable.Dispose() => InternalDispose();
    public abstract void Undo();
    protected virtual void InternalDispose() { }
  }
}
