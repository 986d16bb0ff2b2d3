/*
 * Wraps a WindowsIdentity for the web impersonation abstraction and impersonates it through a new
 * WindowsPrincipal. Disposal releases the wrapped identity only when donotDispose is false, so
 * callers can pass an identity they don't own, such as the request's LogonUserIdentity.
 */
using System;
using System.Security.Principal;

namespace AAWebUI.Infrastructure.Security
{
  internal sealed class WebWindowsIdentity : WebIdentity
  {
    private readonly bool _donotDispose;
    private WindowsIdentity _identity;

    public WebWindowsIdentity(WindowsIdentity identity, bool donotDispose)
    {
      if (identity == null) throw new ArgumentNullException(nameof(identity));
      _identity = identity;
      _donotDispose = donotDispose;
    }

    public override bool IsAuthenticated => _identity.IsAuthenticated;
    public override WebImpersonationContext Impersonate()
    {
      var principal = new WindowsPrincipal(_identity);
      return new WebWindowsImpersonationContext(principal);
    }

    public override void Dispose()
    {
      base.Dispose();
      if (_donotDispose || _identity == null) return;
      _identity.Dispose();
      _identity = null;
    }
  }
}
