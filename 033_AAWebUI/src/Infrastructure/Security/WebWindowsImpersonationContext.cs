/*
 * Impersonates a Windows principal across the thread principal, HttpContext.User and the OS thread
 * token, and restores all three on Undo. The constructor saves the previous thread principal
 * before replacing it. Undo restores the principals, then reverts the token, each in its own try
 * block so one failure doesn't stop the other. Fields are cleared as they are restored, so
 * disposal calls Undo only when something remains, and a second Undo does nothing.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Web;

namespace AAWebUI.Infrastructure.Security
{
  internal sealed class WebWindowsImpersonationContext : WebImpersonationContext
  {
    private WindowsImpersonationContext _context;
    private IPrincipal _currentPrincipal;

    public WebWindowsImpersonationContext(WindowsPrincipal principal)
    {
      if (principal == null) throw new ArgumentNullException(nameof(principal));
      _currentPrincipal = Thread.CurrentPrincipal;
      Thread.CurrentPrincipal = principal;
      HttpContext.Current.User = principal;
      _context = ((WindowsIdentity)principal.Identity).Impersonate();
    }

    public WebWindowsImpersonationContext(WindowsIdentity identity) : this(new WindowsPrincipal(identity))
    {
    }

    public override void Undo()
    {
      try
      {
        if (_currentPrincipal != null)
        {
          Thread.CurrentPrincipal = _currentPrincipal;
          HttpContext.Current.User = _currentPrincipal;
          _currentPrincipal = null;
        }
      }
      catch (Exception e)
      {
        Trace.TraceWarning("Failed: {0}", e);
      }

      try
      {
        if (_context != null)
        {
          _context.Undo();
          _context.Dispose();
          _context = null;
        }
      }
      catch (Exception e)
      {
        Trace.TraceWarning("Failed: {0}", e);
      }
    }

    protected override void InternalDispose()
    {
      base.InternalDispose();
      if (_context != null || _currentPrincipal != null) Undo();
    }
  }
}
