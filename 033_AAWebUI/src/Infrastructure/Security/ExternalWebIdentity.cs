/*
 * Represents an externally signed-in user as a WebIdentity that always reports authenticated.
 * Impersonate serializes the AdminPrincipal to secure JSON and stores it in session under
 * "web-user-claims" until the returned context is undone or disposed.
 */
using Cyverex.PolicyManager.Common.Security;

using System;

namespace AAWebUI.Infrastructure.Security
{
  internal sealed class ExternalWebIdentity : WebIdentity
  {
    public ExternalWebIdentity(AdminPrincipal adminPrincipal)
    {
      AdminPrincipal = adminPrincipal ?? throw new ArgumentNullException(nameof(adminPrincipal));
    }

    #region Properties
    public override bool IsAuthenticated => true;
    public AdminPrincipal AdminPrincipal { get; private set; }
    #endregion Properties

    #region Methods
    public override WebImpersonationContext Impersonate()
    {
      var userClaims = AdminPrincipal.ToSecureJson();

      return new WebSessionImpersonationContext("web-user-claims", userClaims);
    }
    #endregion Methods
  }
}
